namespace ZalleTor.U7.Base.Utility.Csv.Structure
{
    /// <summary>
    /// Format option for one column
    /// </summary>
    public class CsvFieldFormatOption
    {
        /// <summary>
        /// Shared mutable instance; changing its properties changes the format of every column that
        /// has no option of its own.
        /// </summary>
        public static CsvFieldFormatOption Default = new CsvFieldFormatOption();

        /// <summary>
        /// Measured in the units of the writer's width function, where characters of 255 and above
        /// count as 2; zero or less means no padding.
        /// </summary>
        private int totalWidth;
        /// <summary>
        /// Total width for each field
        /// </summary>
        public int TotalWidth
        {
            get { return totalWidth; }
            set { totalWidth = value; }
        }

        private bool alignRight;
        /// <summary>
        /// Field is aligned right. If "false" field is aligned left.
        /// </summary>
        public bool AlignRight
        {
            get { return alignRight; }
            set { alignRight = value; }
        }

        /// <summary>
        /// Ignored for the header row, which is quoted only when its content needs it.
        /// </summary>
        private bool alwaysQuoted;
        /// <summary>
        /// Field is always in quoted. If "fasle" each field is surrounded only on special characters.
        /// </summary>
        public bool AlwaysQuoted
        {
            get { return alwaysQuoted; }
            set { alwaysQuoted = value; }
        }

        public CsvFieldFormatOption()
        {

        }

        public CsvFieldFormatOption(int totalWidth, bool alignRight, bool alwaysQuoted)
        {
            this.totalWidth = totalWidth;
            this.alignRight = alignRight;
            this.alwaysQuoted = alwaysQuoted;
        }
    }
}
