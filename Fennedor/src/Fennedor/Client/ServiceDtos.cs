/*
 * Declares the request and response message types a ServiceStack client exchanges with the
 * Fennedor service, plus the plain data types those messages carry. Each request class pairs a
 * Route attribute, giving the URL template and HTTP verb, with IReturn<T> or IReturnVoid, which
 * tells a typed ServiceStack client which response type to deserialize. Placeholders such as
 * {OrgId} are filled from the property with the same name, and the other properties are serialized
 * with the request. Several requests inherit a data type such as OrganizationProfile, Article,
 * Organization or Keys, so their payload is that type's fields plus an id. Validate attributes
 * declare checks ServiceStack evaluates on the receiving side, and the types hold no logic beyond
 * constructors that start collection properties as empty lists.
 */
namespace Fennedor.Client
{
    using ServiceStack;
    using Fennedor;
    using System;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.Runtime.Serialization;
    using ServiceStack.DataAnnotations;


    /// <summary>
    /// Derives from List&lt;ResellerInfo&gt;, so it serializes as a bare JSON array of reseller
    /// entries rather than an object with a named property.
    /// </summary>
    public class SearchResellerResult
        : List<ResellerInfo>
    {
        public SearchResellerResult() {}
    }

    /// <summary>
    /// Inherits every OrganizationProfile field, so the body is the draft profile itself and the
    /// service only needs OrgId to know which organization it belongs to.
    /// </summary>
    [Route("/organization/{OrgId}/profile/send-sample-mail", "POST")]
    /// <summary>
    /// Send a sample email with a new organization profile
    /// </summary>
    public class SendOrganizationProfileSampleMail
        : OrganizationProfile, IReturnVoid, IPost
    {
        /// <summary>
        /// Bound from the {OrgId} route segment; a value in the body is not needed when the route
        /// is used.
        /// </summary>
        public virtual string OrgId { get; set; }
    }

    /// <summary>
    /// MetaData is a plain string; the JSON inside it is not parsed or checked by this type, so
    /// malformed JSON only surfaces wherever the string is later read.
    /// </summary>
    [Route("/mailbox/send-mail", "POST")]
    /// <summary>
    /// Send a new mail via secure group mailbox
    /// </summary>
    public class SendSecureMail
        : IReturnVoid, IPost
    {
        /// <summary>
        /// Metadara containing recipients and subject in a valid json format
        /// </summary>
        [ApiMember(Description="Metadara containing recipients and subject in a valid json format", IsRequired=true)]
        public virtual string MetaData { get; set; }
    }

    /// <summary>
    /// The token is part of the URL path, so a token containing '/' or other reserved characters
    /// has to be URL-encoded by the caller to keep the route matching.
    /// </summary>
    [Route("/pubmail/{Token}", "POST")]
    /// <summary>
    /// Send a new mail with a public access token
    /// </summary>
    public class SendSecureMailWithAccessToken
        : IReturnVoid, IPost
    {
        /// <summary>
        /// A valid access token
        /// </summary>
        [ApiMember(Description="A valid access token", IsRequired=true)]
        public virtual string Token { get; set; }

        /// <summary>
        /// Metadara containing recipients and subject in a valid json format
        /// </summary>
        [ApiMember(Description="Metadara containing recipients and subject in a valid json format", IsRequired=true)]
        public virtual string MetaData { get; set; }
    }

    [Route("/account/language", "POST")]
    /// <summary>
    /// Set the account language
    /// </summary>
    public class SetAccountLanguage
        : IReturnVoid, IPost
    {
        /// <summary>
        /// The language to be used
        /// </summary>
        [ApiMember(Description="The language to be used", IsRequired=true)]
        public virtual string Language { get; set; }
    }

    /// <summary>
    /// Id fills the {Id} route segment.
    /// </summary>
    [Route("/organization/{Id}/auto-renewal", "POST")]
    /// <summary>
    /// Change the auto renewal flag
    /// </summary>
    public class SetOrganizationAutoRenew
        : IReturnVoid, IPost
    {
        /// <summary>
        /// Because EnableAutoRenewal is a non-nullable bool, a request that omits it deserializes
        /// as false, which is indistinguishable from an explicit false.
        /// </summary>
        public virtual string Id { get; set; }

        /// <summary>
        /// Value of the auto renewal flag
        /// </summary>
        [ApiMember(Description="Value of the auto renewal flag", IsRequired=true)]
        public virtual bool EnableAutoRenewal { get; set; }
    }

    /// <summary>
    /// OrganizationId comes from the route, while Content is sent with the request.
    /// </summary>
    [Route("/organization/{OrganizationId}/mailfooter", "POST")]
    /// <summary>
    /// Set the mail footer of the organization
    /// </summary>
    public class SetOrganizationMailFooter
        : IReturnVoid, IPost
    {
        public virtual string OrganizationId { get; set; }

        /// <summary>
        /// Content of the mail footer
        /// </summary>
        [ApiMember(Description="Content of the mail footer", IsRequired=true)]
        public virtual string Content { get; set; }
    }

    /// <summary>
    /// Same shape as SendOrganizationProfileSampleMail; only the route differs, so one profile
    /// object can be sent to either endpoint.
    /// </summary>
    [Route("/organization/{OrgId}/profile", "POST")]
    /// <summary>
    /// Set the organization profile
    /// </summary>
    public class SetOrganizationProfile
        : OrganizationProfile, IReturnVoid, IPost
    {
        public virtual string OrgId { get; set; }
    }

    /// <summary>
    /// The route has no placeholder, so no organization id travels with this request; only VatId is
    /// sent.
    /// </summary>
    [Route("/organization/VatId", "PUT")]
    /// <summary>
    /// Set the VAT-ID of the organization
    /// </summary>
    public class SetOrganizationVatId
        : IReturnVoid, IPut
    {
        /// <summary>
        /// NotNull rejects null but accepts an empty string, and MaximumLength(16) rejects a
        /// 17-character value while accepting exactly 16.
        /// </summary>
        [Validate("NotNull")]
        [Validate("MaximumLength(16)")]
        public virtual string VatId { get; set; }
    }

    /// <summary>
    /// OrganizationId is taken from the route; ResellerId is sent with the request and has no
    /// validation attribute here.
    /// </summary>
    [Route("/organization/{OrganizationId}/reseller", "POST")]
    /// <summary>
    /// Set the reseller status
    /// </summary>
    public class SetResellerStatus
        : IReturnVoid, IPost
    {
        public virtual string OrganizationId { get; set; }

        public virtual string ResellerId { get; set; }
    }

    [Route("/account/addressbook", "POST")]
    /// <summary>
    /// Save the account addressbook
    /// </summary>
    public class SetUserAddressBook
        : IReturnVoid, IPost
    {
        /// <summary>
        /// The address book
        /// </summary>
        [ApiMember(Description="The address book", IsRequired=true)]
        public virtual string AddressBook { get; set; }
    }

    [Route("/account/mailfooter", "POST")]
    /// <summary>
    /// Save the account mail footer
    /// </summary>
    public class SetUserMailFooter
        : IReturnVoid, IPost
    {
        /// <summary>
        /// The content for the footer
        /// </summary>
        [ApiMember(Description="The content for the footer", IsRequired=true)]
        public virtual string Content { get; set; }
    }

    /// <summary>
    /// Returns StartFileTransferResult, so a typed client call yields that object instead of void.
    /// </summary>
    [Route("/v1/file-transfers/start", "POST")]
    public class StartFileTransfer
        : IReturn<StartFileTransferResult>, IPost
    {
        /// <summary>
        /// Starting both lists empty lets callers add recipients and files without null checks.
        /// </summary>
        public StartFileTransfer()
        {
            Recipients = new List<string>{};
            Files = new List<FileMetaData>{};
        }
        public virtual List<string> Recipients { get; set; }

        public virtual string Subject { get; set; }

        public virtual string PrivateNote { get; set; }

        public virtual string Message { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so leaving it unset sends DateTime.MinValue rather than no
        /// value.
        /// </summary>
        public virtual DateTime ExpirationDate { get; set; }

        public virtual List<FileMetaData> Files { get; set; }
    }

    /// <summary>
    /// Files starts empty so a response without files still yields a usable list.
    /// </summary>
    public class StartFileTransferResult
    {
        public StartFileTransferResult()
        {
            Files = new List<FileMetaData>{};
        }
        public virtual string FileTansferId { get; set; }

        public virtual List<FileMetaData> Files { get; set; }
    }

    /// <summary>
    /// OrgId fills the route; UserAddress and the replacement Keys object, with all its nested
    /// fields, are sent with the request.
    /// </summary>
    [Route("/organization/{OrgId}/members/password-reset", "POST")]
    /// <summary>
    /// Trigger a password reset for the specified member of the organization
    /// </summary>
    public class TriggerPasswordReset
        : IReturnVoid, IPost
    {
        public virtual string OrgId { get; set; }

        /// <summary>
        /// The address of the member
        /// </summary>
        [ApiMember(Description="The address of the member", IsRequired=true)]
        public virtual string UserAddress { get; set; }

        /// <summary>
        /// The new user keys
        /// </summary>
        [ApiMember(Description="The new user keys", IsRequired=true)]
        public virtual Keys Keys { get; set; }
    }

    /// <summary>
    /// Uses the DELETE verb while still carrying a list of permissions, which typed clients send
    /// with the request.
    /// </summary>
    [Route("/organization/{OrganizationId}/members/permissions", "DELETE")]
    /// <summary>
    /// Unassign organization permissions
    /// </summary>
    public class UnassignOrganizationUserPermissions
        : IReturnVoid, IDelete
    {
        /// <summary>
        /// Permissions starts empty and is not marked required, so a request can be sent with an
        /// empty list.
        /// </summary>
        public UnassignOrganizationUserPermissions()
        {
            Permissions = new List<string>{};
        }
        public virtual string OrganizationId { get; set; }

        /// <summary>
        /// The address of the user
        /// </summary>
        [ApiMember(Description="The address of the user", IsRequired=true)]
        public virtual string UserAddress { get; set; }

        /// <summary>
        /// A list of valid organization permissions
        /// </summary>
        [ApiMember(Description="A list of valid organization permissions")]
        public virtual List<string> Permissions { get; set; }
    }

    /// <summary>
    /// The Route attribute is what declares POST for this request.
    /// </summary>
    [Route("/push-notification/unregister", "POST")]
    /// <summary>
    /// Unregister push notification token
    /// </summary>
    public class UnregisterPushNotificationToken
        : IReturnVoid
    {
        /// <summary>
        /// Accounts starts empty so a token can be unregistered without naming any account.
        /// </summary>
        public UnregisterPushNotificationToken()
        {
            Accounts = new List<PushNotificationAccount>{};
        }

        /// <summary>
        /// NotEmpty rejects null and empty strings for both AppName and DeviceToken.
        /// </summary>
        [Validate("NotEmpty")]
        public virtual string AppName { get; set; }

        [Validate("NotEmpty")]
        public virtual string DeviceToken { get; set; }

        public virtual List<PushNotificationAccount> Accounts { get; set; }
    }

    /// <summary>
    /// Inherits ArticleId, Description and Price from Article, so the body is the full updated
    /// article.
    /// </summary>
    [Route("/payment/articles", "PUT")]
    /// <summary>
    /// Update an article
    /// </summary>
    public class UpdateArticle
        : Article, IReturnVoid
    {
        public UpdateArticle() {}
    }

    /// <summary>
    /// Returns UpdateCheckResult; the three string properties are sent as-is and none carries a
    /// validation attribute.
    /// </summary>
    [Route("/update/check", "POST")]
    public class UpdateCheck
        : IReturn<UpdateCheckResult>
    {
        public virtual string UpdateChannel { get; set; }

        public virtual string ProductCode { get; set; }

        public virtual string ProductVersion { get; set; }
    }

    /// <summary>
    /// InstallerSource is a string with no format enforced here; UpdateAvailable is a plain bool.
    /// </summary>
    public class UpdateCheckResult
    {
        public virtual bool UpdateAvailable { get; set; }

        public virtual string ProductCode { get; set; }

        public virtual string ProdcutVersion { get; set; }

        public virtual string InstallerSource { get; set; }
    }

    /// <summary>
    /// Inherits all Organization fields, so an update sends the whole organization record.
    /// </summary>
    [Route("/organization/{Id}", "PUT")]
    /// <summary>
    /// Update an organization
    /// </summary>
    public class UpdateOrganization
        : Organization, IReturnVoid, IPut
    {
        /// <summary>
        /// Declares an Id with the same name as Organization.Id, so it hides the inherited
        /// property; the {Id} route segment binds to this one.
        /// </summary>
        public virtual string Id { get; set; }
    }

    /// <summary>
    /// Inherits every Keys field, so the body is the complete key set rather than a partial change.
    /// </summary>
    [Route("/account/keys", "PUT")]
    /// <summary>
    /// Update user keys
    /// </summary>
    public class UpdateUserKeys
        : Keys, IReturnVoid, IPut
    {
        public UpdateUserKeys() {}
    }

    /// <summary>
    /// Returns ValidateOrganizationInvitationResult, whose only field is the organization name.
    /// </summary>
    [Route("/organization/invitation-validate", "POST")]
    /// <summary>
    /// Validate an organization invitation token
    /// </summary>
    public class ValidateOrganizationInvitation
        : IReturn<ValidateOrganizationInvitationResult>, IPost
    {
        /// <summary>
        /// The invitation token
        /// </summary>
        [ApiMember(Description="The invitation token", IsRequired=true)]
        public virtual string Token { get; set; }
    }

    public class ValidateOrganizationInvitationResult
    {
        /// <summary>
        /// Name of the organization
        /// </summary>
        [ApiMember(Description="Name of the organization")]
        public virtual string Organization { get; set; }
    }

    /// <summary>
    /// Returns ValidateRegistrationVerifierResult with an address and a public master key string.
    /// </summary>
    [Route("/registration/validate", "POST")]
    public class ValidateRegistrationVerifier
        : IReturn<ValidateRegistrationVerifierResult>, IPost
    {
        public virtual string RegistrationVerifier { get; set; }
    }

    public class ValidateRegistrationVerifierResult
    {
        public virtual string Address { get; set; }

        public virtual string OrgPublicMasterKey { get; set; }
    }

    /// <summary>
    /// Both fields must be non-empty before the request is accepted.
    /// </summary>
    [Route("/payment/validate-vat-id", "POST")]
    /// <summary>
    /// Validate a vat-id
    /// </summary>
    public class ValidateVatId
        : IReturn<ValidateVatIdResult>, IPost
    {
        [Validate("NotEmpty")]
        public virtual string CountryCode { get; set; }

        [Validate("NotEmpty")]
        public virtual string VatId { get; set; }
    }

    /// <summary>
    /// IsValid, ErrorCode and ErrorMessage are independent fields; nothing here keeps them
    /// consistent.
    /// </summary>
    public class ValidateVatIdResult
    {
        public virtual bool IsValid { get; set; }

        public virtual int ErrorCode { get; set; }

        public virtual string ErrorMessage { get; set; }
    }

    /// <summary>
    /// With DataContract, only members marked DataMember are serialized, and each uses the
    /// snake_case key given in Name, e.g. MimeType becomes "mime_type".
    /// </summary>
    [DataContract]
    public class VueUploadComponentChunkRequest
    {
        [DataMember(Name="mime_type")]
        public virtual string MimeType { get; set; }

        [DataMember(Name="name")]
        public virtual string Name { get; set; }

        /// <summary>
        /// Serialized under "phase"; the enum's members decide which upload stages can be
        /// expressed.
        /// </summary>
        [DataMember(Name="phase")]
        public virtual VueUploadComponentChunkUploadPhase Phase { get; set; }

        /// <summary>
        /// Size is a long while StartOffset is an int, so offsets are limited to the int range of
        /// up to 2,147,483,647.
        /// </summary>
        [DataMember(Name="size")]
        public virtual long Size { get; set; }

        [DataMember(Name="session_id")]
        public virtual string SessionId { get; set; }

        [DataMember(Name="start_offset")]
        public virtual int StartOffset { get; set; }
    }

    /// <summary>
    /// The chunk response wraps a status string and a data object carrying the session and end
    /// offset.
    /// </summary>
    [DataContract]
    public class VueUploadComponentChunkResponse
    {
        [DataMember(Name="status")]
        public virtual string Status { get; set; }

        [DataMember(Name="data")]
        public virtual VueUploadComponentChunkResponseData Data { get; set; }
    }

    [DataContract]
    public class VueUploadComponentChunkResponseData
    {
        [DataMember(Name="session_id")]
        public virtual string SessionId { get; set; }

        /// <summary>
        /// Serialized as "end_offset"; like StartOffset it is an int.
        /// </summary>
        [DataMember(Name="end_offset")]
        public virtual int EndOffset { get; set; }
    }

    /// <summary>
    /// Has no members, so an instance serializes as an empty object.
    /// </summary>
    public class ApiKey
    {
    }

    /// <summary>
    /// Adds only ArchivedAt to the inherited Keys fields.
    /// </summary>
    public class ArchivedKeys
        : Keys
    {
        public virtual DateTime ArchivedAt { get; set; }
    }

    public class Article
    {
        public virtual string ArticleId { get; set; }

        public virtual string Description { get; set; }

        /// <summary>
        /// Price is a decimal, so monetary values keep exact base-ten digits instead of binary
        /// floating-point rounding.
        /// </summary>
        public virtual decimal Price { get; set; }
    }

    /// <summary>
    /// Has no members, so an instance serializes as an empty object.
    /// </summary>
    public class BankTransferData
    {
    }

    /// <summary>
    /// Holds Country and CountryCode side by side; nothing here keeps the two in agreement.
    /// </summary>
    public class BillingAddress
    {
        public virtual string Company { get; set; }

        public virtual string FirstName { get; set; }

        public virtual string LastName { get; set; }

        public virtual string Street { get; set; }

        public virtual string Street2 { get; set; }

        public virtual string ZipCode { get; set; }

        public virtual string City { get; set; }

        public virtual string Country { get; set; }

        public virtual string CountryCode { get; set; }
    }

    /// <summary>
    /// Has no members, so an instance serializes as an empty object.
    /// </summary>
    public class CompiledNotification
    {
    }

    public class DeviceInfo
    {
        public virtual string Model { get; set; }

        public virtual string Manufacturer { get; set; }

        public virtual string Name { get; set; }

        public virtual string Platform { get; set; }

        public virtual string Version { get; set; }

        public virtual string Idiom { get; set; }
    }

    /// <summary>
    /// Data starts as an empty dictionary; its values are typed object, so their runtime types
    /// depend on what the sender put in.
    /// </summary>
    public class Event
    {
        public Event()
        {
            Data = new Dictionary<string, object>{};
        }
        public virtual string UserId { get; set; }

        public virtual string OrdanizationId { get; set; }

        public virtual EventCategory Category { get; set; }

        public virtual EventType Type { get; set; }

        public virtual DateTime Time { get; set; }

        public virtual string Description { get; set; }

        public virtual Dictionary<string, object> Data { get; set; }
    }

    /// <summary>
    /// Has no members, so every entry in the file lists of StartFileTransfer and its result
    /// serializes as an empty object.
    /// </summary>
    public class FileMetaData
    {
    }

    public class Invitation
    {
        public virtual string User { get; set; }

        public virtual InvitationStatus Status { get; set; }
    }

    public class Keys
    {
        /// <summary>
        /// KeyIds starts empty so a new key set has a list to add to.
        /// </summary>
        public Keys()
        {
            KeyIds = new List<string>{};
        }
        public virtual List<string> KeyIds { get; set; }
        public virtual string OrgId { get; set; }

        public virtual string UserId { get; set; }

        public virtual string Fingerprint { get; set; }

        public virtual string PgpSecretKey { get; set; }

        public virtual string PgpPublicKey { get; set; }

        /// <summary>
        /// Nested PasswordKey pairs an encrypted password key with a master key fingerprint.
        /// </summary>
        public virtual PasswordKey PasswordKey { get; set; }

        public virtual int Version { get; set; }
    }

    /// <summary>
    /// IsExpired is a stored flag separate from ExpirationDate; this type does not compute one from
    /// the other.
    /// </summary>
    public class License
    {
        public virtual LicenseType Type { get; set; }

        public virtual int UserCount { get; set; }

        public virtual DateTime ExpirationDate { get; set; }

        public virtual bool IsExpired { get; set; }
    }

    public class MailboxItem
    {
        /// <summary>
        /// Recipients starts empty so a mailbox item without recipients still has a list.
        /// </summary>
        public MailboxItem()
        {
            Recipients = new List<string>{};
        }
        public virtual string Id { get; set; }

        public virtual string Owner { get; set; }

        public virtual string Sender { get; set; }

        public virtual List<string> Recipients { get; set; }

        public virtual string Subject { get; set; }

        public virtual DateTime CreatedAt { get; set; }

        public virtual DateTime LastTimeProcessed { get; set; }

        public virtual long Size { get; set; }
    }

    /// <summary>
    /// All counters are longs and start at zero.
    /// </summary>
    public class Metrics
    {
        public virtual long ReceivedMessages { get; set; }

        public virtual long SentMessages { get; set; }

        public virtual long AccountsCreated { get; set; }

        public virtual long Authentications { get; set; }

        public virtual long FailedAuthentications { get; set; }

        public virtual long PublicKeyRequestsById { get; set; }

        public virtual long PublicKeyRequestsByAddress { get; set; }

        public virtual long PublicKeysNotFoundById { get; set; }

        public virtual long PublicKeysNotFoundByAddress { get; set; }
    }

    /// <summary>
    /// NetAmount, VatAmount and GrossAmount are stored independently; nothing here derives the
    /// gross from net plus VAT, and VAT itself is a string.
    /// </summary>
    public class Order
    {
        /// <summary>
        /// OrderItems starts empty so an order can be built up item by item.
        /// </summary>
        public Order()
        {
            OrderItems = new List<OrderItem>{};
        }
        public virtual string Id { get; set; }

        public virtual string OrganizationId { get; set; }

        public virtual BillingAddress BillingAddress { get; set; }

        public virtual string Buyer { get; set; }

        public virtual DateTime OrderDate { get; set; }

        public virtual string OrderNumber { get; set; }

        public virtual string VatId { get; set; }

        public virtual List<OrderItem> OrderItems { get; set; }

        public virtual decimal NetAmount { get; set; }

        public virtual string VAT { get; set; }

        public virtual decimal VatAmount { get; set; }

        public virtual decimal GrossAmount { get; set; }

        public virtual long InvoiceNumber { get; set; }

        public virtual string PaymentType { get; set; }

        public virtual string OrderStatus { get; set; }
    }

    /// <summary>
    /// Quantity and UserCount are uint, so negative values cannot be held; TotalPrice is stored,
    /// not computed from UnitPrice and Quantity.
    /// </summary>
    public class OrderItem
    {
        public virtual string Type { get; set; }

        public virtual uint Quantity { get; set; }

        public virtual string ProductNumber { get; set; }

        public virtual string Description { get; set; }

        public virtual uint UserCount { get; set; }

        public virtual decimal UnitPrice { get; set; }

        public virtual decimal TotalPrice { get; set; }
    }

    /// <summary>
    /// CommissionPercentage is a nullable int, so null can be told apart from an explicit 0
    /// percent.
    /// </summary>
    public class Organization
    {
        public virtual string Id { get; set; }

        public virtual string OrganizationType { get; set; }

        public virtual string Name { get; set; }

        public virtual string VatId { get; set; }

        public virtual BillingAddress BillingAddress { get; set; }

        public virtual License License { get; set; }

        public virtual bool IsFennedorPartner { get; set; }

        public virtual ResellerStatus ResellerStatus { get; set; }

        public virtual string CommissionBenificiary { get; set; }

        public virtual int? CommissionPercentage { get; set; }
    }

    /// <summary>
    /// Id is an int here, unlike the string ids used elsewhere; Roles starts as an empty list.
    /// </summary>
    public class OrganizationMember
    {
        public OrganizationMember()
        {
            Roles = new List<string>{};
        }
        public virtual int Id { get; set; }

        public virtual string Name { get; set; }

        public virtual List<string> Roles { get; set; }

        public virtual bool RegistrationPending { get; set; }
    }

    /// <summary>
    /// Base of both profile requests, so a field added here changes both bodies.
    /// </summary>
    public class OrganizationProfile
    {
        public virtual string LogoImage { get; set; }

        public virtual string Name { get; set; }

        public virtual string Street { get; set; }

        public virtual string City { get; set; }

        public virtual string PhoneNumber { get; set; }

        public virtual string InfoUrl { get; set; }
    }

    public class PasswordKey
    {
        public virtual string EncryptedPasswordKey { get; set; }

        public virtual string MasterKeyFingerprint { get; set; }
    }

    /// <summary>
    /// Pairs a user and organization with a password hash and a new PasswordKey.
    /// </summary>
    public class PasswordResetRequest
    {
        public virtual string UserId { get; set; }

        public virtual string OrgId { get; set; }

        public virtual string PasswordHash { get; set; }

        public virtual PasswordKey PasswordKey { get; set; }
    }

    /// <summary>
    /// Holds both bank fields (Iban, Bic) and card fields in one type; which ones are filled is not
    /// enforced here.
    /// </summary>
    public class PaymentType
    {
        public virtual string PaymentName { get; set; }

        public virtual bool Recurring { get; set; }

        public virtual string Iban { get; set; }

        public virtual string Bic { get; set; }

        public virtual string Holder { get; set; }

        public virtual string CardBrand { get; set; }

        public virtual string CardNumber { get; set; }

        public virtual string CardExpiryDate { get; set; }

        public virtual string CardAccount { get; set; }
    }

    public class PermissionDescription
    {
        /// <summary>
        /// FromRoles and PermissionDependencies start empty so a permission with no roles or
        /// dependencies still has lists.
        /// </summary>
        public PermissionDescription()
        {
            FromRoles = new List<string>{};
            PermissionDependencies = new List<string>{};
        }
        public virtual string PermissionValue { get; set; }

        public virtual string GroupName { get; set; }

        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        public virtual List<string> FromRoles { get; set; }

        public virtual bool IsSet { get; set; }

        public virtual bool IsExplicit { get; set; }

        public virtual List<string> PermissionDependencies { get; set; }
    }

    /// <summary>
    /// Listed in UnregisterPushNotificationToken.Accounts.
    /// </summary>
    public class PushNotificationAccount
    {
        public virtual string AccountName { get; set; }

        public virtual string SecretHash { get; set; }
    }

    public class ResellerInfo
    {
        public virtual string Id { get; set; }

        public virtual string Name { get; set; }

        public virtual string Location { get; set; }
    }

    /// <summary>
    /// Embedded in Organization.ResellerStatus.
    /// </summary>
    public class ResellerStatus
    {
        public virtual string ResellerOrganizationId { get; set; }

        public virtual bool CommissionEnabled { get; set; }
    }

    /// <summary>
    /// LastLogon is a non-nullable DateTime, so an unset value is DateTime.MinValue.
    /// </summary>
    public class TrustedDevice
    {
        public virtual string DeviceId { get; set; }

        public virtual string DeviceName { get; set; }

        public virtual DateTime LastLogon { get; set; }
    }

    public class TrustedDomain
    {
        public virtual string Id { get; set; }

        public virtual string Domain { get; set; }

        public virtual DateTime CreatedAt { get; set; }
    }
}
