namespace PRIVIVIK;

/// Identity evidence for the owner of an HTTPSYS_SITE_URL_PREFIX.
public struct HttpSysOwner {
    /// <summary>
    /// A default instance has Pid 0 and a null Image.
    /// </summary>
    public int Pid;
    /// Owner executable image path; null if it could not be determined.
    public string Image;
}

public enum ImageTrustState {
    Unknown, Unsigned, UntrustedSignature, NotPinned, Verified
}
