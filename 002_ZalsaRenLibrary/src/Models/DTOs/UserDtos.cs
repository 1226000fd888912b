/*
 * Read-only shapes of the user queries: a school's user list, the schools of one user, the
 * accounts activated on this device, and the activity history. Each property is named after the
 * column or alias that fills it.
 */
namespace ZalsaRen.Library.Models.DTOs;

/// <summary>A user linked to a school, with the link id and whether an employee uses the link.</summary>
public class SchoolUserRowDto
{
    public long      UserId             { get; set; }
    public long      UserSchoolId       { get; set; }
    public string    UserName           { get; set; } = string.Empty;
    public string    FirstName          { get; set; } = string.Empty;
    public string?   LastName           { get; set; }
    public string?   Email              { get; set; }
    public string?   Telephone          { get; set; }
    public string?   Gender             { get; set; }
    public bool      IsActive           { get; set; }
    public bool      MustChangePassword { get; set; }
    public DateTime? LastLoginAt        { get; set; }
    public DateTime? CreatedAt          { get; set; }
    public bool      IsEmployee         { get; set; }

    public string FullName => PersonName.Full(FirstName, LastName);
}

/// <summary>A school a user is linked to, and whether it is activated on this device.</summary>
public class UserSchoolDetailDto
{
    public long   SchoolId        { get; set; }
    public string SchoolName      { get; set; } = string.Empty;
    public bool   IsDefaultSchool { get; set; }
    public bool   IsActivatedHere { get; set; }
}

/// <summary>An active account of a school activated on this device.</summary>
public class LocalAccountDto
{
    public long    SchoolId   { get; set; }
    public string  SchoolName { get; set; } = string.Empty;
    public string  UserName   { get; set; } = string.Empty;
    public string  FirstName  { get; set; } = string.Empty;
    public string? LastName   { get; set; }
}

/// <summary>One activity history entry with the acting user's first name.</summary>
public class ActivityLogDto
{
    public long     Id           { get; set; }
    public long?    UserId       { get; set; }
    public string   ActivityType { get; set; } = string.Empty;
    public string?  EntityName   { get; set; }
    public long?    EntityId     { get; set; }
    public string?  Description  { get; set; }
    public string?  DeviceName   { get; set; }
    public DateTime CreatedAt    { get; set; }
    public string?  ActorName    { get; set; }
}
