/*
 * A named group of subjects, ordered on report cards by CategoryOrder.
 */
namespace ZalsaRen.Library.Models;

public class SubjectCategory
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public string CategoryName { get; set; } = string.Empty;

    public int CategoryOrder { get; set; }
}
