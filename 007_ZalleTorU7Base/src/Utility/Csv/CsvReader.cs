/*
 * Parses CSV text with a TextParser over a TextInput and, on success, can make the first record
 * the header. A failed parse appends its errors to Errors and still returns the records that did
 * parse. Errors is never cleared, so a reader reused for several reads keeps the errors of all of
 * them.
 */
using System;
using System.Collections.Generic;
using ZalleTor.U7.Base.Utility.Csv.Parsers;
using ZalleTor.U7.Base.Utility.Csv.Structure;

namespace ZalleTor.U7.Base.Utility.Csv
{
    /// <summary>
    /// Reader of CSV file
    /// </summary>
    public class CsvReader
    {
        private List<CsvParserError> errors = new List<CsvParserError>();

        public List<CsvParserError> Errors
        {
            get { return errors; }
        }

        public CsvData Read(string text)
        {
            return Read(text, false);
        }

        public CsvData Read(string text, bool hasHeader)
        {
            return Read(text, hasHeader, ',');
        }

        public CsvData Read(string text, bool hasHeader, char separator)
        {
            // Empty text also throws ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentNullException("text");
            }

            bool success;
            CsvParser parser = new TextParser();
            CsvData csvData = parser.ParseCsvData(new TextInput(text), separator, out success);
            if (success)
            {
                if (hasHeader)
                {
                    csvData.Header = csvData.Records[0];
                    csvData.Records.RemoveAt(0);
                }
            }
            else
            {
                errors.AddRange(parser.GetErrors());
            }

            return csvData;
        }
    }
}
