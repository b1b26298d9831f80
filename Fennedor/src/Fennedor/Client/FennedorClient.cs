/*
 * Wraps the service's request types in synchronous and asynchronous calls for sessions,
 * registration, mail, organizations and public-key lookup, and manages the user's PGP key
 * material. Most methods build a request object and hand it to Send or SendAsync from the base
 * client; SendMail instead posts a multipart upload. Authenticate or the password constructor
 * stores the password and its hash. GetKeys later uses them to move the secret key between
 * protection by the password and by a password key wrapped with the organization's master key,
 * saving the keys back when they changed. GetFennedorAccount caches an account built from those
 * keys, and GetOneTimeEncryptionKey asks event subscribers for a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Reflection;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Fennedor.Common;
using Solterix.Client.Base;
using Solterix.Pgp;
using ServiceStack;
using ServiceStack.Text;

namespace Fennedor.Client
{
    /// <summary>
    /// Acts as the key provider by resolving private keys through the cached account and public
    /// keys through server lookups.
    /// </summary>
    public class FennedorClient : BaseClient, IFennedorKeyProvider
    {
        public GetSessionStatusResult GetSessionStatus()
        {
            return Send(new GetSessionStatus());
        }

        public async Task<GetSessionStatusResult> GetSessionStatusAsync()
        {
            return await SendAsync(new GetSessionStatus());
        }

        public RegisterAddressResult RegisterAccount(string address)
        {
            return Send(new RegisterAddress { Address = address });
        }

        public async Task<RegisterAddressResult> RegisterAccountAsync(string address)
        {
            return await SendAsync(new RegisterAddress { Address = address });
        }

        public ValidateRegistrationVerifierResult ValidateRegistrationVerifier(string registrationVerifier)
        {
            return Send(new ValidateRegistrationVerifier { RegistrationVerifier = registrationVerifier });
        }

        public async Task<ValidateRegistrationVerifierResult> ValidateRegistrationVerifierAsync(string registrationVerifier)
        {
            return await SendAsync(new ValidateRegistrationVerifier { RegistrationVerifier = registrationVerifier });
        }

        /// <summary>
        /// Derives the password hash and generates fresh user keys locally, then registers them
        /// together with the verifier. The same Keys object that was sent is returned to the
        /// caller.
        /// </summary>
        public Keys CreateAccount(string username, string password, string registrationVerifier)
        {
            var passwordHash = FennedorKeyManagement.GetPasswordHash(username, password);
            var userKeys = FennedorKeyManagement.GenerateUserKeys(username, password);

            Send(new CreateAccount { Address = username, RegistrationVerifier = registrationVerifier, PasswordHash = passwordHash, Keys = userKeys });

            return userKeys;
        }

        public async Task<Keys> CreateAccountAsync(string username, string password, string registrationVerifier)
        {
            var passwordHash = await FennedorKeyManagement.GetPasswordHashAsync(username, password);
            var userKeys = await FennedorKeyManagement.GenerateUserKeysAsync(username, password);

            await SendAsync(new CreateAccount { Address = username, RegistrationVerifier = registrationVerifier, PasswordHash = passwordHash, Keys = userKeys });

            return userKeys;
        }

        /// <summary>
        /// Sends the same request as GetPublicKeyById and returns only the key string from the
        /// result.
        /// </summary>
        public string LookupPublicKeyByKeyId(string keyId)
        {
            return Send(new GetPublicKeyById { KeyId = keyId }).Key;
        }

        public async Task<string> LookupPublicKeyByKeyIdAsync(string keyId)
        {
            return (await SendAsync(new GetPublicKeyById { KeyId = keyId })).Key;
        }

        public string LookupPublicKeyByUserId(string address)
        {
            return Send(new GetPublicKeyByAddress { Address = address }).Key;
        }

        public async Task<string> LookupPublicKeyByUserIdAsync(string address)
        {
            return (await SendAsync(new GetPublicKeyByAddress { Address = address })).Key;
        }

        /// <summary>
        /// Raised synchronously by GetOneTimeEncryptionKey; a handler supplies the key by setting
        /// OneTimeEncryptionKey on the arguments.
        /// </summary>
        public event EventHandler<OneTimeEncryptionKeyNeededEventArgs> OneTimeEncryptionKeyNeeded;

        private void OnOneTimeEncryptionKeyNeeded(OneTimeEncryptionKeyNeededEventArgs ea)
        {
            OneTimeEncryptionKeyNeeded?.Invoke(this, ea);
        }

        public FennedorClient(string baseUrl = "https://api.securemail.example") : base(baseUrl)
        {
        }

        public FennedorClient(string username, string baseUrl = "https://api.securemail.example") : base(baseUrl, username)
        {
        }

        /// <summary>
        /// Only a Password secret is kept and hashed here. For any other secret type _password and
        /// _passwordHash stay null until Authenticate is called, and GetKeys then passes a null
        /// password to the key re-encryption.
        /// </summary>
        public FennedorClient(string username, string authSecret, AuthSecretType authSecretType, string baseUrl = "https://api.securemail.example") : base(baseUrl, username, authSecret, authSecretType)
        {
            if (authSecretType == AuthSecretType.Password)
            {
                _password = authSecret;
                _passwordHash = FennedorKeyManagement.GetPasswordHash(username, _password);
            }
        }

        /// <summary>
        /// The password and hash are stored before the login call so that GetKeys and
        /// GetFennedorAccount can later unlock or re-encrypt the secret key with them.
        /// </summary>
        public void Authenticate(string username, string password, string authCode = null)
        {
            _password = password;
            _passwordHash = FennedorKeyManagement.GetPasswordHash(username, _password);
            InternalAuthenticate(username, _passwordHash, authCode);
        }

        /// <summary>
        /// The hash is computed synchronously before the returned task is created, so only the
        /// login request itself is awaited.
        /// </summary>
        public Task AuthenticateAsync(string username, string password, string authCode = null)
        {
            _password = password;
            _passwordHash = FennedorKeyManagement.GetPasswordHash(username, _password);
            return InternalAuthenticateAsync(username, _passwordHash, authCode);
        }

        /// <summary>
        /// Builds or reuses the account through the synchronous GetFennedorAccount, which may block
        /// on GetKeys the first time. The private key is then taken from that account.
        /// </summary>
        public async Task<PgpPrivateKey> GetPrivateKey(string keyId)
        {
            var fennedorAccount = GetFennedorAccount();

            return fennedorAccount == null ? null : await fennedorAccount.GetPrivateKey(keyId);
        }

        public async Task<PgpPublicKey> GetPublicKey(string keyId)
        {
            // A key id with no stored key yields a null ring here, and so a null key.
            return (await LookupByKeyIdAsync(keyId))?.GetPublicKey();
        }

        public async Task<PgpPublicKeyRing> LookupByUserIdAsync(string address)
        {
            var keyString = await LookupPublicKeyByUserIdAsync(address);
            // A null or empty key string yields a null ring instead of a parse attempt.
            return !string.IsNullOrEmpty(keyString) ? PgpUtils.LoadPublicKeyFromString(keyString) : null;
        }

        public async Task<PgpPublicKeyRing> LookupByKeyIdAsync(string keyId)
        {
            var keyString = await LookupPublicKeyByKeyIdAsync(keyId);
            return !string.IsNullOrEmpty(keyString) ? PgpUtils.LoadPublicKeyFromString(keyString) : null;
        }

        /// <summary>
        /// With no subscribers, or when no handler sets the property, the result is null.
        /// </summary>
        public string GetOneTimeEncryptionKey()
        {
            var ea = new OneTimeEncryptionKeyNeededEventArgs();
            OnOneTimeEncryptionKeyNeeded(ea);
            return ea.OneTimeEncryptionKey;
        }

        /// <summary>
        /// Builds the account once and caches it in _account; nothing here clears the cache, so a
        /// later Authenticate does not rebuild it. GetKeys may re-encrypt and save the keys first,
        /// so the account is built from the updated form.
        /// </summary>
        public FennedorAccount GetFennedorAccount()
        {
            if (_account == null)
            {
                var userKey = GetKeys();

                var secretKey = PgpUtils.LoadSecretKeyFromString(userKey.PgpSecretKey);
                // The password-key path is used only when a PasswordKey exists and its
                // EncryptedPasswordKey is non-empty. A PasswordKey object with an empty string
                // counts as absent.
                var usePasswordKey = userKey.PasswordKey != null && !string.IsNullOrEmpty(userKey.PasswordKey.EncryptedPasswordKey);

                _account = CreateFennedorAccount(secretKey, usePasswordKey);
            }

            return _account;
        }

        /// <summary>
        /// Async twin of GetFennedorAccount with the same caching. Two concurrent first calls can
        /// each build an account, and the later one overwrites _account.
        /// </summary>
        public async Task<FennedorAccount> GetFennedorAccountAsync()
        {
            if (_account == null)
            {
                var userKey = await GetKeysAsync();

                var secretKey = PgpUtils.LoadSecretKeyFromString(userKey.PgpSecretKey);
                var usePasswordKey = userKey.PasswordKey != null && !string.IsNullOrEmpty(userKey.PasswordKey.EncryptedPasswordKey);

                _account = CreateFennedorAccount(secretKey, usePasswordKey);
            }

            return _account;
        }

        /// <summary>
        /// Copies the username, password and hash into the account and hands it the secret key
        /// ring. It then records every secret key's id as a string.
        /// </summary>
        private FennedorAccount CreateFennedorAccount(PgpSecretKeyRing secretKey, bool usePasswordKey)
        {
            var account = new FennedorAccount { Username = Username, Password = _password, PasswordHash = _passwordHash };
            account.SetSecretKey(secretKey, usePasswordKey);
            account.KeyIds = new List<string>();
            // GetSecretKeys is enumerated as plain objects, so each item is type-checked and
            // anything that is not a PgpSecretKey is skipped.
            foreach (object key in secretKey.GetSecretKeys())
            {
                if (key is not PgpSecretKey) continue;
                account.KeyIds.Add(PgpUtils.KeyIdToString((key as PgpSecretKey)!.KeyId));
            }
            return account;
        }

        /// <summary>
        /// A recipient is returned even when the server has no key for the address; its public key
        /// is then null.
        /// </summary>
        public FennedorRecipient GetFennedorRecipient(string address)
        {
            var keyString = LookupPublicKeyByUserId(address);
            var publicKey = !string.IsNullOrEmpty(keyString) ? PgpUtils.LoadPublicKeyFromString(keyString) : null;
            return new FennedorRecipient(address, publicKey);
        }

        public async Task<FennedorRecipient> GetFennedorRecipientAsync(string address)
        {
            var keyString = await LookupPublicKeyByUserIdAsync(address);
            var publicKey = !string.IsNullOrEmpty(keyString) ? PgpUtils.LoadPublicKeyFromString(keyString) : null;
            return new FennedorRecipient(address, publicKey);
        }

        public byte[] GetMail(string id)
        {
            return Send(new GetMail { Id = id });
        }

        public async Task<byte[]> GetMailAsync(string id)
        {
            return await SendAsync(new GetMail { Id = id });
        }

        public void DeleteMail(string id)
        {
            Send(new DeleteMail { Id = id });
        }

        public Task DeleteMailAsync(string id)
        {
            return SendAsync(new DeleteMail { Id = id });
        }

        public void SendMail(IEnumerable<IFennedorRecipient> recipients, string subject, Stream stream)
        {
            // Only the recipient addresses are forwarded; any key a recipient object carries is
            // not used here.
            SendMail(recipients.Select(r => r.Address), subject, stream);
        }

        public void SendMail(IEnumerable<string> recipients, string subject, Stream stream)
        {
            // ToList enumerates the recipients once, so the metadata holds a fixed list. For
            // example, one recipient "a@x" and subject "Hi" give
            // {"Recipients":["a@x"],"Subject":"Hi"}.
            var metaData = new { Recipients = recipients.ToList(), Subject = subject };
            var request = new SendSecureMail
            {
                MetaData = EncodeMetaData(metaData),
            };
            var file = new UploadFile(stream)
            {
                ContentType = "application/securemail",
                FileName = "fennedor.securemail",
            };
            // The metadata travels in the request DTO and the stream as a single uploaded file,
            // posted in one multipart request.
            GetServiceClient().PostFilesWithRequest<SendSecureMail>(request, new[] { file });
        }

        /// <summary>
        /// Serialises the metadata with PascalCase property names. JsConfig.With scopes that
        /// setting, so it is undone when the using block disposes it.
        /// </summary>
        private string EncodeMetaData(object metaData)
        {
            var textConfig = new Config
            {
                TextCase = TextCase.PascalCase
            };

            using (JsConfig.With(textConfig))
            {
                return metaData.ToJson();
            }
        }

        /// <summary>
        /// Paging defaults are the first page (0) with 25 rows; a null filter is passed through
        /// unchanged.
        /// </summary>
        public PagingResponse<MailboxItem> GetInbox(int page = 0, int rowsPerPage = 25, string filter = null)
        {
            return Send(new GetInbox { Page = page, RowsPerPage = rowsPerPage, Filter = filter });
        }

        public async Task<PagingResponse<MailboxItem>> GetInboxAsync(int page = 0, int rowsPerPage = 25, string filter = null)
        {
            return await SendAsync(new GetInbox { Page = page, RowsPerPage = rowsPerPage, Filter = filter });
        }

        public PagingResponse<MailboxItem> GetOutbox(int page = 0, int rowsPerPage = 25, string filter = null)
        {
            return Send(new GetOutbox { Page = page, RowsPerPage = rowsPerPage, Filter = filter });
        }

        public async Task<PagingResponse<MailboxItem>> GetOutboxAsync(int page = 0, int rowsPerPage = 25, string filter = null)
        {
            return await SendAsync(new GetOutbox { Page = page, RowsPerPage = rowsPerPage, Filter = filter });
        }

        public GetCurrentMasterPublicKeyResult GetCurrentMasterPublicKey(string organizationId)
        {
            return Send(new GetCurrentMasterPublicKey { OrgId = organizationId });
        }

        public async Task<GetCurrentMasterPublicKeyResult> GetCurrentMasterPublicKeyAsync(string organizationId)
        {
            return await SendAsync(new GetCurrentMasterPublicKey { OrgId = organizationId });
        }

        public Keys GetCurrentMasterKey(string organizationId)
        {
            return Send(new GetCurrentMasterKeys { OrgId = organizationId });
        }

        public async Task<Keys> GetCurrentMasterKeyAsync(string organizationId)
        {
            return await SendAsync(new GetCurrentMasterKeys { OrgId = organizationId });
        }

        public GetOrganizationResult GetOrganization(string organizationId)
        {
            return Send(new GetOrganization { Id = organizationId });
        }

        public async Task<GetOrganizationResult> GetOrganizationAsync(string organizationId)
        {
            return await SendAsync(new GetOrganization { Id = organizationId });
        }

        public PagingResponse<OrganizationMember> GetOrganizationMembers(string organizationId)
        {
            return Send(new GetOrganizationMembers { Id = organizationId });
        }

        public async Task<PagingResponse<OrganizationMember>> GetOrganizationMembersAsync(string organizationId)
        {
            return await SendAsync(new GetOrganizationMembers { Id = organizationId });
        }

        /// <summary>
        /// userKeys is changed in place by ReEncryptUserKey. The account is therefore created with
        /// the master-wrapped form, and the same object is returned. The method's own result flag
        /// is ignored because the keys are sent in any case.
        /// </summary>
        public Keys CreateOrganizationAccount(string username, string password, string organizationId, PgpPublicKey masterPublicKey)
        {
            var passwordHash = FennedorKeyManagement.GetPasswordHash(username, password);
            var userKeys = FennedorKeyManagement.GenerateUserKeys(username, password);

            ReEncryptUserKey(username, password, userKeys, masterPublicKey);

            Send(new CreateOrganizationAccount { Address = username, PasswordHash = passwordHash, Keys = userKeys, OrganizationId = organizationId });

            return userKeys;
        }

        public async Task<Keys> CreateOrganizationAccountAsync(string username, string password, string organizationId, PgpPublicKey masterPublicKey)
        {
            var passwordHash = await FennedorKeyManagement.GetPasswordHashAsync(username, password);
            var userKeys = await FennedorKeyManagement.GenerateUserKeysAsync(username, password);

            ReEncryptUserKey(username, password, userKeys, masterPublicKey);

            await SendAsync(new CreateOrganizationAccount { Address = username, PasswordHash = passwordHash, Keys = userKeys, OrganizationId = organizationId });

            return userKeys;
        }

        public IEnumerable<Keys> GetOrganizationUserKeys(string organizationId)
        {
            return Send(new GetOrganizationUserKeys { OrgId = organizationId });
        }

        public async Task<IEnumerable<Keys>> GetOrganizationUserKeysAsync(string organizationId)
        {
            return await SendAsync(new GetOrganizationUserKeys { OrgId = organizationId });
        }

        public string GetPublicKeyById(string keyId)
        {
            return Send(new GetPublicKeyById { KeyId = keyId }).Key;
        }

        public async Task<string> GetPublicKeyByIdAsync(string keyId)
        {
            return (await SendAsync(new GetPublicKeyById { KeyId = keyId })).Key;
        }

        public string GetPublicKeyByAddress(string address)
        {
            return Send(new GetPublicKeyByAddress { Address = address }).Key;
        }

        public async Task<string> GetPublicKeyByAddressAsync(string address)
        {
            return (await SendAsync(new GetPublicKeyByAddress { Address = address })).Key;
        }

        public IEnumerable<TrustedDomain> GetTrustedDomainsOfOrganization(string organizationId)
        {
            return Send(new GetTrustedDomainsOfOrganization { OrgId = organizationId });
        }

        public async Task<IEnumerable<TrustedDomain>> GetTrustedDomainsOfOrganizationAsync(string organizationId)
        {
            return await SendAsync(new GetTrustedDomainsOfOrganization { OrgId = organizationId });
        }

        /// <summary>
        /// Fetches the stored keys and brings their protection in line with the session's
        /// organization master key. If anything changed, it saves them with UpdateUserKey before
        /// returning.
        /// </summary>
        public Keys GetKeys()
        {
            var updated = false;

            var userKey = Send(new GetKeys()).Keys;

            // The organization id comes from the session, so this needs an authenticated session;
            // an empty id means no organization and no master key.
            var sessionStatus = GetSessionStatus();
            if (!string.IsNullOrEmpty(sessionStatus.OrganizationId))
            {
                var masterKey = GetCurrentMasterPublicKey(sessionStatus.OrganizationId);
                // Both the fingerprint and the key text must be present. Otherwise the
                // organization is handled exactly as if it had no master key.
                if (masterKey?.Fingerprint != null && masterKey?.Key != null)
                {
                    // Only the ring's encryption key is used to wrap the password key.
                    var pgpMasterKey = PgpUtils.GetEncryptionKey(PgpUtils.LoadPublicKeyFromString(masterKey.Key));
                    updated |= ReEncryptUserKey(Username, _password, userKey, pgpMasterKey);
                }
                else
                {
                    updated |= ReEncryptUserKey(Username, _password, userKey, null);
                }
            }
            else
                updated |= ReEncryptUserKey(Username, _password, userKey, null);

            // Saving happens only when ReEncryptUserKey reported a change, so an already
            // consistent key causes no write.
            if (updated)
            {
                _log.LogDebug("Save updated user key for {Username}", Username);
                UpdateUserKey(userKey);
            }

            return userKey;
        }

        /// <summary>
        /// Same flow as GetKeys, with every server call awaited.
        /// </summary>
        public async Task<Keys> GetKeysAsync()
        {
            var userkeyUpdated = false;

            var result = await SendAsync(new GetKeys());
            var userKey = result.Keys;

            var sessionStatus = await GetSessionStatusAsync();
            if (!string.IsNullOrEmpty(sessionStatus.OrganizationId))
            {
                var masterKey = await GetCurrentMasterPublicKeyAsync(sessionStatus.OrganizationId);
                if (masterKey?.Fingerprint != null && masterKey?.Key != null)
                {
                    var pgpMasterKey = PgpUtils.GetEncryptionKey(PgpUtils.LoadPublicKeyFromString(masterKey.Key));
                    userkeyUpdated |= ReEncryptUserKey(Username, _password, userKey, pgpMasterKey);
                }
                else
                {
                    userkeyUpdated |= ReEncryptUserKey(Username, _password, userKey, null);
                }
            }
            else
                userkeyUpdated |= ReEncryptUserKey(Username, _password, userKey, null);

            if (userkeyUpdated)
            {
                _log.LogDebug("Save updated user key for {Username}", Username);
                await UpdateUserKeyAsync(userKey);
            }

            return userKey;
        }

        /// <summary>
        /// Returns the keys exactly as stored, with none of GetKeys' re-encryption or saving.
        /// </summary>
        public Keys GetKeysRaw()
        {
            return Send(new GetKeys()).Keys;
        }

        public async Task<Keys> GetKeysRawAsync()
        {
            return (await SendAsync(new GetKeys())).Keys;
        }

        /// <summary>
        /// Version is always sent as 1, matching the version ReEncryptUserKey assigns. The
        /// userKey's own Version field is not sent.
        /// </summary>
        public void UpdateUserKey(Keys userKey)
        {
            Send(new UpdateUserKeys
            {
                PgpSecretKey = userKey.PgpSecretKey,
                PgpPublicKey = userKey.PgpPublicKey,
                PasswordKey = userKey.PasswordKey,
                Version = 1
            });
        }

        public async Task UpdateUserKeyAsync(Keys userKey)
        {
            await SendAsync(new UpdateUserKeys
            {
                PgpSecretKey = userKey.PgpSecretKey,
                PgpPublicKey = userKey.PgpPublicKey,
                PasswordKey = userKey.PasswordKey,
                Version = 1
            });
        }

        /// <summary>
        /// Returns true when userKey was changed in place. It has three outcomes. Without a master
        /// key, an existing password key is dropped and the secret key goes back under the
        /// password. With a master key whose fingerprint matches and Version not 0, nothing
        /// changes. Otherwise the password key is wrapped again under the master key, and the
        /// secret key is first moved from the password to the password key when no password key
        /// existed.
        /// </summary>
        private static bool ReEncryptUserKey(string username, string password, Keys userKey, PgpPublicKey masterPublicEncryptionKey)
        {
            _log.LogTrace("Re-encrypt user key for {Username}", username);
            var updated = false;

            if (masterPublicEncryptionKey == null)
            {
                _log.LogTrace("Use no master key");
                if (userKey.PasswordKey != null)
                {
                    // This branch sets updated, so the caller saves the key without password key.
                    _log.LogDebug("Password key found, but no master key. Re-encrypt user key with user password and remove password key");
                    var passwordKey = FennedorKeyManagement.GetPasswordKey(username, password);
                    // Arguments are old then new, so the secret key moves from the password key
                    // back to the plain password.
                    EncryptUserKeyWithNewPassword(userKey, passwordKey, password);
                    userKey.PasswordKey = null;
                    updated = true;
                }
            }
            else
            {
                var masterKeyFingerprint = PgpUtils.FingerprintToString(masterPublicEncryptionKey.GetFingerprint());

                _log.LogTrace("Use master key {Fingerprint}", masterKeyFingerprint);

                // The key is left alone only when its password key is bound to this master
                // fingerprint and Version is not 0. Version 0 always forces re-wrapping.
                if (userKey.PasswordKey != null && userKey.PasswordKey?.MasterKeyFingerprint == masterKeyFingerprint && userKey.Version != 0)
                {
                    // Everything fine, no need to do anything
                }
                else
                {
                    // The password key is derived again from username and password rather than
                    // decrypted from the stored wrapped copy.
                    var passwordKey = FennedorKeyManagement.GetPasswordKey(username, password);

                    if (userKey.PasswordKey == null)
                    {
                        _log.LogDebug("No password key found. Re-encrypt user key with password key");
                        // Here the order is reversed: the secret key moves from the password to
                        // the derived password key.
                        EncryptUserKeyWithNewPassword(userKey, password, passwordKey);
                        updated = true;
                    }

                    // After the branch above PasswordKey is still null, so this condition holds
                    // and a wrapped key is always created. An existing password key whose
                    // fingerprint differs is only re-wrapped; the secret key itself is not
                    // re-encrypted.
                    if (userKey.PasswordKey?.MasterKeyFingerprint != masterKeyFingerprint || userKey.Version == 0)
                    {
                        _log.LogDebug("New master key found. Re-encrypt password key with new master key");
                        var encryptedPasswordKey = FennedorEncryptionHelper.EncryptString(passwordKey, masterPublicEncryptionKey);
                        userKey.PasswordKey = new PasswordKey { EncryptedPasswordKey = encryptedPasswordKey, MasterKeyFingerprint = masterKeyFingerprint };
                        userKey.Version = 1;
                        updated = true;
                    }
                }
            }

            return updated;
        }

        /// <summary>
        /// Parses the stored secret key ring, copies it with the new passphrase using AES-256, and
        /// writes the serialised ring back into userKey.
        /// </summary>
        private static void EncryptUserKeyWithNewPassword(Keys userKey, string oldPassword, string newPassword)
        {
            var secretKeyRing = PgpUtils.LoadSecretKeyFromString(userKey.PgpSecretKey);
            var newSecretKeyRing = PgpKeyUtils.CopySecretKeyRingWithNewPassword(secretKeyRing, oldPassword, newPassword, SymmetricKeyAlgorithmTag.Aes256);
            userKey.PgpSecretKey = PgpUtils.SaveSecretKeyToString(newSecretKeyRing);
        }

        private string _password;
        private string _passwordHash;
        /// <summary>
        /// Cache for GetFennedorAccount; null until the first call.
        /// </summary>
        private FennedorAccount _account;
        /// <summary>
        /// One logger shared by all instances, named after the declaring type found through
        /// reflection.
        /// </summary>
        private static readonly ILogger _log = Log.Logger.Factory.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
