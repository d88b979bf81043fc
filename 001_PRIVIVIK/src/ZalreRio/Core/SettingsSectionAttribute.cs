namespace ZalreRio.Core;

/// <summary>Marks a class as a section of the settings model.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class SettingsSectionAttribute : Attribute
{
}
