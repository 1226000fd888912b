/*
 * One row of the schools table: code, name, address, contacts, motto and description, logo file,
 * registration and tax numbers, level and the active flag.
 */
namespace ZalsaRen.Library.Models;

public class School
{
    public long Id { get; set; }
    public string SchoolCode { get; set; } = string.Empty;
    public string SchoolName { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? Motto { get; set; }
    public string? Description { get; set; }
    public string? LogoUrl { get; set; }
    public string? RegistrationNumber { get; set; }
    public string? TaxCode { get; set; }
    public bool IsActive { get; set; }
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Level { get; set; }
}
