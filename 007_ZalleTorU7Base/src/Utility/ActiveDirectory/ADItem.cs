namespace ZalleTor.U7.Base.Utility.ActiveDirectory
{
    /// <summary>
    /// One AD entry: its name (the first relative distinguished name, as DirectoryEntry.Name gives
    /// it, e.g. "CN=A") and its distinguished name.
    /// </summary>
    public class ADItem
    {
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string distinquishedName;
        public string DistinquishedName
        {
            get { return distinquishedName; }
            set { distinquishedName = value; }
        }

        public ADItem()
        {
        }

        public ADItem(string distinguishedName)
        {
            this.distinquishedName = distinguishedName;
            int index = distinguishedName.IndexOf(",");
            this.name = index >= 0 ? distinguishedName.Substring(0, index) : distinguishedName;
        }
    }
}
