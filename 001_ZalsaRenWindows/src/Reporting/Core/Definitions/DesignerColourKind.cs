namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// How a colour slot's stored value relates to the school colours — the
/// property-list colour control shows the Follows swatch for every kind but
/// Fixed.
/// </summary>
public enum DesignerColourKind
{
    /// <summary>No sentinel: the template's own colour is stored.</summary>
    Default,

    /// <summary>The school brand pair — primary / secondary.</summary>
    Brand,

    /// <summary>A fixed colour of its own.</summary>
    Fixed,

    /// <summary>No fill at all; additionally offered for a background.</summary>
    None,
}
