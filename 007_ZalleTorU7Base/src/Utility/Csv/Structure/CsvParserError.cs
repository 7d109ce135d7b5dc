using System;
using System.Collections.Generic;
using ZalleTor.U7.Base.Utility.Csv.Parsers;

namespace ZalleTor.U7.Base.Utility.Csv.Structure
{
    /// <summary>
    /// Kind of a CSV parsing error
    /// </summary>
    public enum CsvParserErrorType
    {
        /// <summary>A quote inside an unquoted field</summary>
        UnexpectedQuote,
        /// <summary>A quoted field not closed before the end of the input</summary>
        MissingClosingQuote,
        /// <summary>A backslash in a quoted field followed by other than \ " r n t</summary>
        InvalidEscape,
        /// <summary>Other than blanks between the closing quote and the separator or line end</summary>
        TextAfterClosingQuote
    }

    /// <summary>
    /// Error that encountered during the CSV parsing
    /// </summary>
    public class CsvParserError
    {
        private ParsingMode parsingMode;
        /// <summary>
        /// When the error was encountered
        /// </summary>
        public ParsingMode ParsingMode
        {
            get { return parsingMode; }
            set { parsingMode = value; }
        }

        private ReadingMode readingMode;
        /// <summary>
        /// When the error was encountered
        /// </summary>
        public ReadingMode ReadingMode
        {
            get { return readingMode; }
            set { readingMode = value; }
        }

        private CsvParserErrorType errorType;
        /// <summary>
        /// Type of the error
        /// </summary>
        public CsvParserErrorType ErrorType
        {
            get { return errorType; }
            set { errorType = value; }
        }

        private List<char> chars;
        /// <summary>
        /// Field where a error was encountered
        /// </summary>
        public List<char> Chars
        {
            get { return chars; }
            set { chars = value; }
        }

        private int lineNumber;
        /// <summary>
        /// Line number, where the error was encountered
        /// </summary>
        public int LineNumber
        {
            get { return lineNumber; }
            set { lineNumber = value; }
        }

        private int columnNumber;
        /// <summary>
        /// One from the number of columns, where the error was encountered
        /// </summary>
        public int ColumnNumber
        {
            get { return columnNumber; }
            set { columnNumber = value; }
        }

        private int characterPosition;
        /// <summary>
        /// Character position, where the error was encountered
        /// </summary>
        public int CharacterPosition
        {
            get { return characterPosition; }
            set { characterPosition = value; }
        }

        /// <summary>
        /// Stores the character list reference as given; later changes by the caller show up here.
        /// </summary>
        public CsvParserError(ParsingMode parsingMode, ReadingMode readingMode, CsvParserErrorType errorType, List<char> chars, 
            int lineNum, int columnNum, int characterPos)
        {
            this.parsingMode = parsingMode;
            this.readingMode = readingMode;
            this.errorType = errorType;
            this.chars = chars;
            this.lineNumber = lineNum;
            this.columnNumber = columnNum;
            this.characterPosition = characterPos;
        }
    }
}
