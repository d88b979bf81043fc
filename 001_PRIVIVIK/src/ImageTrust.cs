using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PRIVIVIK;

/// <summary>
/// How far this app's OWN signing trust reaches. See <see cref="ImageTrust"/> for the
/// detection mechanics and <see cref="ImageTrust.PinnedThumbprintSha256"/> for the pinned signer.
/// </summary>
public sealed class ImageTrustResult
{
	/// <summary>The trust verdict for the evaluated image.</summary>
	public ImageTrustState State { get; internal set; }

	/// <summary>
	/// SHA-256 of the signing certificate, upper-case hex, when available. Diagnostic
	/// detail only - never shown as the user's primary signal.
	/// </summary>
	public string? ThumbprintSha256 { get; internal set; }

	/// <summary>Signer subject line, when a certificate was readable - diagnostics only.</summary>
	public string? Subject { get; internal set; }

	/// <summary>
	/// True when the image is trusted and signed by the pinned certificate. User surfaces
	/// use <see cref="Summary"/> instead of trust-chain jargon.
	/// </summary>
	public bool IsVerified => State == ImageTrustState.Verified;

	/// <summary>
	/// One user-facing line for the image's code signing (Settings About, update strips).
	/// </summary>
	public string Summary => State switch
	{
		ImageTrustState.Verified => "verified",
		ImageTrustState.NotPinned => "signed by another publisher",
		ImageTrustState.UntrustedSignature => "signature not trusted",
		ImageTrustState.Unsigned => "unsigned",
		_ => "unknown",
	};
}

/// <summary>
/// The Shell's own code-signing trust axis, and the trust primitives the companion layer
/// shares.
/// <para>
/// <b>Pinned signer.</b> <see cref="PinnedThumbprintSha256"/> is the SHA-256 of this
/// project's code-signing certificate. ROTATION: a new certificate means every integrity
/// gate rejects the new build until every pinned copy is updated - change them together.
/// </para>
/// <para>
/// <b>WinVerifyTrust.</b> The trust check is backed by <c>WinVerifyTrust</c> with
/// <c>WTD_REVOKE_NONE</c>. An image is <see cref="ImageTrustState.Verified"/> only when the
/// OS trusts its signature AND its signer matches the pin; a trusted signature by another
/// certificate is <see cref="ImageTrustState.NotPinned"/>.
/// </para>
/// </summary>
public static class ImageTrust
{
	/// <summary>SHA-256 thumbprint of the pinned code-signing certificate. Rotation: change this and every other pinned copy together.</summary>
	public const string PinnedThumbprintSha256 = "C934BA3E5CF720F591E93591A04FE727A303D64EF2F60E1D21A24114744C266E";

	/// <summary>
	/// The lock makes concurrent first calls evaluate the image only once.
	/// </summary>
	static readonly object _selfLock = new();
	static ImageTrustResult? _self;

	/// <summary>
	/// Trust state of the Shell's own running image, evaluated once per process and cached
	/// (the Shell image does not change under a running process). Drives the Settings About
	/// panel and the update-strip presentation.
	/// </summary>
	public static ImageTrustResult EvaluateSelf()
	{
		lock (_selfLock)
		{
			// Any cached result is returned, Unknown included, so a failed first evaluation is not
			// retried in this process.
			if (_self != null) return _self;
			_self = Evaluate(ResolveSelfPath());
			return _self;
		}
	}

    /// <summary>The Shell's own running path: the assembly location, else the process main module.</summary>
	static string? ResolveSelfPath()
	{
		try
		{
			var asm = typeof(ImageTrust).Assembly.Location;
			if (!string.IsNullOrEmpty(asm)) return asm;
		}
		catch
		{
			// self-contained single-file publish can report empty Location
		}

		try
		{
			using var proc = System.Diagnostics.Process.GetCurrentProcess();
			// MainModule can be null; a null path then makes Evaluate return Unknown.
			return proc.MainModule?.FileName;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>Evaluate any image's trust state.</summary>
	public static ImageTrustResult Evaluate(string? imagePath)
	{
		// Unknown covers a blank path, a missing file and any unexpected exception below.
		var result = new ImageTrustResult { State = ImageTrustState.Unknown };
		if (string.IsNullOrEmpty(imagePath)) return result;
		try
		{
			if (!File.Exists(imagePath)) return result;

			// Certificate first: an unsigned artifact has no file certificate at all, which
			// WinVerifyTrust cannot distinguish from "signed but untrusted".
			string? thumbprint;
			string subject;
			try
			{
				// CreateFromSignedFile throws when the file has no signature. Every failure here,
				// including an unreadable file, is reported as Unsigned.
				using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(imagePath));
				thumbprint = signer.GetCertHashString(HashAlgorithmName.SHA256);
				subject = signer.Subject;
			}
			catch
			{
				result.State = ImageTrustState.Unsigned;
				return result;
			}
			result.ThumbprintSha256 = thumbprint;
			result.Subject = subject;

			// The OS verdict is checked before the pin. A signature with the pinned thumbprint
			// that the OS does not trust is UntrustedSignature, never Verified.
			if (!IsTrusted(imagePath))
			{
				result.State = ImageTrustState.UntrustedSignature;
				return result;
			}

			result.State = HexEquals(thumbprint, PinnedThumbprintSha256)
				? ImageTrustState.Verified
				: ImageTrustState.NotPinned;
			return result;
		}
		catch
		{
			// A fresh result is returned so that no thumbprint or subject already copied travels
			// with an Unknown state.
			return new ImageTrustResult { State = ImageTrustState.Unknown };
		}
	}

    /// <summary>
    /// Case-insensitive comparison of two thumbprint hex digests (certificate thumbprints
    /// may carry colons, spaces or differing case), over ASCII hex digits only. Not a
    /// secret comparison - both values are public certificate facts.
    /// </summary>
	static bool HexEquals(string? a, string b)
	{
		string normalizedA = NormalizeHex(a);
		string normalizedB = NormalizeHex(b);
		// An empty normalized first value never matches, so a missing thumbprint cannot equal the
		// pin.
		return normalizedA.Length > 0 && string.Equals(normalizedA, normalizedB, StringComparison.Ordinal);
	}

	/// <summary>Keep ASCII hex digits only, uppercased - GetCertHashString casing is not a contract.</summary>
	static string NormalizeHex(string? value)
	{
		if (string.IsNullOrEmpty(value)) return string.Empty;
		var hex = new char[value.Length];
		var n = 0;
		foreach (var ch in value)
		{
			bool digit = ch is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
			// Non-hex characters are dropped, not rejected. "c9:34 ba" normalizes to "C934BA", so
			// "AB:CD" equals "abcd".
			if (digit) hex[n++] = char.ToUpperInvariant(ch);
		}
		return new string(hex, 0, n);
	}

	// WinTrust action GUID for Authenticode generic verification.
	static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");	// WINTRUST_ACTION_GENERIC_VERIFY_V2

	/// <summary>
	/// Authenticode trust of a signed file: the OS trust provider verdict with revocation
	/// checks off and UI off (safe for background enumeration). Independent of
	/// <see cref="PinnedThumbprintSha256"/> (callers combine the two into
	/// <see cref="ImageTrustState"/>).
	/// </summary>
	static bool IsTrusted(string filePath)
	{
		IntPtr fileInfo = IntPtr.Zero;
		try
		{
			var fi = new WINTRUST_FILE_INFO
			{
				cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
				pcwszFilePath = filePath,
				hFile = IntPtr.Zero,
				pgKnownSubject = IntPtr.Zero,
			};
			// The file info goes to unmanaged memory because WINTRUST_DATA holds only a pointer to
			// it. It is freed in the outer finally, after both calls.
			fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
			Marshal.StructureToPtr(fi, fileInfo, false);

			var data = new WINTRUST_DATA
			{
				cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
				pPolicyCallbackData = IntPtr.Zero,
				pSIPClientData = IntPtr.Zero,
				dwUIChoice = WTD_UI_NONE,
				fdwRevocationChecks = WTD_REVOKE_NONE,
				dwUnionChoice = WTD_CHOICE_FILE,
				pFile = fileInfo,
				dwStateAction = WTD_STATEACTION_VERIFY,
				hWVTStateData = IntPtr.Zero,
				pwszURLReference = IntPtr.Zero,
				dwProvFlags = 0,
				dwUIContext = 0,
				pSignatureSettings = IntPtr.Zero,
			};

			IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
			try
			{
				Marshal.StructureToPtr(data, dataPtr, false);
				// A return of zero is the only trusted verdict; any other code reads as untrusted.
				// hwnd zero means no owner window.
				int result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, dataPtr);

				// Required close: releases the state data WinVerifyTrust opened (documented
				// cleanup contract - verify and close are one transaction).
				data = (WINTRUST_DATA)Marshal.PtrToStructure(dataPtr, typeof(WINTRUST_DATA))!;
				// The struct is read back first so that the hWVTStateData filled in by the verify
				// call is passed to the close call.
				data.dwStateAction = WTD_STATEACTION_CLOSE;
				Marshal.StructureToPtr(data, dataPtr, false);
				_ = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, dataPtr);

				// The verdict comes from the verify call; the close call's return is ignored.
				return result == 0;
			}
			finally
			{
				Marshal.FreeHGlobal(dataPtr);
			}
		}
		catch
		{
			// A marshaling or P/Invoke failure reads as untrusted, never as trusted.
			return false;
		}
		finally
		{
			if (fileInfo != IntPtr.Zero) Marshal.FreeHGlobal(fileInfo);
		}
	}

	/// <summary>
	/// Field order and types must match the native layout. IntPtr fields keep pointer-sized slots
	/// on both 32- and 64-bit.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct WINTRUST_DATA
	{
		public uint cbStruct;
		public IntPtr pPolicyCallbackData;
		public IntPtr pSIPClientData;
		public uint dwUIChoice;
		public uint fdwRevocationChecks;
		public uint dwUnionChoice;
		public IntPtr pFile;	// WINTRUST_FILE_INFO*
		public uint dwStateAction;
		public IntPtr hWVTStateData;
		public IntPtr pwszURLReference;
		public uint dwProvFlags;
		public uint dwUIContext;
		public IntPtr pSignatureSettings;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct WINTRUST_FILE_INFO
	{
		public uint cbStruct;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pcwszFilePath;
		public IntPtr hFile;
		public IntPtr pgKnownSubject;
	}

	const uint WTD_UI_NONE = 2u;		// no UI from background enumeration
	const uint WTD_REVOKE_NONE = 0u;	// no CRL fetch (offline / no stall)
	const uint WTD_CHOICE_FILE = 1u;
	const uint WTD_STATEACTION_VERIFY = 1u;
	const uint WTD_STATEACTION_CLOSE = 2u;

	/// <summary>
	/// LPStruct passes the Guid by pointer, as the native signature takes it.
	/// </summary>
	[DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);
}
