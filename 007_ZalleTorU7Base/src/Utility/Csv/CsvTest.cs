/*
 * Sample for the CSV helpers: a header line and two records are read with the header taken off,
 * then written back with a width, alignment and quoting rule for each column.
 */
using System.Collections.Generic;
using ZalleTor.U7.Base.Utility.Csv.Structure;

namespace ZalleTor.U7.Base.Utility.Csv
{
    public class CsvTest
    {
        string text;

        public CsvTest()
        {
            text = "ID,Jméno,Příjmení,Datum\r\n1,Jan,Novák,1.10.1999\r\n2,Karel,Pospíšil,31.12.2000";
        }

        #region Read csv

        public CsvData GetCsvData()
        {
            // read
            return CsvManager.Read(text, true);
        }

        #endregion

        #region Write csv

        public string GetFormattedCsv()
        {
            CsvData csvData = GetCsvData();

            // format each column
            Dictionary<int, CsvFieldFormatOption> formatOptions = new Dictionary<int, CsvFieldFormatOption>();
            // Column 0 is 6 wide and left-aligned, so 1 is followed by its separator and then 5
            // spaces; column 3 is 10 wide and right-aligned, so 1.10.1999, which is 9 wide, gets
            // one space before it.
            formatOptions[0] = new CsvFieldFormatOption(6, false, false);
            formatOptions[1] = new CsvFieldFormatOption(25, false, true);
            formatOptions[2] = new CsvFieldFormatOption(25, false, true);
            formatOptions[3] = new CsvFieldFormatOption(10, true, false);

            // A multi-character separator; fields containing ';' or a space are written quoted, so
            // the text reads back with the separator ';'.
            return CsvManager.Write(csvData, formatOptions, "; ");
        }

        #endregion
    }
}
