/*
 * Entity row for a doctor record with a required customer type, contact details, two address
 * lines, location, and SAP and customer codes.
 */
namespace DorveLia_Models.Entities;

public class DmlCmlUser
{
    public int Id { get; set; }
    public string CustomerType { get; set; } = string.Empty;
    public string? DoctorName { get; set; }
    public string? EmailId { get; set; }
    public string? MobileNo { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? City { get; set; }
    public string? Pincode { get; set; }
    public string? State { get; set; }
    public string? SapCode { get; set; }
    public string? CustomerCode { get; set; }
}
