/*
 * Wraps a string as CSV parser input. HasInput and GetInputSymbol read at a position the caller
 * gives, while next and isPrevious use the instance's own cursor, which starts at 0.
 */
namespace ZalleTor.U7.Base.Utility.Csv.Parsers
{
    /// <summary>
    /// CSV parser input over a text.
    /// </summary>
    public class TextInput : ICsvParserInput<char>
    {
        private string text;
        private int position;

        public TextInput(string text)
        {
            this.text = text;
        }

        public bool HasInput(int position)
        {
            return position < text.Length;
        }

        public char GetInputSymbol(int position)
        {
            return text[position];
        }

        public char next()
        {
            return text[position++];
        }

        public bool isPrevious(char ch)
        {
            // Gives false at position 0, before anything has been read.
            return position > 0 && text[position - 1] == ch;
        }
    }
}
