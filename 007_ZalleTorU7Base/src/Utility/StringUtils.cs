namespace ZalleTor.U7.Base.Utility
{
    public static class StringUtils
    {
        /// <summary>
        /// String of the given number of spaces; zero or less gives an empty string.
        /// </summary>
        public static string EmptyString(int length)
        {
            return length > 0 ? new string(' ', length) : string.Empty;
        }
    }
}
