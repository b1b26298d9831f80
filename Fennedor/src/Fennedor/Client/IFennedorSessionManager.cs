/*
 * Declares a contract for holding FennedorClient sessions keyed by username, along with the
 * connection and device settings they share. It also covers key supply, because the interface
 * extends IFennedorKeyProvider.
 */
using System;
using System.Collections.Generic;
using Fennedor.Common;
using Solterix.Client.Base;

namespace Fennedor.Client
{
    /// <summary>
    /// Manages one FennedorClient per username and also supplies keys to the crypto layer.
    /// </summary>
    public interface IFennedorSessionManager : IFennedorKeyProvider
    {
        /// <summary>
        /// These settings have the same names as the BaseClient properties that feed the
        /// authentication metadata and the service base URL.
        /// </summary>
        string ApiUrl { get; set; }
        string ClientType { get; set; }
        string ClientVersion { get; set; }
        bool IsTrustedDevice { get; set; }
        string DeviceId { get; set; }
        string DeviceName { get; set; }

        List<FennedorClient> Sessions { get; }

        event EventHandler<AuthenticationRequiredEventArgs> AuthenticationRequired;
        event EventHandler<OneTimeEncryptionKeyNeededEventArgs> OneTimeEncryptionKeyNeeded;

        FennedorClient GetFennedorClient();
        bool HasSession(string username);
        FennedorClient CreateSession(string username);
        /// <summary>
        /// The AuthSecretType says whether authSecret is a password or an API key, the two cases
        /// BaseClient's constructor tells apart.
        /// </summary>
        FennedorClient CreateSession(string username, string authSecret, AuthSecretType authSecretType);
        bool AddSession(string username, FennedorClient client);
        FennedorClient? GetSession(string username);
        bool RemoveSession(string username);
    }
}
