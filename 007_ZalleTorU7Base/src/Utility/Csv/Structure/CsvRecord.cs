/*
 * Holds one CSV line as its fields in column order; the parser stores null for an empty unquoted
 * field.
 */
using System.Collections.Generic;

namespace ZalleTor.U7.Base.Utility.Csv.Structure
{
    public class CsvRecord
    {
        public List<string> Fields
        {
            get { return fields; }
            set { fields = value; }
        }

        private List<string> fields = new List<string>();

    }
}
