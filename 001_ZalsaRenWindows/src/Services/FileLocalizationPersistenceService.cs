/*
 * Stores the user's chosen language in language.settings.json, in a ZalsaRen folder under the
 * user's local application data, as a small JSON object with a Language property. Loading returns
 * null when the file is missing, blank, unreadable or not valid JSON, so the caller falls back to
 * its own default. Saving overwrites the whole file and ignores any failure.
 */
using Microsoft.Extensions.Configuration;
using ZalsaRen.Library.Models;
using System;
using System.IO;
using System.Text.Json;

namespace ZalsaRen.Windows.Services
{
    /// <summary>
    /// Persists the selected language to its own JSON file in LocalApplicationData.
    /// </summary>
    public class FileLocalizationPersistenceService : ILocalizationPersistenceService
    {
        private readonly string _filePath;

        public FileLocalizationPersistenceService(IConfiguration configuration)
        {
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var baseFolder = Path.Combine(localAppDataPath, "ZalsaRen");
            try
            {
                // A failure to create the folder is ignored here; it later shows up only as a null
                // load or a save that does nothing.
                if (!Directory.Exists(baseFolder)) Directory.CreateDirectory(baseFolder);
            }
            catch (Exception) { }
            _filePath = Path.Combine(baseFolder, "language.settings.json");
        }

        public Language? LoadLanguage()
        {
            try
            {
                if (!File.Exists(_filePath)) return null;
                var json = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(json)) return null;
                var doc = JsonSerializer.Deserialize<LanguageDocument>(json);
                return doc != null ? doc.Language : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void SaveLanguage(Language lang)
        {
            try
            {
                var doc = new LanguageDocument { Language = lang };
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(doc, options);
                File.WriteAllText(_filePath, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Wrapper that makes the file hold an object with a Language property rather than a bare
        /// value.
        /// </summary>
        private class LanguageDocument
        {
            public Language Language { get; set; }
        }
    }
}
