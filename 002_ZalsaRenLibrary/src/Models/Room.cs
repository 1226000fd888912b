/*
 * A teaching space of a school, with its capacity and kind (the RoomType names, stored as text).
 */
namespace ZalsaRen.Library.Models;

public class Room
{
    public long Id { get; set; }

    public long SchoolId { get; set; }

    public string Name { get; set; } = string.Empty;

    public int Capacity { get; set; }

    public string RoomType { get; set; } = "Classroom";

    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public long RowVersion { get; set; }
}
