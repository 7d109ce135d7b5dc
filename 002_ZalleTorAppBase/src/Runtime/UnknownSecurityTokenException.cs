/*
 * Serializable exception signalling an unrecognized security token. It has only a parameterless
 * constructor and the serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace ZalleTor.App.Base.Runtime;

[Serializable]
public class UnknownSecurityTokenException : Exception
{
    public UnknownSecurityTokenException()
    {
    }

    protected UnknownSecurityTokenException(SerializationInfo info, StreamingContext context)
    {
    }
}
