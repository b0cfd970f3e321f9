/*
 * Entity row for a state: an int id, a required name and an optional code.
 */
namespace DorveLia_Models.Entities;

public class State
{
    public int StateId { get; set; }
    public string StateName { get; set; } = string.Empty;
    public string? StateCode { get; set; }
}
