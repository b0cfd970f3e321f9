/*
 * Pending, Approved and Rejected are pinned to 0, 1 and 2, so their numeric values stay fixed even
 * if members are reordered.
 */
namespace ObneVex.Services;

public enum ApprovalStatusEnum
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}
