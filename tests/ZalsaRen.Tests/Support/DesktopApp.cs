/*
 * Test support for the desktop's jobs. AddApplicationServices cannot run here (it names window and page
 * types, so compiling it loads WPF, which this machine lacks); a desktop class is built over
 * LocalSchool's container, which holds the library part of that container. The view models' commands go
 * through WPF's CommandManager, so Run calls the method a command wraps. LocalizationService reads WPF's
 * application resources, so a view model gets Untranslated, which gives each text's English fallback.
 */
using System.Reflection;
using ZalsaRen.Library.Models;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Tests.Support;

public static class DesktopApp
{
    /// <summary>Calls the (usually private) method behind a view model's command and awaits it.</summary>
    public static async Task Run(object viewModel, string method, params object?[] args)
    {
        var body = viewModel.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(viewModel.GetType().Name, method);
        if (body.Invoke(viewModel, args) is Task task) await task;
    }

    /// <summary>Waits (at most ten seconds) for what a view model's constructor started, such as its first load.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10_000) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    public sealed class Untranslated : ILocalizationService
    {
        public Language CurrentLanguage => Language.En;
        public IReadOnlyList<Language> AvailableLanguages => [Language.En];
        public event EventHandler<Language>? LanguageChanged { add { } remove { } }
        public Task SetLanguageAsync(Language language) => Task.CompletedTask;
        public Task ToggleAsync() => Task.CompletedTask;
        public Task<Language> LoadPersistedLanguageAsync() => Task.FromResult(Language.En);
        public string Translate(string key, string? fallback = null) => fallback ?? key;
    }
}
