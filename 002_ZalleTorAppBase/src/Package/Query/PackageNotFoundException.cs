using System;
using System.Runtime.Serialization;

namespace ZalleTor.App.Base.Package.Query
{
    /// <summary>
    /// Výjimka zásuvného modulu neexistujícího balíčku.
    /// </summary>
    [Serializable]
    public class PackageNotFoundException : Exception
    {
        /// <summary>
        /// The exception has no message.
        /// </summary>
        public PackageNotFoundException()
            : base()
        {

        }

        /// <summary>
        /// The serialization constructor lets the exception cross remoting from the server.
        /// </summary>
        protected PackageNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
