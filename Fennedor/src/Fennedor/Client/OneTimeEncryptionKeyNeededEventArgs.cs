/*
 * Event arguments through which a subscriber returns a one-time encryption key.
 */
using System;

namespace Fennedor.Client
{
    public class OneTimeEncryptionKeyNeededEventArgs : EventArgs
    {
        public string OneTimeEncryptionKey { get; set; }
    }
}
