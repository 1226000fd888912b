/*
 * Describes a staff sign-in slip and builds sample slips from a fixed table of four people and
 * four passwords. Samples are produced lazily, one per index, cycling through the table. All slips
 * from one call share a single school identity object, which is set up once before the loop with
 * the sample registration and tax numbers. Usernames are made distinct after the first pass
 * through the table, while passwords repeat with the same period of four.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Credentials;

/// <summary>
/// A printed sign-in slip, handed to a new staff member with the temporary
/// password they must change at their first sign-in.
/// </summary>
public sealed class CredentialSlipDocument
{
    public SchoolIdentity School { get; set; } = new();

    [DisplayName("Full name")]
    public string FullName { get; set; } = string.Empty;

    [DisplayName("Username")]
    public string UserName { get; set; } = string.Empty;

    [DisplayName("Temporary password")]
    [Description("Must be changed at the first sign-in.")]
    public string TempPassword { get; set; } = string.Empty;

    [DisplayName("Roles")]
    public string RoleNames { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, and the samples leave it at that value.
    /// </summary>
    [DisplayName("Works online")]
    public bool WorksOnline { get; set; } = true;

    /// <summary>
    /// May be null; the sample table includes people with no email, no phone, or neither.
    /// </summary>
    public string? Email { get; set; }

    public string? Telephone { get; set; }

    [DisplayName("Issued on")]
    public DateTime IssuedOn { get; set; }

    [DisplayName("Issued by")]
    public string IssuedBy { get; set; } = string.Empty;
}

public static class CredentialSlipSamples
{
    private static readonly (string FullName, string UserName, string Roles, string? Email, string? Phone)[] People =
    [
        ("Ngono Jean-Baptiste", "jb.ngono", "Teacher", "jb.ngono@school.example", "+237 6 77 12 34 56"),
        ("Tchouaméni Françoise Hélène", "f.tchouameni", "Accountant, Cashier", null, "+237 6 99 88 77 66"),
        ("Fotso Emmanuel", "e.fotso", "School Administrator, Principal, Teacher, Discipline Master", "e.fotso@school.example", null),
        ("Mbarga Aïcha", "a.mbarga", "Secretary", null, null),
    ];

    private static readonly string[] Passwords = ["Kd7mQ2xP", "tR4nWz9h", "Hq3bVe8u", "mX6cJr2s"];

    public static IEnumerable<CredentialSlipDocument> Create(int count, string? imagesDirectory = null)
    {
        var school = IdCards.StudentIdCardSamples.School(imagesDirectory);   // the same identity shape
        school.RegistrationNumber = "N° 124/MINESEC/SG/DESG/SDAPS";
        school.TaxCode = "M012345678901X";

        for (var i = 0; i < count; i++)
        {
            var p = People[i % People.Length];
            // From the fifth slip on, the index is appended to the username so repeats stay
            // distinct: slip index 5 reuses the second person's username with 5 added. The issue
            // date and issuer are the same on every slip.
            yield return new CredentialSlipDocument
            {
                School = school,
                FullName = p.FullName,
                UserName = i < People.Length ? p.UserName : $"{p.UserName}{i}",
                TempPassword = Passwords[i % Passwords.Length],
                RoleNames = p.Roles,
                Email = p.Email,
                Telephone = p.Phone,
                IssuedOn = new DateTime(2026, 9, 14, 10, 30, 0),
                IssuedBy = "M. Essomba Paul",
            };
        }
    }
}
