namespace StashLens.Recognition;

/// <summary>A published release: its version, download URL, and the package's SHA-256
/// and size in bytes.</summary>
public sealed record AppRelease(string Version, string Url, string Sha256, long Bytes);

/// <summary>An installed release: its version, install directory, and the SHA-256 of its
/// executable and of its package.</summary>
public sealed record InstalledRelease(string Version, string Directory,
    string ExeSha256, string PackageSha256);
