/*
 * One exam a class sits, as a picker lists it.
 */
namespace ZalsaRen.Library.Models.DTOs;

public class ExamPickerItem
{
    public long? ExamId { get; set; }

    public string DisplayName { get; set; } = string.Empty;
}
