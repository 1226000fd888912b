/*
 * A school's signature or stamp: the signer's name and titles, and the sealed picture
 * columns that SignatureImageProtector writes and reads.
 */
namespace ZalsaRen.Library.Models
{
    public class SchoolSignatory
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        /// <summary>
        /// Kind is free text telling a signature from a stamp; the class does not restrict its
        /// value.
        /// </summary>
        public string Kind { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string? TitleEn { get; set; }

        public string? TitleFr { get; set; }

        public bool IsDefault { get; set; }

        public int SortOrder { get; set; }

        /// <summary>
        /// These five text columns form one sealed picture that SignatureImageProtector writes and
        /// reads, so they must be stored and copied together.
        /// </summary>
        public string? ImageCipher { get; set; }

        public string? ImageIv { get; set; }

        public string? ImageTag { get; set; }

        public string? ImageSalt { get; set; }

        public string? ImageSha256 { get; set; }

        /// <summary>
        /// Width, height and byte size describe the picture and stay 0 until set.
        /// </summary>
        public int ImageWidth { get; set; }

        public int ImageHeight { get; set; }

        public int ImageBytes { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public DateTime? DeletedAt { get; set; }

        public int RowVersion { get; set; }
    }
}
