using System;

namespace Telvonex.BodyWornLive
{
    /// <summary>The server address could not be reached.</summary>
    public class AddressException : Exception
    {
        public AddressException(string message) : base(message)
        {
        }
    }
}
