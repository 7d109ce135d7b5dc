using System;
using System.Collections.Generic;
using ZalleTor.U7.Base.Utility.Csv.Parsers;
using ZalleTor.U7.Base.Utility.Csv.Structure;

namespace ZalleTor.U7.Base.Utility.Csv
{
    /// <summary>
    /// Manager for reading and writing CSV file
    /// </summary>
    public static class CsvManager
    {
        /// <summary>
        /// Shared by every caller of the static manager, so a read or write on one thread clears or
        /// replaces the errors another thread is still inspecting.
        /// </summary>
        private static List<CsvParserError> errors = new List<CsvParserError>();

        /// <summary>
        /// List of encountered errors. If read is correct, ths list is empty.
        /// </summary>
        public static List<CsvParserError> Errors
        {
            // Returns the live list, not a copy; after a Read it is the reader's own list, so
            // later clears act on that instance.
            get { return CsvManager.errors; }
        }

        /// <summary>
        /// Read csv text and create csv data object
        /// </summary>
        /// <param name="text">Text of the CSV file</param>
        /// <returns>Csv data object for the CSV file</returns>
        public static CsvData Read(string text)
        {
            return Read(text, false);
        }
        /// <summary>
        /// Read csv text and create csv data object
        /// </summary>
        /// <param name="text">Text of the CSV file</param>
        /// <param name="hasHeader">Flag indicatign if CSV file has header</param>
        /// <returns>Csv data object for the CSV file</returns>
        public static CsvData Read(string text, bool hasHeader)
        {
            return Read(text, hasHeader, ',');
        }
        /// <summary>
        /// Read csv text and create csv data object
        /// </summary>
        /// <param name="text">Text of the CSV file</param>
        /// <param name="hasHeader">Flag indicatign if CSV file has header</param>
        /// <param name="fieldSeparator">Character for separating individual fields</param>
        /// <returns>Csv data object for the CSV file</returns>
        public static CsvData Read(string text, bool hasHeader, char fieldSeparator)
        {
            // Clears the previous list first, then swaps in the reader's list, so Errors reflects
            // only the latest Read.
            errors.Clear();
            CsvReader reader = new CsvReader();
            CsvData data = reader.Read(text, hasHeader, fieldSeparator);
            // Replaces the reference rather than copying, so a list obtained from Errors before
            // this call keeps its old content.
            errors = reader.Errors;

            return data;
        }
        /// <summary>
        /// Write Csv file with default formats and ',' separator.
        /// </summary>
        /// <param name="data">Csv data object</param>
        /// <returns>String representation of data object in the Csv file</returns>
        public static string Write(CsvData data)
        {
            // An empty format map gives every field the default option: width 0, left aligned,
            // quoted only when needed.
            return Write(data, new Dictionary<int, CsvFieldFormatOption>());
        }

        /// <summary>
        /// Writer Csv file with default format.
        /// </summary>
        /// <param name="data">Csv data object</param>
        /// <param name="fieldSeparator">String for separating individual fields</param>
        /// <returns>String representation of data object in the Csv file</returns>
        public static string Write(CsvData data, string fieldSeparator)
        {
            return Write(data, new Dictionary<int, CsvFieldFormatOption>(), fieldSeparator);
        }

        /// <summary>
        /// Write Csv file with specified formats and ',' separator.
        /// </summary>
        /// <param name="data">Csv data object</param>
        /// <param name="formatOptions">Formats for individual field</param>
        /// <returns>String representation of data object in the Csv file</returns>
        public static string Write(CsvData data, Dictionary<int, CsvFieldFormatOption> formatOptions)
        {
            return Write(data, formatOptions, ",");
        }

        /// <summary>
        /// Write Csv file with specified formats.
        /// </summary>
        /// <param name="data">Csv data object</param>
        /// <param name="formatOptions">Formats for individual field</param>
        /// <param name="fieldSeparator">String for separating individual fields</param>
        /// <returns>String representation of data object in the Csv file</returns>
        public static string Write(CsvData data, Dictionary<int, CsvFieldFormatOption> formatOptions, string fieldSeparator)
        {
            // Writing only clears the errors; the writer never adds any, so after a Write the list
            // is always empty.
            errors.Clear();
            CsvWriter writer = new CsvWriter();
            return writer.Write(data, formatOptions, fieldSeparator);
        }

    }
}
