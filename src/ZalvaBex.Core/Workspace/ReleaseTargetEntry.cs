namespace ZalvaBex.Workspace;

/// <summary>
/// One platform's entry inside a release-manifest version block: the platform's
/// version, the download <c>Url</c> and the file's <c>Sha256</c> checksum.
/// </summary>
public sealed record ReleaseTargetEntry(string Version, string Url, string Sha256);
