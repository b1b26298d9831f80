/*
 * Defines the categories and kinds of events the client works with. EventType values are implicit,
 * running from Generic = 0 to LicenseExtended = 34.
 */
using Solterix.Client.Base;

namespace Fennedor.Client
{

    public enum EventCategory
    {
        General,
        Account,
        Organization,
        Member,
        MasterKey,
        TrustedDomains,
        Reseller,
        License,
        Partner
    }

    public enum EventType
    {
        /// <summary>
        /// EventType values follow declaration order, so each name from OrganizationCreation (2) to
        /// LicenseExtended (34) has the same number as the same name in ComplianceEventType.
        /// Inserting or reordering members here breaks that match.
        /// </summary>
        Generic,
        PasswordChange,
        OrganizationCreation,
        OrganizationProfileSet,
        OrganizationProfileDeleted,
        UserInvitedToOrganization,
        UserRemovedFromOrganization,
        UserDeletedByOrganization,
        InvitationRejected,
        InvitationAccepted,
        PermissionsChanged,
        PermissionsAssigned,
        PermissionsUnassigned,
        RolesChanged,
        RolesAssigned,
        RolesUnassigned,
        MasterKeyCreated,
        MasterKeyPasswordResetAccepted,
        MasterKeyPasswordResetRejected,
        TrustedDomainAdded,
        TrustedDomainRemoved,
        TrustedDomainUserAdded,
        TrustedDomainUserDeleted,
        ResellerRemoved,
        ResellerSet,
        ResellerPermissionsChanged,
        ResellerPermissionsAssigned,
        ResellerPermissionsUnassigned,
        ResellerRolesChanged,
        ResellerRolesAssigned,
        ResellerRolesUnassigned,
        OrganizationUpdated,
        LicenseOrdered,
        LicenseBought,
        LicenseExtended,
    }
}
