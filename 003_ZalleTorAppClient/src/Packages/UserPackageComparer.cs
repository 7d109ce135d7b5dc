using System;
using System.Collections.Generic;

using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Client.Packages
{
	/// <summary>
	/// Porovnávač pro Userpackage, múže se použít pro seřazování package podle kategorie a názvu.
	/// </summary>
	public class UserPackageComparer : IComparer<UserPackage>
	{
		public int Compare(UserPackage x, UserPackage y)
		{
			// Sorts by category, then by name. String.Compare is culture-sensitive and puts null
			// strings first. A null package throws.
			int result = String.Compare(x.Category, y.Category);
			if (result != 0)
				return result;
			
			return String.Compare(x.Name, y.Name);
		}
	}
}
