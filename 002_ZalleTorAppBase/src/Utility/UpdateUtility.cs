using System;
using System.Reflection;

namespace ZalleTor.App.Base.Utility {

	/// <summary>
	/// Třída, která pomáhá při aktualizaci.
	/// </summary>
	public static class UpdateUtility {


		/// <summary>
		/// Metoda, která vrací aktuální verzi aplikace.
		/// </summary>
		/// <returns>Aktuální verze aplikace.</returns>
		public static String GetActualVersion() {
            // This is the version of the assembly that holds this code, not of the entry
            // executable.
            Assembly assembly = Assembly.GetExecutingAssembly();

            AssemblyName name = assembly.GetName();

            return name.Version.ToString();
		}
	}
}
