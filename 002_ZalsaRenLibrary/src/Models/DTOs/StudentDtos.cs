/*
 * Read-only shapes of the student queries: a student with the class of a year, a returning
 * student with last year's class, a name-search entry, a parent link with the parent's account,
 * and the year's head counts. Each property is named after the column or alias that fills it.
 */
namespace ZalsaRen.Library.Models.DTOs;

/// <summary>A student with the registration, class and option of one academic year.</summary>
public class StudentWithClassDto
{
    public long      StudentId           { get; set; }
    public long      RegistrationId      { get; set; }
    public long      ClassId             { get; set; }
    public long      OptionId            { get; set; }
    public string    StudentCode         { get; set; } = string.Empty;
    public string    FirstName           { get; set; } = string.Empty;
    public string?   LastName            { get; set; }
    public string    Gender              { get; set; } = string.Empty;
    public string?   DateOfBirth         { get; set; }
    public string?   PlaceOfBirth        { get; set; }
    public string?   Address             { get; set; }
    public string?   GovUniqueIdentifier { get; set; }
    public string?   ImageUrl            { get; set; }
    public string    ClassName           { get; set; } = string.Empty;
    public string    ClassCode           { get; set; } = string.Empty;
    public string    OptionName          { get; set; } = string.Empty;
    public long      PreviousClassId     { get; set; }
    public string    PreviousClassCode   { get; set; } = string.Empty;
    public string    PreviousClassName   { get; set; } = string.Empty;

    public string FullName => PersonName.Full(FirstName, LastName);
    public string Initials => PersonName.Initials(FirstName, LastName);
    public bool   IsNewStudent => PreviousClassId <= 0;
}

/// <summary>A student of last year's class who is not registered in the current year.</summary>
public class OldStudentDto
{
    public long     StudentId            { get; set; }
    public string   StudentCode          { get; set; } = string.Empty;
    public string   FirstName            { get; set; } = string.Empty;
    public string?  LastName             { get; set; }
    public string?  ImageUrl             { get; set; }
    public long     LastClassId          { get; set; }
    public string   LastClassCode        { get; set; } = string.Empty;
    public string   LastClassName        { get; set; } = string.Empty;
    public decimal? AnnualAverage        { get; set; }
    public string?  ClassCouncilDecision { get; set; }

    public string FullName => PersonName.Full(FirstName, LastName);
    public string Initials => PersonName.Initials(FirstName, LastName);
}

/// <summary>One active student in the name-search index, with the class of the latest registration.</summary>
public class StudentNameMatchDto
{
    public long      StudentId            { get; set; }
    public string    StudentCode          { get; set; } = string.Empty;
    public string    FirstName            { get; set; } = string.Empty;
    public string?   LastName             { get; set; }
    public string    Gender               { get; set; } = string.Empty;
    public string?   DateOfBirth          { get; set; }
    public string?   ImageUrl             { get; set; }
    public string?   ClassCode            { get; set; }
    public string?   ClassName            { get; set; }
    public long      LatestAcademicYearId { get; set; }
    public bool      IsOldStudent         { get; set; }

    public string FullName => PersonName.Full(FirstName, LastName);
    public string Initials => PersonName.Initials(FirstName, LastName);
    public bool   IsOld => IsOldStudent;
}

/// <summary>A parent link of a student, with the parent's user account.</summary>
public class StudentParentDto
{
    public long    ParentId   { get; set; }
    public long    SchoolId   { get; set; }
    public long    StudentId  { get; set; }
    public long    UserId     { get; set; }
    public string  ParentType { get; set; } = string.Empty;
    public bool    IsApproved { get; set; }
    public string  UserName   { get; set; } = string.Empty;
    public string  FirstName  { get; set; } = string.Empty;
    public string? LastName   { get; set; }
    public string? Email      { get; set; }
    public string? Telephone  { get; set; }
    public string? ImageUrl   { get; set; }

    public string FullName => PersonName.Full(FirstName, LastName);
    public string Initials => PersonName.Initials(FirstName, LastName);
}

/// <summary>The year's registered students by gender and by new or returning.</summary>
public class StudentSummaryStatsDto
{
    public int Boys        { get; set; }
    public int Girls       { get; set; }
    public int NewStudents { get; set; }
    public int OldStudents { get; set; }
}
