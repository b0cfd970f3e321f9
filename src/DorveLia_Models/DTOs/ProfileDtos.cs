/*
 * Profile DTOs. The read shape bundles a user's role, personal and company sections, shipping
 * addresses and a chain of hierarchy contacts (Rm, Zm, Bu, Marketing1, Marketing2, Nsm, Scm), each
 * with code, name and email. Separate input shapes edit the personal section, the company section
 * and single shipping addresses.
 */
namespace DorveLia_Models.DTOs;

public class ProfileResponseDto
{
    public Guid UserId { get; set; }
    public string UserRole { get; set; } = string.Empty;
    public string? CustomerType { get; set; }
    /// <summary>
    /// Nested sections start as empty objects, so they are not null after construction and
    /// serialise as empty objects rather than null.
    /// </summary>
    public PersonalInformationDto PersonalInfo { get; set; } = new();
    public CompanyInformationDto CompanyInfo { get; set; } = new();
    /// <summary>
    /// Starts empty, so a user with no addresses yields an empty list.
    /// </summary>
    public List<ShippingAddressDto> ShippingAddresses { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Hierarchy codes
    public string? CustomerCode { get; set; }
    public string? EmpCode { get; set; }
    public string? HeadQuarter { get; set; }
    public string? DivisionCode { get; set; }
    public string? RmEmpCode { get; set; }
    public string? RmName { get; set; }
    public string? RmEmailId { get; set; }
    public string? RmHeadQuarter { get; set; }
    public string? ZmEmpCode { get; set; }
    public string? ZmName { get; set; }
    public string? ZmEmailId { get; set; }
    /// <summary>
    /// Named ZsmHeadQuarter, not ZmHeadQuarter, like the User entity property. Rm and Zm each have
    /// one headquarter field; the other hierarchy levels have none.
    /// </summary>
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
}

public class PersonalInformationDto
{
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? MobileNumber { get; set; }
}

public class CompanyInformationDto
{
    public string? CompanyName { get; set; }
    public string? DrugLicenseNumber { get; set; }
    public string? CinNumber { get; set; }
    public string? GstNumber { get; set; }
    public string? PanNumber { get; set; }
    public DateTime? LicenseValidDate { get; set; }
    public string? BillingStreet { get; set; }
    public string? BillingCity { get; set; }
    public string? BillingState { get; set; }
    public string? BillingPincode { get; set; }
}

public class UpdatePersonalInfoDto
{
    public string? FullName { get; set; }
    /// <summary>
    /// Non-nullable with an empty default, unlike the other personal fields, so an omitted email
    /// arrives as an empty string rather than null.
    /// </summary>
    public string Email { get; set; } = string.Empty;
    public string? MobileNumber { get; set; }
}

public class UpdateCompanyInfoDto
{
    /// <summary>
    /// This shape has no GST, PAN or licence-date fields, so those company values cannot be changed
    /// through it.
    /// </summary>
    public string? CompanyName { get; set; }
    public string? DrugLicenseNumber { get; set; }
    public string? CinNumber { get; set; }
    public string? BillingStreet { get; set; }
    public string? BillingCity { get; set; }
    public string? BillingState { get; set; }
    public string? BillingPincode { get; set; }
}

public class ShippingAddressDto
{
    /// <summary>
    /// Nullable here, whereas UpdateShippingAddressDto declares AddressId as a plain Guid.
    /// </summary>
    public Guid? AddressId { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? StateCode { get; set; }
    public string? Pincode { get; set; }
    public string? GstNumber { get; set; }
    public bool IsDefault { get; set; }
}

public class AddShippingAddressDto
{
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? StateCode { get; set; }
    public string? Pincode { get; set; }
    public string? GstNumber { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>
/// Inherits all address fields and adds the id of the address to change. An omitted id arrives as
/// Guid.Empty, not null.
/// </summary>
public class UpdateShippingAddressDto : AddShippingAddressDto
{
    public Guid AddressId { get; set; }
}
