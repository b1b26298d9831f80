/*
 * Declares the request and response contracts that a ServiceStack client sends to and reads from
 * an HTTP API. Each request class is bound to a URL and verb by its Route attribute. Placeholders
 * in braces are filled from the property of the same name. The remaining properties travel in the
 * query string for GET and DELETE, or in the body for POST and PUT. IReturn<T> fixes the type a
 * typed client deserializes the response into, and IReturnVoid marks calls with no response body.
 * The IGet, IPost, IPut and IDelete markers tell the client which verb to use. The paged list
 * endpoints all reuse PagingRequest and PagingResponse<T>.
 */
using System.Collections.Generic;
using ServiceStack;

namespace Fennedor.Client;

/// <summary>
/// The route has no placeholders, so the address, verifier, password hash and key set are all
/// posted together in the body.
/// </summary>
[Route("/registration/account", "POST")]
public class CreateAccount : IReturnVoid, IPost
{
	public virtual string Address { get; set; }

	public virtual string RegistrationVerifier { get; set; }

	public virtual string PasswordHash { get; set; }

	/// <summary>
	/// The same Keys type is sent here, in CreateOrganizationAccount and in ResetPassword, and is
	/// returned by GetCurrentMasterKeys and inside GetKeysResult.
	/// </summary>
	public virtual Keys Keys { get; set; }
}

/// <summary>
/// The {OrganizationId} placeholder is filled from the property with exactly that name, so renaming
/// the property breaks the route; the other three properties go in the body.
/// </summary>
[Route("/organization/{OrganizationId}/accounts", "POST")]
public class CreateOrganizationAccount : IReturnVoid, IPost
{
	public virtual string OrganizationId { get; set; }

	public virtual string Address { get; set; }

	public virtual string PasswordHash { get; set; }

	public virtual Keys Keys { get; set; }
}

/// <summary>
/// Shares its path with GetMail; only the verb, DELETE here and GET there, decides which request
/// the server matches.
/// </summary>
[Route("/mailbox/mail/{Id}", "DELETE")]
public class DeleteMail : IReturnVoid, IDelete
{
	public virtual string Id { get; set; }
}

/// <summary>
/// Returns the full Keys type for the organization, whereas GetCurrentMasterPublicKey on the longer
/// /public path returns only a fingerprint and a key as strings.
/// </summary>
[Route("/organization/{OrgId}/keys/master", "GET")]
public class GetCurrentMasterKeys : IReturn<Keys>, IGet
{
	public virtual string OrgId { get; set; }
}

[Route("/organization/{OrgId}/keys/master/public", "GET")]
public class GetCurrentMasterPublicKey : IReturn<GetCurrentMasterPublicKeyResult>, IGet
{
	public virtual string OrgId { get; set; }
}

public class GetCurrentMasterPublicKeyResult
{
	public virtual string Fingerprint { get; set; }

	public virtual string Key { get; set; }
}

/// <summary>
/// Has no properties of its own; paging, sorting and filtering all come from PagingRequest and go
/// in the query string, and rows come back in a PagingResponse&lt;MailboxItem&gt;.
/// </summary>
[Route("/mailbox/inbox", "GET")]
public class GetInbox : PagingRequest, IReturn<PagingResponse<MailboxItem>>, IGet
{
}

[Route("/account/keys", "GET")]
public class GetKeys : IReturn<GetKeysResult>, IGet
{
}

/// <summary>
/// Wraps the key set in an object, so the JSON has a Keys field rather than being the bare key set
/// that GetCurrentMasterKeys returns.
/// </summary>
public class GetKeysResult
{
	public virtual Keys Keys { get; set; }
}

/// <summary>
/// IReturn&lt;byte[]&gt; means the body is read as the raw bytes of the stored mail.
/// </summary>
[Route("/mailbox/mail/{Id}", "GET")]
public class GetMail : IReturn<byte[]>, IGet
{
	public virtual string Id { get; set; }
}

[Route("/payment/orders/{OrderId}", "GET")]
public class GetOrder : IReturn<Order>, IGet
{
	public virtual string OrderId { get; set; }
}

[Route("/payment/orders", "GET")]
public class GetOrderList : IReturn<List<Order>>, IGet
{
}

[Route("/payment/orders/{OrderId}/status", "GET")]
public class GetOrderStatus : IReturn<GetOrderStatusResult>, IGet
{
	public virtual string OrderId { get; set; }
}

public class GetOrderStatusResult
{
	public virtual string PaymentType { get; set; }

	public virtual string Status { get; set; }

	public virtual BankTransferData BankTransferData { get; set; }
}

[Route("/organization/{Id}", "GET")]
public class GetOrganization : IReturn<GetOrganizationResult>, IGet
{
	public virtual string Id { get; set; }
}

[Route("/organization/{Id}/details", "GET")]
public class GetOrganizationDetails : IReturn<Organization>, IGet
{
	public virtual string Id { get; set; }
}

[Route("/organization/{OrganizationId}/mailfooter", "GET")]
public class GetOrganizationMailFooter : IReturn<MailFooter>, IGet
{
	public virtual string OrganizationId { get; set; }
}

[Route("/organization/{Id}/member", "GET")]
public class GetOrganizationMember : IReturn<GetOrganizationMemberResult>, IGet
{
	public virtual string Id { get; set; }

	/// <summary>
	/// ApiMember adds this description and the required flag to the service metadata; the rules the
	/// server checks are declared with the Validate attribute, which other requests in this file
	/// use.
	/// </summary>
	[ApiMember(Description = "The address of the member", IsRequired = true)]
	public virtual string UserAddress { get; set; }
}

/// <summary>
/// Adds no members, so this response has exactly the shape of OrganizationMember.
/// </summary>
public class GetOrganizationMemberResult : OrganizationMember
{
}

[Route("/organization/{Id}/members", "GET")]
public class GetOrganizationMembers : PagingRequest, IReturn<PagingResponse<OrganizationMember>>, IGet
{
	public virtual string Id { get; set; }
}

[Route("/organization/{Id}/payment/info", "GET")]
public class GetOrganizationPaymentInfo : IReturn<GetOrganizationPaymentInfoResult>, IGet
{
	public virtual string Id { get; set; }
}

public class GetOrganizationPaymentInfoResult
{
	[ApiMember(Description = "True if a charge for this organization is possible based on the country and organization type")]
	public virtual bool ChargePossible { get; set; }

	[ApiMember(Description = "True if the subscription of the organization is renewed automatically")]
	public virtual bool AutoSubscriptionRenewal { get; set; }

	/// <summary>
	/// Typed as PaymentType here, while GetOrderStatusResult carries its PaymentType as a plain
	/// string.
	/// </summary>
	[ApiMember(Description = "The payment type in use")]
	public virtual PaymentType PaymentType { get; set; }
}

[Route("/organization/{OrgId}/profile", "GET")]
public class GetOrganizationProfile : IReturn<OrganizationProfile>, IGet
{
	public virtual string OrgId { get; set; }
}

public class GetOrganizationResult
{
	/// <summary>
	/// Roles starts as an empty list, so code reading a freshly built result can enumerate it
	/// without a null check; a setter can still assign null.
	/// </summary>
	public GetOrganizationResult()
	{
		Roles = new List<string>();
	}

	[ApiMember(Description = "The name of the organization")]
	public virtual string Name { get; set; }

	public virtual List<string> Roles { get; set; }

	[ApiMember(Description = "The license the organization currently uses")]
	public virtual License License { get; set; }
}

[Route("/organization/{OrgId}/keys/user/fingerprints", "GET")]
public class GetOrganizationUserFingerprints : IReturn<IEnumerable<KeyFingerprint>>, IGet
{
	public virtual string OrgId { get; set; }

	[ApiMember(Description = "Address of an organization member")]
	public virtual string UserAddress { get; set; }
}

[Route("/organization/{OrgId}/keys/user", "GET")]
public class GetOrganizationUserKeys : IReturn<IEnumerable<Keys>>, IGet
{
	public virtual string OrgId { get; set; }
}

[Route("/organization/{OrgId}/keys/lookup/{KeyId}", "GET")]
public class GetOrganizationUserKeysByKeyId : IReturn<Keys>, IGet
{
	public virtual string OrgId { get; set; }

	[ApiMember(Description = "The key id", IsRequired = true)]
	public virtual string KeyId { get; set; }
}

[Route("/api/v1/registration/org-creation-info", "GET")]
public class GetOrgCreationTokenInfo : IReturn<GetOrgCreationTokenInfoResult>, IGet
{
	/// <summary>
	/// Declares a NotEmpty rule, which ServiceStack's declarative validation checks against a null
	/// or empty TokenId.
	/// </summary>
	[Validate("NotEmpty")]
	[ApiMember(Description = "The id of the organization creation token", IsRequired = true)]
	public virtual string TokenId { get; set; }
}

public class GetOrgCreationTokenInfoResult
{
	public virtual string OrganizationName { get; set; }

	public virtual BillingAddress BillingAddress { get; set; }

	/// <summary>
	/// ServiceStack fills a response DTO's ResponseStatus property with the error code, message and
	/// field errors when a call fails, so the client can read failures from this object.
	/// </summary>
	public virtual ResponseStatus ResponseStatus { get; set; }
}

[Route("/organization/{Id}/invitations", "GET")]
public class GetOrgInvitations : IReturn<List<Invitation>>, IGet
{
	public virtual string Id { get; set; }
}

[Route("/mailbox/outbox", "GET")]
public class GetOutbox : PagingRequest, IReturn<PagingResponse<MailboxItem>>, IGet
{
}

[Route("/password-reset-request", "GET")]
public class GetPasswordResetRequests : IReturn<IEnumerable<PasswordResetRequest>>, IGet
{
}

[Route("/organization/{Id}/members/pending", "GET")]
public class GetPendingOrganizationMembers : PagingRequest, IReturn<PagingResponse<OrganizationMember>>, IGet
{
	public virtual string Id { get; set; }
}

[Route("/organization/members/list-current-permissions", "GET")]
public class GetPermissionListingForCurrentUser : IReturn<GetPermissionListingForCurrentUserResult>, IGet
{
}

/// <summary>
/// Deriving from List&lt;PermissionDescription&gt; makes the response serialize as a bare JSON
/// array of descriptions rather than an object; the other two permission results in this file do
/// the same.
/// </summary>
public class GetPermissionListingForCurrentUserResult : List<PermissionDescription>
{
}

[Route("/organization/{OrganizationId}/members/list-permissions", "GET")]
public class GetPermissionListingForOrgUser : IReturn<GetPermissionListingForOrgUserResult>, IGet
{
	public virtual string OrganizationId { get; set; }

	[ApiMember(Description = "The adress of the user", IsRequired = true)]
	public virtual string UserAddress { get; set; }
}

public class GetPermissionListingForOrgUserResult : List<PermissionDescription>
{
}

/// <summary>
/// With two routes, Token may go either in the path, as /publickeys/token/abc, or in the query
/// string, as /publickeys/token?Token=abc; both bind to the same property.
/// </summary>
[Route("/publickeys/token", "GET")]
[Route("/publickeys/token/{Token}", "GET")]
public class GetPublicKeyByAccessToken : IReturn<GetPublicKeyByAccessTokenResult>, IGet
{
	[ApiMember(Description = "The access token belonging to the key", IsRequired = true)]
	public virtual string Token { get; set; }
}

public class GetPublicKeyByAccessTokenResult
{
	public virtual string Key { get; set; }

	public virtual string SenderAddress { get; set; }

	public virtual string TokenAddress { get; set; }
}

/// <summary>
/// Follows the same two-route pattern as GetPublicKeyByAccessToken, so Address may be given in the
/// path or in the query string.
/// </summary>
[Route("/publickeys/address", "GET")]
[Route("/publickeys/address/{Address}", "GET")]
public class GetPublicKeyByAddress : IReturn<GetPublicKeyResult>, IGet
{
	[ApiMember(Description = "The address belonging to the key", IsRequired = true)]
	public virtual string Address { get; set; }
}

[Route("/publickeys/id", "GET")]
[Route("/publickeys/id/{KeyId}", "GET")]
public class GetPublicKeyById : IReturn<GetPublicKeyResult>, IGet
{
	[ApiMember(Description = "The key's id", IsRequired = true)]
	public virtual string KeyId { get; set; }
}

/// <summary>
/// Shared by GetPublicKeyByAddress and GetPublicKeyById, so both lookups return only the key
/// string.
/// </summary>
public class GetPublicKeyResult
{
	public virtual string Key { get; set; }
}

[Route("/organization/{OrganizationId}/reseller", "GET")]
public class GetResellerStatus : IReturn<GetResellerStatusResult>, IGet
{
	public virtual string OrganizationId { get; set; }
}

public class GetResellerStatusResult
{
	public virtual string ResellerId { get; set; }

	public virtual string ResellerName { get; set; }
}

/// <summary>
/// Declares its verb only through the Route attribute, without an IGet marker; GetSessionStatus,
/// HeidelPayWebhook, HttpKeyserverProtocol, RefreshSession and RegisterPushNotificationToken are
/// declared the same way.
/// </summary>
[Route("/service/status", "GET")]
public class GetServiceStatus : IReturn<GetServiceStatusResult>
{
}

public class GetServiceStatusResult
{
	public virtual string Version { get; set; }

	public virtual string AppName { get; set; }
}

[Route("/session/status", "GET")]
public class GetSessionStatus : IReturn<GetSessionStatusResult>
{
}

public class GetSessionStatusResult
{
	/// <summary>
	/// Both lists start empty, so a fresh result still exposes enumerable Roles and Permissions
	/// even before any are added.
	/// </summary>
	public GetSessionStatusResult()
	{
		Roles = new List<string>();
		Permissions = new List<string>();
	}

	public virtual bool Authenticated { get; set; }

	public virtual bool TwoFactorAuthenticated { get; set; }

	public virtual string Address { get; set; }

	public virtual string SessionSecret { get; set; }

	public virtual string OrganizationId { get; set; }

	public virtual bool OrgIsPartner { get; set; }

	public virtual string Environment { get; set; }

	public virtual List<string> Roles { get; set; }

	public virtual List<string> Permissions { get; set; }

	public virtual string LicenseType { get; set; }

	public virtual string Language { get; set; }
}

[Route("/organization/{OrgId}/trusteddomains", "GET")]
public class GetTrustedDomainsOfOrganization : IReturn<IEnumerable<TrustedDomain>>, IGet
{
	public virtual string OrgId { get; set; }
}

/// <summary>
/// Although the name reads like a lookup, this is a POST, so Challenge travels in the request body
/// and not in the URL.
/// </summary>
[Route("/account/2fa/secret", "POST")]
public class GetTwoFactorAuthSecret : IReturn<GetTwoFactorAuthSecretResult>, IPost
{
	public virtual string Challenge { get; set; }
}

public class GetTwoFactorAuthSecretResult
{
	public virtual string Secret { get; set; }
}

[Route("/account/2fa/status", "GET")]
public class GetTwoFactorAuthStatus : IReturn<GetTwoFactorAuthStatusResult>, IGet
{
}

public class GetTwoFactorAuthStatusResult
{
	[ApiMember(Description = "The two factor authentication status")]
	public virtual bool Enabled { get; set; }
}

/// <summary>
/// The address book comes back as a single string body, not as a typed list.
/// </summary>
[Route("/account/addressbook", "GET")]
public class GetUserAddressBook : IReturn<string>, IGet
{
}

[Route("/account/apikey", "GET")]
public class GetUserApiKeys : IReturn<List<ApiKey>>, IGet
{
}

[Route("/account/mailfooter", "GET")]
public class GetUserMailFooter : IReturn<MailFooter>, IGet
{
}

[Route("/notifications/{Id}", "GET")]
public class GetUserNotification : IReturn<CompiledNotification>, IGet
{
	[ApiMember(Description = "The id of the notification", IsRequired = true)]
	public virtual string Id { get; set; }
}

[Route("/notifications/user", "GET")]
public class GetUserNotifications : PagingRequest, IReturn<PagingResponse<CompiledNotification>>, IGet
{
}

[Route("/notifications/popup", "GET")]
public class GetUserPopups : PagingRequest, IReturn<PagingResponse<CompiledNotification>>, IGet
{
}

[Route("/payment/heidelpay/notifications", "POST")]
public class HeidelPayWebhook : IReturn<string>
{
}

/// <summary>
/// The {FileTansferId} placeholder matches the property name exactly as spelled, so both must be
/// changed together for the path to bind.
/// </summary>
[Route("/v1/file-transfers/{FileTansferId}/hide", "GET")]
public class HideFileTransfer : IReturnVoid, IGet
{
	public virtual string FileTansferId { get; set; }
}

/// <summary>
/// The path and the Op, Options and Search properties follow the lookup form of the OpenPGP HTTP
/// Keyserver Protocol, as in /pks/lookup?op=get&amp;search=..., and the answer is returned as a
/// plain string.
/// </summary>
[Route("/pks/lookup", "GET")]
public class HttpKeyserverProtocol : IReturn<string>
{
	public virtual string Op { get; set; }

	public virtual string Options { get; set; }

	public virtual string Search { get; set; }
}

[Route("/registration/invite", "POST")]
public class InviteForAccountRegistration : IReturn<InviteForAccountRegistrationResult>, IPost
{
	/// <summary>
	/// RecipientAddresses starts empty, so a caller can add recipients to a new request directly.
	/// </summary>
	public InviteForAccountRegistration()
	{
		RecipientAddresses = new List<string>();
	}

	[ApiMember(Description = "A name for the sender", IsRequired = true)]
	public virtual string SenderName { get; set; }

	[ApiMember(Description = "A list of recipients", IsRequired = true)]
	public virtual List<string> RecipientAddresses { get; set; }

	/// <summary>
	/// The 3000-character limit appears only in this metadata description; no Validate rule is
	/// declared on Notes.
	/// </summary>
	[ApiMember(Description = "Additional notes with a maximum length of 3000")]
	public virtual string Notes { get; set; }
}

public class InviteForAccountRegistrationResult
{
	/// <summary>
	/// ExistingAccounts starts empty, so if a response omits the list it reads as zero existing
	/// accounts rather than null.
	/// </summary>
	public InviteForAccountRegistrationResult()
	{
		ExistingAccounts = new List<string>();
	}

	[ApiMember(Description = "A list of recipients that already have an account")]
	public virtual List<string> ExistingAccounts { get; set; }
}

/// <summary>
/// Shares its path with GetOrgInvitations. This POST sends Id in the path and UserAddress in the
/// body, while a GET on the same path returns a list of Invitation.
/// </summary>
[Route("/organization/{Id}/invitations", "POST")]
public class InviteUserToOrganization : IReturnVoid, IPost
{
	public virtual string Id { get; set; }

	[ApiMember(Description = "The user address", IsRequired = true)]
	public virtual string UserAddress { get; set; }
}

[Route("/payment/is-valid-vat-id-required", "POST")]
public class IsValidateVatIdRequired : IReturn<IsValidateVatIdRequiredResult>, IPost
{
	/// <summary>
	/// The server's declarative validation rejects a null or empty CountryCode; the answer is a
	/// single boolean.
	/// </summary>
	[Validate("NotEmpty")]
	public virtual string CountryCode { get; set; }
}

public class IsValidateVatIdRequiredResult
{
	public virtual bool ValidateVatIdRequired { get; set; }
}

public class KeyFingerprint
{
	public virtual string UserId { get; set; }

	public virtual string Fingerprint { get; set; }
}

[Route("/organization/{Id}/leave", "POST")]
public class LeaveOrganization : IReturnVoid, IPost
{
	public virtual string Id { get; set; }
}

[Route("/organization/members/list-permissions", "GET")]
public class ListOrganizationUserPermissions : IReturn<ListOrganizationUserPermissionsResult>, IGet
{
}

public class ListOrganizationUserPermissionsResult : List<PermissionDescription>
{
}

public class MailFooter
{
	public virtual string Content { get; set; }
}

/// <summary>
/// Page, RowsPerPage and Index are nullable, so a caller can leave each one unset instead of
/// sending 0.
/// </summary>
public class PagingRequest
{
	public virtual int? Page { get; set; }

	public virtual int? RowsPerPage { get; set; }

	public virtual int? Index { get; set; }

	public virtual string SortBy { get; set; }

	/// <summary>
	/// As a plain bool, Descending defaults to false and has no unset state, unlike the nullable
	/// fields above it.
	/// </summary>
	public virtual bool Descending { get; set; }

	public virtual string Filter { get; set; }
}

public class PagingResponse<T>
{
	/// <summary>
	/// Rows starts empty and TotalRows at 0, so an empty page reads as zero rows rather than null;
	/// TotalRows is a separate field from Rows.Count.
	/// </summary>
	public PagingResponse()
	{
		Rows = new List<T>();
	}

	public virtual List<T> Rows { get; set; }

	public virtual int TotalRows { get; set; }
}

[Route("/session/refresh", "POST")]
public class RefreshSession : IReturnVoid
{
}

/// <summary>
/// The result carries both a RegistrationPin and a RegistrationToken; ResetPassword also takes a
/// field named RegistrationToken.
/// </summary>
[Route("/registration/register", "POST")]
public class RegisterAddress : IReturn<RegisterAddressResult>, IPost
{
	[ApiMember(Description = "The registration address", IsRequired = true)]
	public virtual string Address { get; set; }
}

public class RegisterAddressResult
{
	public virtual string RegistrationPin { get; set; }

	public virtual string RegistrationToken { get; set; }
}

[Route("/account/2fa/lost-device", "POST")]
public class RegisterLost2FADevice : IReturnVoid, IPost
{
	[ApiMember(Description = "The account's address", IsRequired = true)]
	public virtual string UserAddress { get; set; }
}

[Route("/push-notification/register", "POST")]
public class RegisterPushNotificationToken : IReturnVoid
{
	/// <summary>
	/// Accounts starts empty, so accounts can be added to a new request without creating the list
	/// first.
	/// </summary>
	public RegisterPushNotificationToken()
	{
		Accounts = new List<PushNotificationAccount>();
	}

	/// <summary>
	/// AppName and DeviceToken carry NotEmpty rules; OldToken and DeviceInfo have none and may be
	/// left null.
	/// </summary>
	[Validate("NotEmpty")]
	public virtual string AppName { get; set; }

	[Validate("NotEmpty")]
	public virtual string DeviceToken { get; set; }

	public virtual string OldToken { get; set; }

	public virtual DeviceInfo DeviceInfo { get; set; }

	public virtual List<PushNotificationAccount> Accounts { get; set; }
}

[Route("/organization/invitation-reject", "POST")]
public class RejectInvitation : IReturnVoid, IPost
{
	[ApiMember(Description = "The invitation token", IsRequired = true)]
	public virtual string Token { get; set; }
}

[Route("/account/2fa/trusteddevices", "DELETE")]
public class Remove2FATrustedDevice : IReturnVoid, IDelete
{
	[ApiMember(Description = "The id of the trusted device", IsRequired = true)]
	public virtual string DeviceId { get; set; }
}

[Route("/v1/file-transfers/{FileTransferId}/files", "DELETE")]
public class RemoveFilesFromFileTransfer : IReturnVoid, IDelete
{
	/// <summary>
	/// FileTransferId fills the path placeholder and is also checked by NotEmpty, and NotEmpty on
	/// the FileIds sequence rejects a null or zero-item collection.
	/// </summary>
	[Validate("NotEmpty")]
	public virtual string FileTransferId { get; set; }

	[Validate("NotEmpty")]
	public virtual IEnumerable<string> FileIds { get; set; }
}

/// <summary>
/// Shares the lost-device path with RegisterLost2FADevice: PUT with a TokenId here, and POST with
/// the account address there.
/// </summary>
[Route("/account/2fa/lost-device", "PUT")]
public class RemoveLost2FA : IReturnVoid, IPut
{
	public virtual string TokenId { get; set; }
}

[Route("/organization/{Id}/members/roles", "DELETE")]
public class RemoveOrganizationRole : IReturnVoid, IDelete
{
	public virtual string Id { get; set; }

	[ApiMember(Description = "The address of the user", IsRequired = true)]
	public virtual string UserAddress { get; set; }

	[ApiMember(Description = "The organization role", IsRequired = true)]
	public virtual OrganizationRole Role { get; set; }
}

[Route("/organization/{OrgId}/trusteddomains/{DomainId}", "DELETE")]
public class RemoveTrustedDomain : IReturnVoid, IDelete
{
	public virtual string OrgId { get; set; }

	[ApiMember(Description = "The Id of the trusted domain")]
	public virtual string DomainId { get; set; }
}

[Route("/organization/{Id}/members/remove", "DELETE")]
public class RemoveUserFromOrganization : IReturnVoid, IDelete
{
	public virtual string Id { get; set; }

	[ApiMember(Description = "The address of the user", IsRequired = true)]
	public virtual string UserAddress { get; set; }
}

[Route("/notifications/{Id}", "DELETE")]
public class RemoveUserNotification : IReturnVoid, IDelete
{
	[ApiMember(Description = "The id of the notification", IsRequired = true)]
	public virtual string Id { get; set; }
}

[Route("/account/request-password-reset", "POST")]
public class RequestPasswordReset : IReturnVoid, IPost
{
	[ApiMember(Description = "The address for which the password should be reset", IsRequired = true)]
	public virtual string Address { get; set; }
}

[Route("/account/reset-password", "POST")]
public class ResetPassword : IReturnVoid, IPost
{
	[ApiMember(Description = "The user address", IsRequired = true)]
	public virtual string Address { get; set; }

	[ApiMember(Description = "The registration token", IsRequired = true)]
	public virtual string RegistrationToken { get; set; }

	[ApiMember(Description = "The new password hash", IsRequired = true)]
	public virtual string PasswordHash { get; set; }

	[ApiMember(Description = "The new user keys", IsRequired = true)]
	public virtual Keys Keys { get; set; }
}

[Route("/organization/{Id}/invitations/revoke", "DELETE")]
public class RevokeInvitation : IReturnVoid, IDelete
{
	public virtual string Id { get; set; }

	[ApiMember(Description = "The address of the user", IsRequired = true)]
	public virtual string UserAddress { get; set; }
}

/// <summary>
/// The route has no placeholder, so SearchString is sent in the query string.
/// </summary>
[Route("/reseller/find", "GET")]
public class SearchReseller : IReturn<SearchResellerResult>, IGet
{
	[ApiMember(Description = "The search string", IsRequired = true)]
	public virtual string SearchString { get; set; }
}
