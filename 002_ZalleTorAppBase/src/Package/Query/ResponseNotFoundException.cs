/*
 * Serializable exception that signals a response was not found. It offers the usual constructors
 * for no message, a message, or a message with an inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace ZalleTor.App.Base.Package.Query;

[Serializable]
public class ResponseNotFoundException : Exception
{
    public ResponseNotFoundException()
    {
    }

    public ResponseNotFoundException(string message)
        : base(message)
    {
    }

    public ResponseNotFoundException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    protected ResponseNotFoundException(SerializationInfo info, StreamingContext context)
    {
    }
}
