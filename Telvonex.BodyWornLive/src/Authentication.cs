/*
 * Wraps a username and password pair, built only through WithUsernamePassword, which rejects nulls
 * before storing the pair in an internal Credentials object. ToSelfHostedAuthMap exposes the pair
 * as a map with "username" and "password" keys. The internal Credentials property hands out the
 * stored object.
 */
using System;
using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    internal class Credentials
    {
        public string Username { get; }
        public string Password { get; }

        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }

    public class Authentication
    {
        private readonly Credentials _credentials;

        private Authentication(Credentials credentials)
        {
            _credentials = credentials;
        }

        public static Authentication WithUsernamePassword(string username, string password)
        {
            // Only null is rejected, and empty strings pass through unchanged.
            if (username == null)
                throw new ArgumentNullException(nameof(username));

            if (password == null)
                throw new ArgumentNullException(nameof(password));

            return new Authentication(new Credentials(username, password));
        }

        /// <summary>
        /// Builds a fresh dictionary on every call.
        /// </summary>
        internal Dictionary<string, object> ToSelfHostedAuthMap()
        {
            return new Dictionary<string, object>
            {
                ["username"] = _credentials.Username,
                ["password"] = _credentials.Password,
            };
        }

        internal Credentials Credentials => _credentials;
    }
}
