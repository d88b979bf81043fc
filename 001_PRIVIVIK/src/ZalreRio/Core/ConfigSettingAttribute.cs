namespace ZalreRio.Core;

/// <summary>Describes one configurable setting property for the settings UI.</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class ConfigSettingAttribute : Attribute
{
    /// <summary>The category the setting is grouped under.</summary>
    public string Category { get; set; }
    /// <summary>The tier the setting belongs to.</summary>
    public SettingTier Tier { get; set; }
    /// <summary>A short human description of the setting.</summary>
    public string Description { get; set; }
    /// <summary>Fixed choices offered for the setting.</summary>
    public string[] Options { get; set; }
    /// <summary>A type the choices are taken from.</summary>
    public Type OptionsFrom { get; set; }
    /// <summary>Whether a change takes effect only after a restart.</summary>
    public bool RequiresRestart { get; set; }
    /// <summary>Lower bound for numeric settings; NaN when unbounded.</summary>
    public double Min { get; set; } = double.NaN;
    /// <summary>Upper bound for numeric settings; NaN when unbounded.</summary>
    public double Max { get; set; } = double.NaN;
    /// <summary>Step for numeric settings; NaN when unset.</summary>
    public double Step { get; set; } = double.NaN;
}
