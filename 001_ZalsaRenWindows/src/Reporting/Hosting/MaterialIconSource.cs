/*
 * Supplies icon path data by name to the report editor from Material Design's icon catalogue,
 * reached by reflection on a factory type in the PackIcon assembly. The catalogue is loaded once
 * on first use and cached. If the factory or its method is missing or fails, the catalogue is
 * empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using MaterialDesignThemes.Wpf;
using ZalsaRen.Windows.Reporting.Core.Layout;

namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>
/// The editor's icon source: Material Design's own catalog. <c>PackIconDataFactory.Create()</c> is invoked
/// once by reflection and the names → path data are cached. Internal API, so it is guarded: should a future
/// Material Design version drop the entry point, the catalog is simply empty.
/// </summary>
public sealed class MaterialIconSource : IIconSource
{
    /// <summary>
    /// ExecutionAndPublication runs Load at most once, even when several threads ask first.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<string, string>> _icons =
        new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Unknown names return null.
    /// </summary>
    public string GetPathData(string name) =>
        _icons.Value.TryGetValue(name, out var path) ? path : null;

    /// <summary>Every catalogued name (case-insensitive), for the editor's icon list and round-trip tests.</summary>
    public System.Collections.Generic.IEnumerable<string> Names => _icons.Value.Keys;

    private static IReadOnlyDictionary<string, string> Load()
    {
        try
        {
            var factory = typeof(PackIcon).Assembly.GetType("MaterialDesignThemes.Wpf.PackIconDataFactory");
            object created = factory?.GetMethod("Create", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                                    ?.Invoke(null, null);
            if (created is IDictionary dictionary)
            {
                // Names match regardless of case.
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (DictionaryEntry entry in dictionary)
                    if (entry.Value is string data) result[entry.Key.ToString()] = data;
                return result;
            }
        }
        catch (Exception)
        {
            // Internal API drifted; the catalog stays empty (no crash on load).
        }
        // Reached when the factory is missing, returns no dictionary or throws, so callers never
        // see an exception.
        return new Dictionary<string, string>();
    }
}
