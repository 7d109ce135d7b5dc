using System.Collections.Generic;
using ZalleTor.U7.Base.Utility.Csv.Structure;

namespace ZalleTor.U7.Base.Utility.Csv.Parsers
{
    /// <summary>
    /// Parser state values, reported in errors to show where parsing stopped.
    /// </summary>
    public enum ReadingQuotedMode { start, value }
    public enum ReadingMode { unquoted, quoted, caretBeforeQuoted, caretInsideQuoted }
    public enum ParsingMode { normal, surrounded, afterSurrounded }

    // http://www.theserverside.com/patterns/thread.tss?thread_id=28927
    public interface ICsvParserInput<T>
    {
        /// <summary>
        /// Get next char
        /// </summary>
        T next();
        /// <summary>
        /// Test, if old char is the same
        /// </summary>
        bool isPrevious(T ch);
    }

    /// <summary>
    /// svstem.Parser for the CSV
    /// </summary>
    public abstract class CsvParser
    {
        /// <summary>
        /// Parse the CSV
        /// </summary>
        /// <param name="input">CSV input, decorated as Memento (http://sourcemaking.com/design_patterns/memento)</param>
        /// <param name="result">Was the process succesfull</param>
        /// <returns>CSV data object with containt of the CSV</returns>
        public abstract CsvData ParseCsvData(ICsvParserInput<char> input, char fieldSeparator, out bool result);
        public abstract List<CsvParserError> GetErrors();
    }
}
