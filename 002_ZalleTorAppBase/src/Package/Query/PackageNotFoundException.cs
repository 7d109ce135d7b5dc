using System;

namespace ZalleTor.App.Base.Package.Query
{
    /// <summary>
    /// Výjimka zásuvného modulu neexistujícího balíčku.
    /// </summary>
    public class PackageNotFoundException : Exception
    {
        /// <summary>
        /// Only a parameterless constructor exists, so the exception has no message.
        /// </summary>
        public PackageNotFoundException()
            : base()
        {

        }
    }
}
