namespace ZalleTor.App.Client.Applications
{
	/// <summary>
	/// Výčet indexů ve vnitřní struktuře UserPackage do položek v gridu.
	/// </summary>
	public enum UserPackagePropertyEnum
	{
		/// <summary>
		/// Order matches the grid column indexes, so reordering moves data between columns.
		/// </summary>
		Name,
		State,
		Installed,
		Description,
		Category
	}
}
