/*
 * A message for one user at one school, with its read flag and creation time.
 */
namespace ZalsaRen.Library.Models
{
    public class Notification
    {
        public long Id { get; set; }

        public long UserId { get; set; }

        public long SchoolId { get; set; }

        public string Title { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public bool IsRead { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
