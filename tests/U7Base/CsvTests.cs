/*
 * Round-trips CsvData through CsvManager.Write and CsvManager.Read for three separators, and reads
 * back the padded text that CsvTest formats. It checks that malformed input gives exactly one
 * CsvParserError, carrying line, column, character position and both parser modes. The last test
 * calls TextParser directly and shows that a failed record is dropped while later lines still
 * parse.
 */
using System.Collections.Generic;
using ZalleTor.U7.Base.Utility.Csv;
using ZalleTor.U7.Base.Utility.Csv.Parsers;
using ZalleTor.U7.Base.Utility.Csv.Structure;
using Xunit;

namespace ZalleTor.Tests.U7Base
{
    /// <summary>What CsvWriter writes reads back through CsvReader and its parser; bad input gives positioned errors.</summary>
    public class CsvTests
    {
        /// <summary>
        /// Builds a record whose Fields hold the given values in order, nulls included.
        /// </summary>
        private static CsvRecord Record(params string[] fields)
        {
            CsvRecord record = new CsvRecord();
            record.Fields.AddRange(fields);
            return record;
        }

        [Theory]
        [InlineData(",")]
        [InlineData(";")]
        [InlineData("\t")]
        public void WriteThenRead_GivesSameRecords(string separator)
        {
            CsvData data = new CsvData();
            data.Header = Record("id", "text", "note");
            // The assertions below expect the null here to come back as null, and the empty string
            // in the next record to stay empty.
            data.Records.Add(Record("1", "say \"hi\"\r\nnext", null));
            data.Records.Add(Record("2", "", " padded\t"));
            data.Records.Add(Record("3", "a,b;c\td", "C:\\dir\\file"));
            // The cast makes the params array hold one null field. An uncast null would be passed
            // as the array itself and reach AddRange as null.
            data.Records.Add(Record((string)null));

            string text = CsvManager.Write(data, separator);
            // Write takes the separator as a string and Read takes a char, so only its first
            // character is passed. The true flag reads the first line back as the header.
            CsvData back = CsvManager.Read(text, true, separator[0]);

            Assert.Empty(CsvManager.Errors);
            Assert.Equal(data.Header.Fields, back.Header.Fields);
            Assert.Equal(data.Records.Count, back.Records.Count);
            for (int i = 0; i < data.Records.Count; i++)
            {
                Assert.Equal(data.Records[i].Fields, back.Records[i].Fields);
            }
        }

        [Fact]
        public void CsvTest_FormattedTextReadsBack()
        {
            CsvTest test = new CsvTest();
            CsvData data = test.GetCsvData();
            Assert.Equal(new[] { "ID", "Jméno", "Příjmení", "Datum" }, data.Header.Fields);
            Assert.Equal(new[] { "2", "Karel", "Pospíšil", "31.12.2000" }, data.Records[1].Fields);

            // padded columns, always quoted names, separator "; "
            string formatted = test.GetFormattedCsv();
            // The spaces before the quoted name must be skipped, because the fields read with ';'
            // are expected to equal the unformatted data.
            Assert.Contains("1;      \"Jan\"", formatted);
            CsvData back = CsvManager.Read(formatted, true, ';');
            Assert.Empty(CsvManager.Errors);
            Assert.Equal(data.Header.Fields, back.Header.Fields);
            Assert.Equal(data.Records[0].Fields, back.Records[0].Fields);
            Assert.Equal(data.Records[1].Fields, back.Records[1].Fields);
        }

        /// <summary>
        /// Expected positions are 0-based indexes into the whole text. In "a,b\"c,d" the quote is
        /// at 3, in column 2. In the second case the 'q' after the backslash is at 8. In the third,
        /// the 'w' after the closing quote and a space is at 4. In the last, the escaped final
        /// quote leaves the value open, so the error sits at 10, the end of the text.
        /// </summary>
        [Theory]
        [InlineData("a,b\"c,d", CsvParserErrorType.UnexpectedQuote, 1, 2, 3, ParsingMode.normal, ReadingMode.unquoted)]
        [InlineData("ok\nx,\"a\\qb\"", CsvParserErrorType.InvalidEscape, 2, 2, 8, ParsingMode.surrounded, ReadingMode.caretInsideQuoted)]
        [InlineData("\"v\" w,z", CsvParserErrorType.TextAfterClosingQuote, 1, 1, 4, ParsingMode.afterSurrounded, ReadingMode.quoted)]
        [InlineData("a\r\n\"open\\\"", CsvParserErrorType.MissingClosingQuote, 2, 1, 10, ParsingMode.surrounded, ReadingMode.quoted)]
        public void BadInput_GivesErrorWithPosition(string text, CsvParserErrorType type, int line, int column, int position,
            ParsingMode parsingMode, ReadingMode readingMode)
        {
            CsvReader reader = new CsvReader();
            reader.Read(text, true);

            CsvParserError error = Assert.Single(reader.Errors);
            Assert.Equal(type, error.ErrorType);
            Assert.Equal(line, error.LineNumber);
            Assert.Equal(column, error.ColumnNumber);
            Assert.Equal(position, error.CharacterPosition);
            Assert.Equal(parsingMode, error.ParsingMode);
            Assert.Equal(readingMode, error.ReadingMode);
        }

        [Fact]
        public void BadRecord_IsLeftOutAndParsingGoesOn()
        {
            bool ok;
            CsvParser parser = new TextParser();
            CsvData data = parser.ParseCsvData(new TextInput("a,\"x\"y\nb, c \n\"d\"\"e\"\n"), ',', out ok);

            Assert.False(ok);
            Assert.Equal(2, parser.GetErrors().Count);
            Assert.Equal(new[] { 1, 3 }, parser.GetErrors().ConvertAll(e => e.LineNumber));
            Assert.Equal(new[] { "b", "c" }, Assert.Single(data.Records).Fields);
        }
    }
}
