namespace ZalleTor.Support.Actualizer
{
    /// <summary>
    /// Contains constants for this application
    /// </summary>
    internal class Constants
    {
        /// <summary>
        /// Suffix appended to renamed old files; a number may follow, for example ".$delete$1".
        /// </summary>
        public const string OldFilesExtension = ".$delete$";
        public const string OldFilesSeachPattern = "*.$delete$*";
    }
}
