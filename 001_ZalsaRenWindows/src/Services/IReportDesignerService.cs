/*
 * The designer's editing flow for one template. OpenAsync loads a draft, or null. Check validates
 * the draft and Render draws it at a given scale. SaveAsync stores the draft's patch and
 * RevertAsync removes it. BeginPreview and EndPreview bracket a live preview of a draft, and
 * CustomisedLooksAsync lists the designs that differ from their shipped look.
 */
using ZalsaRen.Windows.Reporting.Core.Definitions;
using System.Windows.Media.Imaging;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// The preview is the report, page one, as it would print now.
/// </summary>
public sealed record RenderedPreview(
    BitmapSource Image,
    int PageCount,
    IReadOnlyList<string> Rejected);

/// <summary>
/// The report designer's repository wiring: opens a template for editing,
/// checks a draft, saves the patch and removes it again.
/// Repository calls need the UI thread, as in ReportDesignService.
/// </summary>
public interface IReportDesignerService
{
    void BeginPreview(ReportDesignDraft draft);

    void EndPreview();

    /// <summary>The design opened for editing, with the patch as this user
    /// sees it.</summary>
    Task<ReportDesignDraft?> OpenAsync(string reportTypeCode, string designCode);

    TemplatePatchResult Check(ReportDesignDraft draft);

    /// <summary>
    /// The scale defaults to 1.
    /// </summary>
    RenderedPreview Render(ReportDesignDraft draft, double scale = 1);

    Task SaveAsync(ReportDesignDraft draft);

    Task RevertAsync(string reportTypeCode, string designCode);

    /// <summary>Design codes whose user-saved patch reads differently from
    /// the shipped look — the design list's "(modifié)" markers.</summary>
    Task<IReadOnlySet<string>> CustomisedLooksAsync();
}
