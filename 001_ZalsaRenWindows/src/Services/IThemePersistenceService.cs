/*
 * Pairs of load and save calls for user preferences. They cover dark mode, four colour swatch
 * names, the last PDF-export and student-import folders, card-sheet orientation for each card
 * shape, and the print preference for each report type. Each Save takes the value its matching
 * Load returns, as a string except for dark mode and print preferences.
 */
namespace ZalsaRen.Windows.Services;

/// <summary>
/// Persistence operations for theme preferences.
/// </summary>
public interface IThemePersistenceService
{
    /// <summary>
    /// Null means no mode has been stored, which leaves the choice to the caller.
    /// </summary>
    bool? LoadIsDarkMode();
    void SaveIsDarkMode(bool isDarkMode);

    /// <summary>
    /// Most recent PDF output folder — the export's default.
    /// </summary>
    string LoadLastPdfExportFolder();
    /// <summary>
    /// Stores the folder that LoadLastPdfExportFolder offers as the next export's default.
    /// </summary>
    void SaveLastPdfExportFolder(string folderPath);

    /// <summary>
    /// Folder of the last <c>.xlsx</c>/<c>.xls</c> the user picked for student
    /// list import.
    /// </summary>
    string LoadLastStudentImportFolder();
    /// <summary>
    /// Stores the folder that LoadLastStudentImportFolder returns for the next import.
    /// </summary>
    void SaveLastStudentImportFolder(string folderPath);

    /// <summary>
    /// Primary color swatch name (for example, "indigo").
    /// </summary>
    string LoadPrimarySwatchName();

    void SavePrimarySwatchName(string swatchName);

    /// <summary>
    /// Secondary color swatch name (for example, "lightgreen").
    /// </summary>
    string LoadSecondarySwatchName();

    void SaveSecondarySwatchName(string swatchName);

    /// <summary>
    /// Primary dark color swatch name (for example, "indigo").
    /// </summary>
    string LoadPrimaryDarkSwatchName();

    void SavePrimaryDarkSwatchName(string swatchName);

    /// <summary>
    /// Secondary dark color swatch name (for example, "lime").
    /// </summary>
    string LoadSecondaryDarkSwatchName();

    void SaveSecondaryDarkSwatchName(string swatchName);

    /// <summary>
    /// The class-card sheets' orientation for one shape.
    /// </summary>
    string LoadCardSheetOrientation(string cardShape);

    /// <summary>
    /// Keyed by cardShape, so each card shape keeps its own orientation.
    /// </summary>
    void SaveCardSheetOrientation(string cardShape, string orientation);

    /// <summary>Where one report's preview sends its print button, and the
    /// remembered destination/settings.</summary>
    PrintPreference LoadPrintPreference(string reportType);

    /// <summary>
    /// Keyed by report type, so each report remembers its own print destination and settings.
    /// </summary>
    void SavePrintPreference(string reportType, PrintPreference preference);
}
