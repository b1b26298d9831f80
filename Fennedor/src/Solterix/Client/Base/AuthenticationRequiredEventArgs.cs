/*
 * Event data whose username and password any holder can both read and set.
 */
using System;

namespace Solterix.Client.Base
{
    public class AuthenticationRequiredEventArgs : EventArgs
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
