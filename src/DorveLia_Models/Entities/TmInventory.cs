/*
 * Entity row holding a stock quantity per employee code, product code and batch number.
 */
namespace DorveLia_Models.Entities;

public class TmInventory
{
    public int Id { get; set; }
    public string EmpCode { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string BatchNo { get; set; } = string.Empty;
    public int Qty { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
