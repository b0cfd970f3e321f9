/*
 * Carries customer data between the API and its callers: create and update requests, document
 * uploads in two forms, a short sales-side create, a full response, a list row, a filter, and the
 * approve and reject actions. The create request holds role, email and mobile as non-null strings,
 * while every field of the update request except UserId is nullable, so a caller can leave any of
 * them out. Documents arrive either as base64 FileUploadDto objects inside JSON or as IFormFile
 * parts of a multipart form, and responses return each document as a string.
 */
using Microsoft.AspNetCore.Http;

namespace DorveLia_Models.DTOs;

/// <summary>
/// UserRole, Email and MobileNumber default to string.Empty, so they are never null even when the
/// request omits them. Checks on them must test for empty, not for null.
/// </summary>
public class CreateCustomerDto
{
    public string UserRole { get; set; } = string.Empty;
    public string? CustomerType { get; set; }
    public string? CompanyName { get; set; }
    public string? CinNumber { get; set; }
    public string? FullName { get; set; }
    public string Email { get; set; } = string.Empty;
    public string MobileNumber { get; set; } = string.Empty;
    public string? PasswordHash { get; set; }

    public string? BillingStreet { get; set; }
    public string? BillingCity { get; set; }
    public string? BillingState { get; set; }
    public string? BillingStateCode { get; set; }
    public string? BillingPincode { get; set; }
    /// <summary>
    /// A plain bool, so it reads false when the request omits it.
    /// </summary>
    public bool ShippingSameAsBilling { get; set; }
    public string? ShippingStreet { get; set; }
    public string? ShippingCity { get; set; }
    public string? ShippingState { get; set; }
    public string? ShippingStateCode { get; set; }
    public string? ShippingPincode { get; set; }

    public string? DoctorRegistrationNumber { get; set; }
    public string? DrugLicenseNumber { get; set; }
    public DateTime? LicenseValidDate { get; set; }
    public string? GstNumber { get; set; }
    public string? PanNumber { get; set; }
    public string? AadhaarNumber { get; set; }
    public string? CustomerCode { get; set; }
    public string? CfaCode { get; set; }
    public string? SapCode { get; set; }
    public string? AssociateDoctorName { get; set; }
    public string? DeclarationUnderCompositionScheme { get; set; }

    /// <summary>
    /// Each document is an optional FileUploadDto, and a null property means that document was not
    /// sent.
    /// </summary>
    public FileUploadDto? DoctorRegistrationCertificate { get; set; }
    public FileUploadDto? DrugLicenseFile { get; set; }
    public FileUploadDto? GstCertificateFile { get; set; }
    public FileUploadDto? SignedAgreementFile { get; set; }
    public FileUploadDto? CancelledChequeFile { get; set; }
    public FileUploadDto? RegistrationApplicationFile { get; set; }
    public FileUploadDto? AddressProofFile { get; set; }
    public FileUploadDto? DoctorDeclarationFile { get; set; }
    public FileUploadDto? HospitalRegistrationCertificateFile { get; set; }
}

/// <summary>
/// UserId selects the customer. Every other member is nullable, the bools included, so an absent
/// value can be told apart from false.
/// </summary>
public class UpdateCustomerDto
{
    public Guid UserId { get; set; }
    public string? UserRole { get; set; }
    public string? CustomerType { get; set; }
    public string? CompanyName { get; set; }
    public string? CinNumber { get; set; }
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? MobileNumber { get; set; }
    public string? PasswordHash { get; set; }

    public string? BillingStreet { get; set; }
    public string? BillingCity { get; set; }
    public string? BillingState { get; set; }
    public string? BillingStateCode { get; set; }
    public string? BillingPincode { get; set; }
    /// <summary>
    /// This is a bool? here but a bool in the create DTO, so null, true and false are three
    /// distinct inputs.
    /// </summary>
    public bool? ShippingSameAsBilling { get; set; }
    public string? ShippingStreet { get; set; }
    public string? ShippingCity { get; set; }
    public string? ShippingState { get; set; }
    public string? ShippingStateCode { get; set; }
    public string? ShippingPincode { get; set; }

    public string? DoctorRegistrationNumber { get; set; }
    /// <summary>
    /// HospitalRegistrationNumber and HasCompositionScheme exist here but not in CreateCustomerDto,
    /// and CustomerCode exists only there.
    /// </summary>
    public string? HospitalRegistrationNumber { get; set; }
    public string? DrugLicenseNumber { get; set; }
    public DateTime? LicenseValidDate { get; set; }
    public string? GstNumber { get; set; }
    public string? PanNumber { get; set; }
    public string? AadhaarNumber { get; set; }
    public bool? HasCompositionScheme { get; set; }
    public string? DeclarationUnderCompositionScheme { get; set; }
    public string? AssociateDoctorName { get; set; }
    public string? CfaCode { get; set; }
    public string? SapCode { get; set; }
    public bool? IsActive { get; set; }

    public FileUploadDto? DoctorRegistrationCertificate { get; set; }
    public FileUploadDto? DrugLicenseFile { get; set; }
    public FileUploadDto? GstCertificateFile { get; set; }
    public FileUploadDto? SignedAgreementFile { get; set; }
    public FileUploadDto? CancelledChequeFile { get; set; }
    public FileUploadDto? RegistrationApplicationFile { get; set; }
    public FileUploadDto? AddressProofFile { get; set; }
    public FileUploadDto? DoctorDeclarationFile { get; set; }
    /// <summary>
    /// This property is named HospitalRegistrationCertificate, without the File suffix used in
    /// CreateCustomerDto and both documents DTOs. The response DTO uses the same short name, so
    /// mapping code must follow each DTO's spelling.
    /// </summary>
    public FileUploadDto? HospitalRegistrationCertificate { get; set; }
}

/// <summary>
/// Holds the same nine document slots as the create DTO, under the same names, as base64 payloads
/// for a documents-only update of the customer named by UserId.
/// </summary>
public class UpdateCustomerDocumentsDto
{
    public Guid UserId { get; set; }
    public FileUploadDto? DoctorRegistrationCertificate { get; set; }
    public FileUploadDto? DrugLicenseFile { get; set; }
    public FileUploadDto? GstCertificateFile { get; set; }
    public FileUploadDto? SignedAgreementFile { get; set; }
    public FileUploadDto? CancelledChequeFile { get; set; }
    public FileUploadDto? RegistrationApplicationFile { get; set; }
    public FileUploadDto? AddressProofFile { get; set; }
    public FileUploadDto? DoctorDeclarationFile { get; set; }
    public FileUploadDto? HospitalRegistrationCertificateFile { get; set; }
}

/// <summary>
/// Holds the same slots as UpdateCustomerDocumentsDto but as IFormFile. ASP.NET Core binds these
/// from multipart form parts that match the property names, and a missing part leaves its property
/// null.
/// </summary>
public class UpdateCustomerDocumentsFormDto
{
    public Guid UserId { get; set; }
    public IFormFile? DoctorRegistrationCertificate { get; set; }
    public IFormFile? DrugLicenseFile { get; set; }
    public IFormFile? GstCertificateFile { get; set; }
    public IFormFile? SignedAgreementFile { get; set; }
    public IFormFile? CancelledChequeFile { get; set; }
    public IFormFile? RegistrationApplicationFile { get; set; }
    public IFormFile? AddressProofFile { get; set; }
    public IFormFile? DoctorDeclarationFile { get; set; }
    public IFormFile? HospitalRegistrationCertificateFile { get; set; }
}

/// <summary>
/// A smaller create shape. It uses Role rather than UserRole, leaves Email optional, and guarantees
/// only MobileNumber as non-null.
/// </summary>
public class CreateSalesCustomerDto
{
    public string Role { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string MobileNumber { get; set; } = string.Empty;
    public string? BillingStreet { get; set; }
    public string? BillingCity { get; set; }
    public string? BillingState { get; set; }
    public string? BillingPincode { get; set; }
}

/// <summary>
/// Holds both one flat set of shipping fields and an optional list of ShippingAddressDto, so a
/// customer's addresses can appear in either form.
/// </summary>
public class CustomerResponseDto
{
    public Guid UserId { get; set; }
    public string UserRole { get; set; } = string.Empty;
    public string? CustomerType { get; set; }
    public string? CompanyName { get; set; }
    public string? CinNumber { get; set; }
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? MobileNumber { get; set; }
    public string? TMName { get; set; }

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
    public List<ShippingAddressDto>? ShippingAddresses { get; set; }

    public string? DoctorRegistrationNumber { get; set; }
    public string? DrugLicenseNumber { get; set; }
    public DateTime? LicenseValidDate { get; set; }
    public string? GstNumber { get; set; }
    public string? PanNumber { get; set; }
    public string? AadhaarNumber { get; set; }
    public string? AssociateDoctorName { get; set; }
    public string? DeclarationUnderCompositionScheme { get; set; }
    public string? CfaCode { get; set; }
    public string? SapCode { get; set; }

    // File URLs
    public string? DoctorRegistrationCertificate { get; set; }
    public string? DrugLicenseFile { get; set; }
    public string? GstCertificateFile { get; set; }
    public string? SignedAgreementFile { get; set; }
    public string? CancelledChequeFile { get; set; }
    public string? RegistrationApplicationFile { get; set; }
    public string? AddressProofFile { get; set; }
    public string? DoctorDeclarationFile { get; set; }
    public string? HospitalRegistrationCertificate { get; set; }

    /// <summary>
    /// ApprovalStatus is a bare int paired with ApprovalStatusText. This type does not fix which
    /// code goes with which text.
    /// </summary>
    public int ApprovalStatus { get; set; }
    public string? ApprovalStatusText { get; set; }
    public Guid? ApprovalActionBy { get; set; }
    public DateTime? ApprovalActionDate { get; set; }
    public string? ApprovalRemarks { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// CreatedAt is non-nullable while UpdatedAt is nullable, so a customer who was never updated
    /// can carry null there.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>A customer row of the listing pages, with its order statistics.</summary>
public class CustomerListDto
{
    public Guid UserId { get; set; }
    public string UserRole { get; set; } = string.Empty;
    public string? CustomerType { get; set; }
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? MobileNumber { get; set; }
    public string? CompanyName { get; set; }
    public string? BillingCity { get; set; }
    public string? BillingState { get; set; }
    public string? TMName { get; set; }
    public int ApprovalStatus { get; set; }
    public string? ApprovalStatusText { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// The order figures default to 0 when unset, so a customer without orders reads as zero totals
    /// rather than null.
    /// </summary>
    public int TotalOrders { get; set; }
    public decimal TotalOrderValue { get; set; }
    public decimal PendingPayment { get; set; }
    public string? CheckoutUrl { get; set; }
}

public class CustomerFilterDto
{
    /// <summary>
    /// PageNumber starts at 1 and PageSize at 10 when the request does not set them. The remaining
    /// filters are nullable.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 10;
    public string? SearchTerm { get; set; }
    public string? UserRole { get; set; }
    public string? CustomerType { get; set; }
    public int? ApprovalStatus { get; set; }
    public bool? IsActive { get; set; }
    public Guid? SalesExecutiveId { get; set; }
}

/// <summary>
/// Only the user id and an optional Division travel with an approval.
/// </summary>
public class ApproveCustomerDto
{
    public Guid UserId { get; set; }
    public string? Division { get; set; }
}

/// <summary>
/// Remarks is nullable, so a rejection can be sent without any.
/// </summary>
public class RejectCustomerDto
{
    public Guid UserId { get; set; }
    public string? Remarks { get; set; }
}
