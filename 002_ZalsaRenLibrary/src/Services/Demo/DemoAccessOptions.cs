/*
 * Holds the demo-school sign-in settings and answers three questions from them: whether the demo
 * is fully set up, whether a requested school is the demo school, and where a visitor goes after
 * signing in. Accepts builds on IsConfigured, so with the defaults (Enabled false, SchoolId 0) no
 * school is ever accepted, not even 0. SafeLandingPath keeps the configured path only if it starts
 * with one slash, not followed by a second slash or a backslash, and is a well-formed relative
 * URI. For example, /reports/today is kept, while //host/page is replaced by /dashboard.
 */
namespace ZalsaRen.Library.Services.Demo;

/// <summary>
/// Where the Demo School sign-in comes from. It is read from configuration only.
/// </summary>
public sealed class DemoAccessOptions
{
    /// <summary>
    /// Name of the configuration section these settings are read from.
    /// </summary>
    public const string SectionName = "Demo";

    /// <summary>
    /// Master switch. Nothing else in this class matters while it is off, and it is off by default.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The one school the account belongs to. The grant is issued only when the school the caller
    /// asked for is exactly this.
    /// </summary>
    public long SchoolId { get; set; }

    /// <summary>
    /// The sign-in name.
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// The password, held in configuration.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Where a correct sign-in leaves a new visitor. A relative path, never an absolute address,
    /// so that it cannot become an open redirect.
    /// </summary>
    public string LandingPath { get; set; } = "/dashboard";

    /// <summary>Whether every part of this has been filled in. False in a normal deployment.</summary>
    public bool IsConfigured => Enabled && SchoolId > 0 && !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Password);

    /// <summary>
    /// Whether <paramref name="schoolId"/> is the school this account demonstrates.
    /// </summary>
    public bool Accepts(long schoolId) => IsConfigured && schoolId == SchoolId;

    /// <summary>
    /// The landing path, or the dashboard when what is configured is not a safe local one.
    /// </summary>
    public string SafeLandingPath
        => !string.IsNullOrWhiteSpace(LandingPath)
           && LandingPath.StartsWith('/') && !LandingPath.StartsWith("//") && !LandingPath.StartsWith("/\\")
           && Uri.IsWellFormedUriString(LandingPath, UriKind.Relative)
            ? LandingPath : "/dashboard";
}
