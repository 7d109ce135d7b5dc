/*
 * Turns CsvData back into text: the header line, if any, then one line per record, each ended by
 * the platform line break. Fields are quoted when their content needs it or their column asks for
 * it, escaped with the backslash sequences the CSV parser reads back, and padded with spaces to
 * the column's TotalWidth: before the text when right-aligned, and after the following separator
 * when left-aligned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalleTor.U7.Base.Utility.Csv.Structure;

namespace ZalleTor.U7.Base.Utility.Csv
{
    public class CsvWriter
    {
        // variables

        private static readonly char[] specialChars = new char[] { ',', '"', '\r', '\n' };

        private Dictionary<int, CsvFieldFormatOption> formatOptions = new Dictionary<int, CsvFieldFormatOption>();
        /// <summary>
        /// Format options for each column
        /// </summary>
        public Dictionary<int, CsvFieldFormatOption> FormatOptions
        {
            get { return formatOptions; }
            set { formatOptions = value; }
        }

        /// <summary>
        /// Separator used to split fields. Default value is ','.
        /// </summary>
        private string separator = ",";
        public string Separator
        {
            get { return separator; }
            set { separator = value; }
        }

        /// <summary>
        /// Null options mean every column uses CsvFieldFormatOption.Default: width 0, so no
        /// padding, left-aligned, and quoted only when needed.
        /// </summary>
        public string Write(CsvData csvData)
        {
            return Write(csvData, null);
        }

        public string Write(CsvData csvData, Dictionary<int, CsvFieldFormatOption> formatOptions)
        {
            return Write(csvData, formatOptions, ",");
        }

        public string Write(CsvData csvData, Dictionary<int, CsvFieldFormatOption> formatOptions, string separator)
        {
            // prepare writer
            CsvWriter writer = new CsvWriter();
            // Write works on a new writer configured only from its arguments, so FormatOptions and
            // Separator set on this instance do not affect its output.
            writer.FormatOptions = formatOptions;
            writer.Separator = separator;

            // write the csv file
            return writer.WriteCsvData(csvData);
        }

        // methods

        private string WriteCsvData(CsvData csvData)
        {
            StringBuilder sb = new StringBuilder();

            if (csvData.HasHeader)
            {
                // The header ignores AlwaysQuoted but still gets the widths and alignment.
                sb.AppendLine(WriteRecord(csvData.Header, true));
            }

            foreach (CsvRecord record in csvData.Records)
            {
                sb.AppendLine(WriteRecord(record, false));
            }

            return sb.ToString();
        }

        private string WriteRecord(CsvRecord record, bool ignoreAlwaysQuoted)
        {
            StringBuilder sb = new StringBuilder();

            for (int j = 0; j < record.Fields.Count; j++)
            {
                string field = record.Fields[j];

                // get format option
                CsvFieldFormatOption formatOption = CsvFieldFormatOption.Default;
                if (FormatOptions != null && FormatOptions.ContainsKey(j))
                {
                    formatOption = FormatOptions[j];
                }

                // write the field
                int remain = 0;
                // A null field writes nothing, which the parser reads back as null; an empty
                // string is written as two quote marks and read back as an empty string.
                if (field != null)
                {
                    string text;
                    if (ignoreAlwaysQuoted)
                    {
                        text = WriteField(field);
                    }
                    else
                    {
                        text = formatOption.AlwaysQuoted ? "\"" + EscapeString(field) + "\"" : WriteField(field);
                    }
                    // Width is counted by GetTextWidth after quoting and escaping. With TotalWidth
                    // 25 and the field Jan always quoted, the text is 5 wide, so 20 spaces pad it;
                    // a text wider than TotalWidth gives a negative remainder, adds no padding and
                    // is not cut.
                    remain = formatOption.TotalWidth - GetTextWidth(text);

                    if (formatOption.AlignRight && remain > 0)
                    {
                        // fill space
                        sb.Append(new string(' ', remain));
                    }
                    sb.Append(text);
                }

                // add separator
                if (j < record.Fields.Count - 1)
                {
                    sb.Append(Separator);
                }

                // Left-aligned padding goes after the separator, so it becomes leading blanks of
                // the next field, which the parser skips; on the last field it becomes trailing
                // spaces on the line.
                if (!formatOption.AlignRight && remain > 0)
                {
                    // fill space
                    sb.Append(new string(' ', remain));
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// For a"b the result is a\"b wrapped in quotes; abc comes back unchanged.
        /// </summary>
        private string WriteField(string field)
        {
            // Leading or trailing spaces or tabs, a comma, quote, CR or LF, or a character of the
            // separator force quoting.
            if (field.Trim(' ', '\t').Length < field.Length || field.IndexOfAny(specialChars) > -1
                || (!string.IsNullOrEmpty(Separator) && field.IndexOfAny(Separator.ToCharArray()) > -1))
            {
                return "\"" + EscapeString(field) + "\"";
            }
            else
            {
                // Only reached when nothing forces quoting; an empty string is still quoted so it
                // is not read back as null.
                if (field == string.Empty)
                {
                    return "\"\"";
                }
                return field;
            }
        }

        /// <summary>
        /// Characters below code 255 count as one column and all others as two; ab followed by one
        /// such character is 4 wide.
        /// </summary>
        private int GetTextWidth(string text)
        {
            int width = 0;
            char ch;
            for (int j = 0; j < text.Length; j++)
            {
                ch = text[j];
                if (ch < 255)   // chars are usually half-width and non-words are full-width
                {
                    width++;
                }
                else
                {
                    width += 2;
                }
            }

            return width;
        }

        /// <summary>
        /// Each quote, CR, LF, tab and backslash becomes a backslash pair that the parser accepts
        /// as an escape; a tab alone does not force quoting, but inside quotes it is written as \t.
        /// </summary>
        private string EscapeString(string text)
        {
            if (text == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            char c;
            for (int j = 0; j < text.Length; j++)
            {
                c = text[j];
                switch (c)
                {
                    case '\"':
                        sb.Append("\\\"");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }

            }

            return sb.ToString();
        }

    }
}
