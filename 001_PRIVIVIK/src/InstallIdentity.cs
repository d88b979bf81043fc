using System.Security.Cryptography;
using System.Text;

namespace PRIVIVIK;

/// <summary>
/// A stable key for one MusicBee install: short, process-neutral, and identical from the
/// Shell, its child processes, and the plugin.
/// <para>
/// It yields the key that composes the install-scoped OS names. With two installs on one
/// machine a global Hub-alive mutex is a lie in both directions; keying per install makes
/// the Shell's adoption decision install-accurate.
/// </para>
/// </summary>
public static class InstallIdentity
{
	/// <summary>
	/// Resolves a start directory to the MusicBee install root: the directory itself when
	/// it holds <c>MusicBee.exe</c>, else its parent when that does, else null (also when
	/// unset or unresolvable).
	/// <para>
	/// Normalizing once on both sides is what keeps producer and consumer agreeing on
	/// everything derived from the directory, such as the install key.
	/// </para>
	/// </summary>
	public static string? ResolveMusicBeeRoot(string? startDirectory)
	{
		if (string.IsNullOrWhiteSpace(startDirectory))
			return null;
		string full;
		try
		{
			// A relative start directory resolves against the process's current directory.
			full = Path.GetFullPath(startDirectory);
		}
		catch
		{
			return null;
		}
		if (HasMusicBee(full))
			return full;
		string? parent;
		try
		{
			// The trailing separator is trimmed so GetDirectoryName returns the real parent:
			// C:\MB\Plugins\ gives C:\MB. Only one level up is ever checked.
			parent = Path.GetDirectoryName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
		}
		catch
		{
			return null;
		}
		return HasMusicBee(parent) ? parent : null;
	}

	static bool HasMusicBee(string? directory)
	{
		if (string.IsNullOrEmpty(directory))
			return false;
		try
		{
			return File.Exists(Path.Combine(directory, "MusicBee.exe"));
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// 32 bits of a SHA-256 of the normalized path, lower-case hex (8 chars): enough to
	/// disambiguate installs on one machine while keeping object names short.
	/// </summary>
	public static string ForDirectory(string directory)
	{
		var normalized = Normalize(directory);
		if (normalized.Length == 0)
			return "unknown";

		using var sha = SHA256.Create();
		// Hashing the normalized form makes C:/MB/ and c:\mb give the same key.
		var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
		var sb = new StringBuilder(8);
		// Four bytes become eight lower-case hex characters, all within what HubPresence.Key
		// accepts.
		for (var i = 0; i < 4; i++)
			sb.Append(bytes[i].ToString("x2"));
		return sb.ToString();
	}

	/// <summary>
	/// The key for the install containing <paramref name="startDirectory"/> (see
	/// <see cref="ResolveMusicBeeRoot"/>); falls back to the start directory itself.
	/// </summary>
	public static string ForInstallContaining(string startDirectory)
		=> ForDirectory(ResolveMusicBeeRoot(startDirectory) ?? startDirectory);

	/// <summary>
	/// Trimmed, backslash-separated, without trailing separators, lower-case: spellings of
	/// the same path hash equal. Exposed for the contract suite.
	/// </summary>
	public static string Normalize(string directory)
	{
		if (string.IsNullOrWhiteSpace(directory))
			return string.Empty;

		// Only case, slash direction, outer whitespace and trailing backslashes are unified.
		// Relative segments and short names hash differently.
		return directory
			.Trim()
			.Replace('/', '\\')
			.TrimEnd('\\')
			.ToLowerInvariant();
	}
}
