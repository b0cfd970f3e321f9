/*
 * Entity row for a CFA record, keyed by an int id, with a required code, optional contact details
 * and audit timestamps.
 */
namespace DorveLia_Models.Entities;

public class CfaMaster
{
    public int CfaId { get; set; }
    public string CfaCode { get; set; } = string.Empty;
    public string? CfaName { get; set; }
    public string? CfaEmailId { get; set; }
    public string? CfaMobNo { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
