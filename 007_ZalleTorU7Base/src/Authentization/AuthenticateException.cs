/*
 * Exception type carrying only a message, which is handed unchanged to Exception.
 */
using System;

namespace ZalleTor.U7.Base.Authentization
{
    public class AuthenticateException : Exception
    {
        public AuthenticateException(string error) : base(error)
        {
        }

    }
}
