using System.Collections.Generic;
using ZalleTor.U7.Base.Utility.Csv.Structure;

namespace ZalleTor.U7.Base.Utility.Csv.Parsers
{
    /// <summary>
    /// Parser state values, reported in errors to show where parsing stopped: ReadingMode tells
    /// what was being read (an unquoted value, a quoted value, the blanks before a field, the
    /// character after a backslash in a quoted value), ParsingMode where in the field the parser
    /// was (not quoted, inside the quotes, after the closing quote).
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
        /// <summary>
        /// Is there a symbol at the position
        /// </summary>
        bool HasInput(int position);
        /// <summary>
        /// Symbol at the position
        /// </summary>
        T GetInputSymbol(int position);
    }

    /// <summary>
    /// svstem.Parser for the CSV
    /// </summary>
    public abstract class CsvParser
    {
        /// <summary>
        /// Blanks around a field; a field with leading or trailing blanks is written quoted.
        /// </summary>
        private const string Blanks = " \t";

        protected ICsvParserInput<char> Input;
        protected int Position;

        private List<CsvParserError> errors = new List<CsvParserError>();
        private char separator;
        private string blanks;
        private int lineNumber;

        protected abstract char MatchTerminal(char terminal, out bool success);
        protected abstract char MatchTerminalSet(string terminalSet, bool isComplement, out bool success);
        protected abstract string MatchTerminalString(string terminalString, out bool success);
        protected abstract char MatchTerminalRange(char start, char end, out bool success);

        /// <summary>
        /// Parse the CSV
        /// </summary>
        /// <param name="input">CSV input, decorated as Memento (http://sourcemaking.com/design_patterns/memento)</param>
        /// <param name="result">Was the process succesfull</param>
        /// <returns>CSV data object with containt of the CSV</returns>
        /// <remarks>
        /// Records end with CR LF, LF or CR. An unquoted field is trimmed of blanks, and an empty
        /// one is null; a quoted field may hold any text, with \" \\ \r \n \t escapes, and ""
        /// is an empty string. A record with an error is left out, and parsing goes on with the
        /// next line.
        /// </remarks>
        public CsvData ParseCsvData(ICsvParserInput<char> input, char fieldSeparator, out bool result)
        {
            Input = input;
            Position = 0;
            errors.Clear();
            separator = fieldSeparator;
            blanks = Blanks.Replace(fieldSeparator.ToString(), "");
            lineNumber = 1;

            CsvData data = new CsvData();
            while (Input.HasInput(Position))
            {
                CsvRecord record = parseRecord();
                if (record != null)
                {
                    data.Records.Add(record);
                }
            }

            result = errors.Count == 0;
            return data;
        }

        public List<CsvParserError> GetErrors()
        {
            return errors;
        }

        private CsvRecord parseRecord()
        {
            CsvRecord record = new CsvRecord();
            bool success;
            while (true)
            {
                string field;
                if (!parseField(record.Fields.Count + 1, out field))
                {
                    // skip the rest of the line
                    while (Input.HasInput(Position) && !matchLineEnd())
                    {
                        Position++;
                    }
                    return null;
                }
                record.Fields.Add(field);

                MatchTerminal(separator, out success);
                if (!success)
                {
                    // line end or end of input
                    matchLineEnd();
                    return record;
                }
            }
        }

        private bool parseField(int column, out string value)
        {
            List<char> chars = new List<char>();
            ReadingMode reading = ReadingMode.caretBeforeQuoted;
            bool success;
            char c;
            value = null;

            matchBlanks();
            MatchTerminal('"', out success);
            if (!success)
            {
                reading = ReadingMode.unquoted;
                while (true)
                {
                    c = MatchTerminalSet("\"\r\n" + separator, true, out success);
                    if (!success)
                    {
                        break;
                    }
                    chars.Add(c);
                }
                if (c == '"')
                {
                    return addError(ParsingMode.normal, reading, CsvParserErrorType.UnexpectedQuote, chars, column);
                }
                string text = new string(chars.ToArray()).TrimEnd(blanks.ToCharArray());
                value = text.Length > 0 ? text : null;
                return true;
            }

            reading = ReadingMode.quoted;
            while (true)
            {
                c = MatchTerminalSet("\"\\", true, out success);
                if (success)
                {
                    if (c == '\n')
                    {
                        lineNumber++;
                    }
                    chars.Add(c);
                    continue;
                }
                if (!Input.HasInput(Position))
                {
                    return addError(ParsingMode.surrounded, reading, CsvParserErrorType.MissingClosingQuote, chars, column);
                }
                MatchTerminal('"', out success);
                if (success)
                {
                    break;
                }
                MatchTerminal('\\', out success);
                reading = ReadingMode.caretInsideQuoted;
                c = MatchTerminalSet("\"\\rnt", false, out success);
                if (!success)
                {
                    return addError(ParsingMode.surrounded, reading, CsvParserErrorType.InvalidEscape, chars, column);
                }
                chars.Add(c == 'r' ? '\r' : c == 'n' ? '\n' : c == 't' ? '\t' : c);
                reading = ReadingMode.quoted;
            }

            matchBlanks();
            if (Input.HasInput(Position) && ("\r\n" + separator).IndexOf(Input.GetInputSymbol(Position)) < 0)
            {
                return addError(ParsingMode.afterSurrounded, reading, CsvParserErrorType.TextAfterClosingQuote, chars, column);
            }
            value = new string(chars.ToArray());
            return true;
        }

        private void matchBlanks()
        {
            bool success = blanks.Length > 0;
            while (success)
            {
                MatchTerminalSet(blanks, false, out success);
            }
        }

        private bool matchLineEnd()
        {
            bool success;
            MatchTerminalString("\r\n", out success);
            if (!success)
            {
                MatchTerminalSet("\r\n", false, out success);
            }
            if (success)
            {
                lineNumber++;
            }
            return success;
        }

        private bool addError(ParsingMode parsing, ReadingMode reading, CsvParserErrorType type, List<char> chars, int column)
        {
            errors.Add(new CsvParserError(parsing, reading, type, chars, lineNumber, column, Position));
            return false;
        }
    }
}
