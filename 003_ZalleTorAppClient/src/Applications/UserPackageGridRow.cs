using System;
using System.Text;

using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Client.Applications
{
	/// <summary>
	/// Řádek v tabulce Nainstalované aplikace.
	/// </summary>
	public class UserPackageGridRow
	{
		/// <summary>
		/// Vrací balíček, ke kterému je tento řádek v grid tabulce vztažen.
		/// </summary>
		public UserPackage Package {
			get { return package; }
		}
		
		/// <summary>
		/// Vrací datum instalace jako text.
		/// </summary>
		public string Description {
			// With no installation date this returns an empty string, never null. The format is
			// fixed and does not follow the culture.
			get {
				StringBuilder buffer = new StringBuilder();
				if (package.InstallationDate.HasValue)
					buffer.Append(package.InstallationDate.Value.ToString("dd/MM/yyyy HH:mm:ss"));
				return buffer.ToString();
			}
		}
		
		public int IconIndex {
			get { return iconIndex; }
			set { iconIndex = value; }
		}
		
		/// <summary>
		/// Instalační balíček.
		/// </summary>
		private UserPackage package;
		
		/// <summary>
		/// Index ikony zobrazené v 1. buňce řádky.
		/// </summary>
		private int iconIndex;
		
		public UserPackageGridRow(UserPackage package)
		{
			this.package = package;
		}
		
		/// <summary>
		/// Vrací hodonotu požadované vlastnosti.
		/// </summary>
		public object GetValue(UserPackagePropertyEnum property)
		{
			switch (property) {
				case UserPackagePropertyEnum.Name:
					return package.Name;
				case UserPackagePropertyEnum.State:
					return getDisplayState(package.State);
				case UserPackagePropertyEnum.Installed:
					// The installation date is shown only for the IsInstalled state; any other state shows
					// an empty cell.
					if (package.State == UserPackageStateEnum.IsInstalled)
						return package.InstallationDate;
					return null;
				case UserPackagePropertyEnum.Description:
					return Description;
				case UserPackagePropertyEnum.Category:
					return package.Category;
				default:
					// An unhandled property throws, so a new enum member needs a case here.
					throw new ArgumentOutOfRangeException(property.ToString());
			}
		}
		
		private static string getDisplayState(UserPackageStateEnum state)
		{
			switch (state) {
				case UserPackageStateEnum.Available:
					return "K instalaci";
				case UserPackageStateEnum.ErrorStructure:
					return "Chybná struktura balíčku";
				case UserPackageStateEnum.DependencyFailed:
					return "Chyba závislosti";
				case UserPackageStateEnum.UninstallationFailed:
					return "Odinstalace selhala";
				case UserPackageStateEnum.InstallationFailed:
					return "Instalace selhala";
				case UserPackageStateEnum.IsInInstallQueue:
					return "Ve frontě pro instalaci";
				case UserPackageStateEnum.Ready:
					return "Probíhá instalace";
				case UserPackageStateEnum.IsInstalled:
					return "Nainstalováno";
				default:
					// Any state without a case here throws, which also breaks grid display for
					// that row.
					throw new ArgumentOutOfRangeException(state.ToString());
			}
		}
	}
}
