/*
 * Internal exception type that carries a message and, optionally, the exception that caused it.
 */
using System;

namespace ZalleTor.App.Core.Packages.Dependencies
{
    class DependencyException : Exception
    {
        internal DependencyException(String message)
            : base(message)
        { }

        internal DependencyException(String message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
