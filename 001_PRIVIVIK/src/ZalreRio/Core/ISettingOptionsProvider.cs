/*
 * Declares an options, acceptance and default contract, plus three setting tiers.
 */
namespace ZalreRio.Core;

public interface ISettingOptionsProvider
{
    string[] Options();
    bool Accepts(string value);
    string Default { get; }
}

public enum SettingTier
{
    Basic,
    Advanced,
    Dangerous,
}
