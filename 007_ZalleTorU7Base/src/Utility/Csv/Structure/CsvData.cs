using System.Collections.Generic;

namespace ZalleTor.U7.Base.Utility.Csv.Structure
{
    public class CsvData
    {
        private List<CsvRecord> records = new List<CsvRecord>();
        /// <summary>
        /// List of Csv Records
        /// </summary>
        public List<CsvRecord> Records
        {
            get { return records; }
        }

        /// <summary>
        /// Null means no header; setting it is the only thing that makes HasHeader true.
        /// </summary>
        private CsvRecord header;
        /// <summary>
        /// Csv header with names for fields
        /// </summary>
        public CsvRecord Header
        {
            get { return header; }
            set { header = value; }
        }
        /// <summary>
        /// Flag indicating if CsvData has header
        /// </summary>
        public bool HasHeader
        {
            get
            {
                return this.header != null;
            }
        }

    }
}
