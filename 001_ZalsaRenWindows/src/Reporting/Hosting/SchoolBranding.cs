using ZalsaRen.Windows.Reporting.Core.Definitions;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The school's branding as the report engine sees it.
/// </summary>
public sealed record SchoolBranding(SchoolIdentity Identity, ThemeDefinition Theme);
