namespace SoldaFen.Contracts;

/// <summary>
/// 文件夹包应用本机无最终态 <c>version-lock.json</c> 时，从 <c>app-source-metadata.json</c> 读取的版本描述。
/// </summary>
public sealed record AppFolderReleaseDescriptor(
    string AppKey,
    string Version,
    int Channel,
    int LicenseMode,
    string EntryExecutable,
    string PackageObjectKey,
    long Size,
    string Sha256,
    string MinLauncherVersion,
    string? ReleaseNotes);
