/*
 * Event data pairing a username and password. Both values are set only through the constructor, so
 * handlers can read them but not change them.
 */
using System;

namespace Solterix.Client.Base
{
    public class AuthenticatedEventArgs : EventArgs
    {
        public string Username { get; private set; }
        public string Password { get; private set; }

        public AuthenticatedEventArgs(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }
}
