using System;

namespace Telvonex.BodyWornLive
{
    /// <summary>The server refused the credentials.</summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message)
        {
        }
    }
}
