/*
 * Declares enums for compliance events, invitation states, license kinds, organization roles and
 * the phases of a chunked upload. ComplianceEventType sets its numbers explicitly. The other enums
 * use implicit values starting at zero, so their declaration order fixes their numbers.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Polly;
using Fennedor.Client.Log;
using Solterix.Client.Base;
using ServiceStack;

namespace Fennedor.Client
{
    public enum ComplianceEventType
    {
        /// <summary>
        /// Numbering starts at 2, so no member has 0 or 1. default(ComplianceEventType) is 0, which
        /// is not a named value. These numbers equal the EventType ordinals of the same names.
        /// </summary>
        OrganizationCreation = 2,
        OrganizationProfileSet = 3,
        OrganizationProfileDeleted = 4,
        UserInvitedToOrganization = 5,
        UserRemovedFromOrganization = 6,
        UserDeletedByOrganization = 7,
        InvitationRejected = 8,
        InvitationAccepted = 9,
        PermissionsChanged = 10,
        PermissionsAssigned = 11,
        PermissionsUnassigned = 12,
        RolesChanged = 13,
        RolesAssigned = 14,
        RolesUnassigned = 15,
        MasterKeyCreated = 16,
        MasterKeyPasswordResetAccepted = 17,
        MasterKeyPasswordResetRejected = 18,
        TrustedDomainAdded = 19,
        TrustedDomainRemoved = 20,
        TrustedDomainUserAdded = 21,
        TrustedDomainUserDeleted = 22,
        ResellerRemoved = 23,
        ResellerSet = 24,
        ResellerPermissionsChanged = 25,
        ResellerPermissionsAssigned = 26,
        ResellerPermissionsUnassigned = 27,
        ResellerRolesChanged = 28,
        ResellerRolesAssigned = 29,
        ResellerRolesUnassigned = 30,
        OrganizationUpdated = 31,
        LicenseOrdered = 32,
        LicenseBought = 33,
        LicenseExtended = 34,
    }

    public enum InvitationStatus
    {
        /// <summary>
        /// Pending is 0, so an uninitialized InvitationStatus reads as Pending.
        /// </summary>
        Pending,
        Rejected
    }

    public enum LicenseType
    {
        /// <summary>
        /// Free is 0 and is what an unset LicenseType field holds.
        /// </summary>
        Free,
        Trial,
        Personal,
        Business,
    }

    public enum OrganizationRole
    {
        OrgAdmin,
        OrgBilling
    }

    public enum VueUploadComponentChunkUploadPhase
    {
        /// <summary>
        /// Start = 0, Upload = 1, Finish = 2, in the order the phases are declared.
        /// </summary>
        Start,
        Upload,
        Finish
    }
}
