/*
 * Implements the terminal-matching steps of CsvParser over its Input and Position. Each
 * single-character matcher peeks at the symbol at Position and advances Position by one only on a
 * match. It returns the symbol seen whether or not it matched, or '\0' with success false once
 * input runs out. MatchTerminalString builds on MatchTerminal and is all-or-nothing.
 */
namespace ZalleTor.U7.Base.Utility.Csv.Parsers
{
    public class TextParser : CsvParser
    {
        protected override char MatchTerminal(char terminal, out bool success)
        {
            success = false;
            if (Input.HasInput(Position))
            {
                char actual = Input.GetInputSymbol(Position);
                if (terminal == actual)
                {
                    Position++;
                    success = true;
                }
                return actual;
            }
            return '\0';
        }

        protected override char MatchTerminalSet(string terminalSet, bool isComplement, out bool success)
        {
            success = false;
            if (Input.HasInput(Position))
            {
                char actual = Input.GetInputSymbol(Position);
                // With isComplement the test flips and the symbol matches when it is absent from
                // terminalSet, so the set ",\n" with isComplement matches any character except a
                // comma or a newline.
                bool matches = isComplement ? (terminalSet.IndexOf(actual) == -1) : (terminalSet.IndexOf(actual) > -1);
                if (matches)
                {
                    Position++;
                    success = true;
                }
                return actual;
            }
            return '\0';
        }

        protected override string MatchTerminalString(string terminalString, out bool success)
        {
            int startPos = Position;
            foreach (char c in terminalString)
            {
                MatchTerminal(c, out success);
                if (!success)
                {
                    // A partial match is undone: matching "abc" against "abx" advances twice,
                    // fails on 'x' and resets Position, consuming nothing; an empty terminalString
                    // succeeds without moving.
                    Position = startPos;
                    return null;
                }
            }
            success = true;
            return terminalString;
        }

        protected override char MatchTerminalRange(char start, char end, out bool success)
        {
            success = false;
            if (Input.HasInput(Position))
            {
                char actual = Input.GetInputSymbol(Position);
                // Both bounds are inclusive, so the range 'a' to 'z' accepts 'a' and 'z'
                // themselves.
                if (start <= actual && actual <= end)
                {
                    Position++;
                    success = true;
                }
                return actual;
            }
            return '\0';
        }
    }
}
