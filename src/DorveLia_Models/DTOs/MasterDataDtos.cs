/*
 * Transfer shapes for three lookup tables: CFA records, DmlCmlUser doctor records and states. Each
 * has only the fields sent to callers.
 */
namespace DorveLia_Models.DTOs;

public class CfaMasterResponseDto
{
    public int CfaId { get; set; }
    public string CfaCode { get; set; } = string.Empty;
    public string? CfaName { get; set; }
    public string? CfaEmailId { get; set; }
    public string? CfaMobNo { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Uses DrName and DrAddress where the DmlCmlUser entity has DoctorName and two address lines, so
/// any mapping between them must pair these fields by hand.
/// </summary>
public class DmlCmlUserDto
{
    public string? DrName { get; set; }
    public string? DrAddress { get; set; }
    public string? EmailId { get; set; }
    public string? MobileNo { get; set; }
    public string? City { get; set; }
    public string? Pincode { get; set; }
    public string? State { get; set; }
    public string? SapCode { get; set; }
    public string? CustomerCode { get; set; }
}

public class StateResponseDto
{
    public int StateId { get; set; }
    public string StateName { get; set; } = string.Empty;
    public string? StateCode { get; set; }
}
