/*
 * Where a school's first copy from the server stands, as kept in the syncbootstrap table's Status
 * column (None when there is no row).
 */
namespace ZalsaRen.Library.Services;

public enum BootstrapStatus
{
    None,
    InProgress,
    Complete,
    Failed
}
