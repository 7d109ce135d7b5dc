/*
 * An exception type that adds no members of its own and only passes a message, an inner exception
 * or serialization data on to the base Exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace ZalleTor.App.Base.Package.Query
{
    /// <summary>
    /// Výjimka zásuvného modulu.    
    /// </summary>
    [Serializable]
    public class ObsoleteStructureException : Exception
    {
        public ObsoleteStructureException()
            : base()
        {
        }

        public ObsoleteStructureException(string message)
            : base(message)
        {
        }

        public ObsoleteStructureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The runtime calls this constructor to rebuild the exception from SerializationInfo, and
        /// the base class restores its state.
        /// </summary>
        protected ObsoleteStructureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
