/*
 * Lets XAML reference a localization key by name and returns a dynamic resource reference to it,
 * so the bound property updates whenever LocalizationService swaps the merged dictionary.
 */
using System.Windows;
using System.Windows.Markup;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// <c>{loc:Localize foo.bar}</c> — markup extension that returns a dynamic reference to a localization
/// resource. Behaves like an inlined <c>{DynamicResource key}</c>.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public class LocalizeExtension : MarkupExtension
{
    public LocalizeExtension()
    {
    }

    public LocalizeExtension(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string? Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // With no key the property keeps its default value instead of getting a broken reference.
        if (string.IsNullOrEmpty(Key)) return DependencyProperty.UnsetValue;

        var dynRes = new DynamicResourceExtension(Key);
        return dynRes.ProvideValue(serviceProvider);
    }
}
