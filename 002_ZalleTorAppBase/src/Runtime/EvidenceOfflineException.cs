/*
 * An exception type with the usual constructors, including a protected one that rebuilds it from
 * serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace ZalleTor.App.Base.Runtime
{
    [Serializable]
    public class EvidenceOfflineException : Exception
    {
        public EvidenceOfflineException() : base() { }
        public EvidenceOfflineException(string message) : base(message) { }

        protected EvidenceOfflineException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
