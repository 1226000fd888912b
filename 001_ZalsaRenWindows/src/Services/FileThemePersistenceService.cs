/*
 * Keeps user preferences in a single user.settings.json file. These cover dark mode, colour swatch
 * names for the light and dark themes, the last export and import folders, card sheet orientation
 * per card shape, and print preferences per report type. Every Save method reads the whole file,
 * changes one property and writes everything back, so the other preferences survive. Every Load
 * reads the file afresh, so nothing is cached between calls. All public methods catch every
 * exception: loads then return null and saves leave the file as it was.
 */
using Microsoft.Extensions.Configuration;
using ZalsaRen.Library.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZalsaRen.Windows.Services
{
    /// <summary>
    /// Persists theme and user preferences to a JSON file. The folder is read from
    /// configuration (UserSettings:Folder), falling back to LocalApplicationData.
    /// </summary>
    public class FileThemePersistenceService : IThemePersistenceService
    {
        private readonly string _filePath;

        public FileThemePersistenceService(IConfiguration configuration)
        {
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A non-empty UserSettings:Folder entry replaces the default folder; a null
            // configuration or an empty entry falls back to LocalApplicationData.
            var configFolder = configuration?["UserSettings:Folder"];
            var baseFolder = !string.IsNullOrEmpty(configFolder)
                ? configFolder
                : Path.Combine(localAppDataPath, "ZalsaRen");
            try
            {
                if (!Directory.Exists(baseFolder))
                    Directory.CreateDirectory(baseFolder);
            }
            catch (Exception) { }

            _filePath = Path.Combine(baseFolder, "user.settings.json");
        }

        /// <summary>
        /// Returns false, not null, when the file is missing or blank, because a fresh UserSettings
        /// has IsDarkMode false; null comes only from a read or parse failure.
        /// </summary>
        public bool? LoadIsDarkMode()
        {
            try { return LoadSettings().IsDarkMode; }
            catch (Exception) { return null; }
        }

        public void SaveIsDarkMode(bool isDarkMode)
        {
            try
            {
                // If the existing file is malformed, LoadSettings throws before anything is
                // written, so the new value is dropped and the file is left untouched.
                var settings = LoadSettings();
                settings.IsDarkMode = isDarkMode;
                WriteSettings(settings);
            }
            catch (Exception) { }
        }

        public string LoadLastPdfExportFolder()
        {
            try { return LoadSettings().LastPdfExportFolder; }
            catch (Exception) { return null; }
        }

        public void SaveLastPdfExportFolder(string folderPath)
        {
            try
            {
                var settings = LoadSettings();
                settings.LastPdfExportFolder = folderPath;
                WriteSettings(settings);
            }
            catch (Exception) { }
        }

        public string LoadLastStudentImportFolder()
        {
            try { return LoadSettings().LastStudentImportFolder; }
            catch (Exception) { return null; }
        }

        public void SaveLastStudentImportFolder(string folderPath)
        {
            try
            {
                var settings = LoadSettings();
                settings.LastStudentImportFolder = folderPath;
                WriteSettings(settings);
            }
            catch (Exception) { }
        }

        public string LoadPrimarySwatchName()
        {
            try { return LoadSettings().PrimarySwatchName; }
            catch (Exception) { return null; }
        }

        public void SavePrimarySwatchName(string swatchName)
        {
            try
            {
                var settings = LoadSettings();
                settings.PrimarySwatchName = swatchName;
                WriteSettings(settings);
            }
            catch (Exception) { }
        }

        public string LoadSecondarySwatchName()
        {
            try { return LoadSettings().SecondarySwatchName; }
            catch (Exception) { return null; }
        }

        public void SaveSecondarySwatchName(string swatchName)
        {
            try
            {
                var settings = LoadSettings();
                settings.SecondarySwatchName = swatchName;
                WriteSettings(settings);
            }
            catch (Exception) { }
        }

        public string LoadPrimaryDarkSwatchName()
        {
            try { return LoadSettings().PrimaryDarkSwatchName; }
            catch (Exception) { return null; }
        }

        public void SavePrimaryDarkSwatchName(string swatchName)
        {
            try
            {
                var settings = LoadSettings();
                settings.PrimaryDarkSwatchName = swatchName;
                WriteSettings(settings);
            }
            catch (Exception) { }
        }

        public string LoadSecondaryDarkSwatchName()
        {
            try { return LoadSettings().SecondaryDarkSwatchName; }
            catch (Exception) { return null; }
        }

        public void SaveSecondaryDarkSwatchName(string swatchName)
        {
            try
            {
                var settings = LoadSettings();
                settings.SecondaryDarkSwatchName = swatchName;
                WriteSettings(settings);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The lookup ignores case, so a shape saved as "Square" is found for "square". Returns
        /// null when no orientation was ever saved for that shape or the file has no orientation
        /// section.
        /// </summary>
        public string LoadCardSheetOrientation(string cardShape)
        {
            try
            {
                var dictionary = LoadSettings().CardSheetOrientations;
                return dictionary?.GetValueOrDefault(cardShape);
            }
            catch (Exception) { return null; }
        }

        public void SaveCardSheetOrientation(string cardShape, string orientation)
        {
            try
            {
                var settings = LoadSettings();
                // LoadSettings has already rebuilt any existing dictionary with a case-insensitive
                // comparer, so this creates a new one only when the file had none.
                settings.CardSheetOrientations ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                settings.CardSheetOrientations[cardShape] = orientation;
                WriteSettings(settings);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null when no preference is stored for the report type; keys match regardless of
        /// case, as for card orientations.
        /// </summary>
        public PrintPreference LoadPrintPreference(string reportType)
        {
            try
            {
                var dict = LoadSettings().PrintPreferences;
                return dict?.GetValueOrDefault(reportType);
            }
            catch (Exception) { return null; }
        }

        public void SavePrintPreference(string reportType, PrintPreference preference)
        {
            try
            {
                var settings = LoadSettings();
                settings.PrintPreferences ??= new Dictionary<string, PrintPreference>(StringComparer.OrdinalIgnoreCase);
                // Assigning replaces any earlier preference for the same report type, including
                // one whose key differs only in case.
                settings.PrintPreferences[reportType] = preference;
                WriteSettings(settings);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A missing file, blank content or a JSON null gives default settings. Malformed JSON
        /// throws, and the public methods catch that exception.
        /// </summary>
        private UserSettings LoadSettings()
        {
            if (!File.Exists(_filePath))
                return new UserSettings();

            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json))
                return new UserSettings();

            var doc = JsonSerializer.Deserialize<UserSettings>(json) ?? new UserSettings();
            doc.CardSheetOrientations = Insensitive(doc.CardSheetOrientations);
            doc.PrintPreferences = Insensitive(doc.PrintPreferences);
            return doc;
        }

        // Deserialized dictionaries lose their comparer; hand-edited JSON need not preserve
        // the case the app writes, so keys are looked up case-insensitively.
        private static Dictionary<string, T> Insensitive<T>(Dictionary<string, T> source)
            => source == null ? null : new Dictionary<string, T>(source, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaces the whole file with indented JSON holding every property, including ones the
        /// caller did not change.
        /// </summary>
        private void WriteSettings(UserSettings settings)
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(settings, options);
            File.WriteAllText(_filePath, json);
        }

        /// <summary>
        /// Mirrors the JSON file, whose keys are these property names, so renaming a property
        /// leaves values already saved under the old name unread.
        /// </summary>
        private class UserSettings
        {
            public bool IsDarkMode { get; set; }
            public string LastPdfExportFolder { get; set; }
            public string LastStudentImportFolder { get; set; }
            public string PrimarySwatchName { get; set; }
            public string SecondarySwatchName { get; set; }
            public string PrimaryDarkSwatchName { get; set; }
            public string SecondaryDarkSwatchName { get; set; }
            public Dictionary<string, string> CardSheetOrientations { get; set; }
            public Dictionary<string, PrintPreference> PrintPreferences { get; set; }
        }
    }
}
