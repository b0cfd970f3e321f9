/*
 * One entity row for every kind of user, told apart by UserRole and CustomerType. It holds contact
 * and login data, flat billing and shipping address columns, KYC numbers, paths of uploaded
 * documents, hierarchy codes and contacts, order OTP state, and approval, active and soft-delete
 * flags. Shipping addresses also live in a separate ShippingAddress collection, so the flat
 * Shipping columns exist alongside those rows.
 */
namespace DorveLia_Models.Entities;

public class User
{
    public Guid UserId { get; set; }
    public string UserRole { get; set; } = string.Empty;
    public string? CustomerType { get; set; }
    public string? CompanyName { get; set; }
    public string? CinNumber { get; set; }
    public string? FullName { get; set; }
    public string Email { get; set; } = string.Empty;
    public string MobileNumber { get; set; } = string.Empty;
    /// <summary>
    /// Holds a hash, not a password. It is nullable, so a row can exist without one.
    /// </summary>
    public string? PasswordHash { get; set; }

    /// <summary>
    /// Self-reference to the sales executive, itself a User, who created this row, if any.
    /// </summary>
    public Guid? CreatedBySalesExecutiveId { get; set; }
    public User? CreatedBySalesExecutive { get; set; }
    /// <summary>
    /// Starts as an empty list, so the navigation is not null on a new object.
    /// </summary>
    public ICollection<ShippingAddress> ShippingAddresses { get; set; } = new List<ShippingAddress>();

    // Address
    public string? BillingStreet { get; set; }
    public string? BillingCity { get; set; }
    public string? BillingState { get; set; }
    public string? BillingStateCode { get; set; }
    public string? BillingPincode { get; set; }
    public string? ShippingStreet { get; set; }
    public string? ShippingCity { get; set; }
    public string? ShippingState { get; set; }
    public string? ShippingStateCode { get; set; }
    public string? ShippingPincode { get; set; }

    // KYC
    public string? DoctorRegistrationNumber { get; set; }
    public string? HospitalRegistrationNumber { get; set; }
    public string? DrugLicenseNumber { get; set; }
    public DateTime? LicenseValidDate { get; set; }
    public string? GstNumber { get; set; }
    public string? PanNumber { get; set; }
    public string? AadhaarNumber { get; set; }
    /// <summary>
    /// A plain bool, so it is false on a new row unless set.
    /// </summary>
    public bool HasCompositionScheme { get; set; }
    public string? DeclarationUnderCompositionScheme { get; set; }
    public string? AssociateDoctorName { get; set; }

    // File paths
    public string? DoctorRegistrationCertificatePath { get; set; }
    public string? DrugLicenseFilePath { get; set; }
    public string? GstCertificateFilePath { get; set; }
    public string? SignedAgreementFilePath { get; set; }
    public string? CancelledChequeFilePath { get; set; }
    public string? RegistrationApplicationFilePath { get; set; }
    public string? AddressProofFilePath { get; set; }
    public string? DoctorDeclarationFilePath { get; set; }
    public string? HospitalRegistrationCertificatePath { get; set; }

    // Hierarchy codes
    public string? CustomerCode { get; set; }
    /// <summary>
    /// These are plain string codes with no navigation property, so any link to CfaMaster.CfaCode
    /// or DmlCmlUser.SapCode is by value only.
    /// </summary>
    public string? SapCode { get; set; }
    public string? CfaCode { get; set; }
    public string? Division { get; set; }
    public string? DivisionCode { get; set; }
    public string? EmpCode { get; set; }
    public string? ReportingTo { get; set; }
    public string? HeadQuarter { get; set; }
    public string? RmEmpCode { get; set; }
    public string? RmName { get; set; }
    public string? RmEmailId { get; set; }
    public string? RmHeadQuarter { get; set; }
    public string? ZmEmpCode { get; set; }
    public string? ZmName { get; set; }
    public string? ZmEmailId { get; set; }
    public string? ZsmHeadQuarter { get; set; }
    public string? BuEmpCode { get; set; }
    public string? BuName { get; set; }
    public string? BuEmailId { get; set; }
    public string? Marketing1EmpCode { get; set; }
    public string? Marketing1Name { get; set; }
    public string? Marketing1EmailId { get; set; }
    public string? Marketing2EmpCode { get; set; }
    public string? Marketing2Name { get; set; }
    public string? Marketing2EmailId { get; set; }
    public string? NsmEmpCode { get; set; }
    public string? NsmName { get; set; }
    public string? NsmEmailId { get; set; }
    public string? ScmEmpCode { get; set; }
    public string? ScmName { get; set; }
    public string? ScmEmailId { get; set; }

    // Order OTP
    public string? OtpCode { get; set; }
    public DateTime? OtpExpiresAt { get; set; }
    public Guid? OtpVerificationToken { get; set; }
    public bool IsOtpVerified { get; set; }

    // Approval and meta
    public int ApprovalStatus { get; set; }
    public Guid? ApprovalActionBy { get; set; }
    public DateTime? ApprovalActionDate { get; set; }
    public string? ApprovalRemarks { get; set; }
    /// <summary>
    /// IsActive is false on a new object unless set. IsDeleted marks a soft delete.
    /// </summary>
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
