using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using SoldaFen.Infrastructure.Distribution;

namespace SoldaFen.Client.Services;

internal static class ClientInstallation
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so only a client running in this
    /// session is detected.
    /// </summary>
    private const string RunningMutex = "Local\\SoldaFen.Client.Running";
    private static string ProfileData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaFen");
    public static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SoldaFen");
    public static string DataRoot => Path.Combine(ProfileData, "SoldaFenData");
    public static string DefaultAppsDirectory => Path.Combine(InstallRoot, "Apps");
    private static string LayoutStamp => Path.Combine(InstallRoot, ".soldafen-layout");
    private static string ProfileExecutable => Path.Combine(InstallRoot, "SoldaFen.Client.exe");
    /// <summary>
    /// A setup launch is recognised only by the executable's file-name prefix, ignoring case.
    /// </summary>
    public static bool IsSetupLaunch => Path.GetFileName(Environment.ProcessPath ?? "").StartsWith("SoldaFen-Setup", StringComparison.OrdinalIgnoreCase);
    public static bool IsPackageLaunch => File.Exists(Path.Combine(AppContext.BaseDirectory, "AppxManifest.xml"));
    public static bool IsProfileCopy =>
        string.Equals(Normalize(AppContext.BaseDirectory), Normalize(InstallRoot), StringComparison.OrdinalIgnoreCase);

    public static bool IsClientRunning()
    {
        // This only probes for the mutex and never creates it. Disposing the opened handle does
        // not affect the process that owns it.
        if (!global::System.Threading.Mutex.TryOpenExisting(RunningMutex, out var mutex))
        {
            return false;
        }
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Any difference between the stamp and the assembly version forces a full redeploy. A missing
    /// executable or a missing stamp does too.
    /// </summary>
    public static bool NeedsDeploy() =>
        !File.Exists(ProfileExecutable) || !File.Exists(LayoutStamp) || !string.Equals(File.ReadAllText(LayoutStamp).Trim(), LayoutVersion, StringComparison.Ordinal);

    public static void DeployFromPackage()
    {
        if (!IsPackageLaunch)
        {
            return;
        }
        var package = AppContext.BaseDirectory;
        var profile = new DirectoryInfo(InstallRoot);
        // Stops when the folder is a junction or symbolic link, so files are never written to
        // wherever the link points.
        if (profile.Exists && profile.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("The SoldaFen folder cannot be a link.");
        }
        Directory.CreateDirectory(InstallRoot);
        Directory.CreateDirectory(DefaultAppsDirectory);
        // The folders are created before this check, so Apps exists even when nothing is copied.
        if (!NeedsDeploy())
        {
            return;
        }
        foreach (var file in Directory.EnumerateFiles(package, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(package, file);
            // The manifest is left out of the profile folder. If it were copied, the profile copy
            // would itself satisfy IsPackageLaunch.
            if (relative.Equals("AppxManifest.xml", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith($"PackageAssets{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var destination = Path.Combine(InstallRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
        // The stamp is written only after every file is copied. An interrupted copy therefore
        // leaves no matching stamp, and the next launch deploys again.
        File.WriteAllText(LayoutStamp, LayoutVersion);
    }

    public static void InstallSetup(string apiBaseUrl, IProgress<double>? progress = null)
    {
        var source = Path.GetDirectoryName(Environment.ProcessPath) ?? throw new IOException("The setup program could not locate its own file.");
        var profile = new DirectoryInfo(InstallRoot);
        if (profile.Exists && profile.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("The SoldaFen folder cannot be a link.");
        }
        Directory.CreateDirectory(InstallRoot);
        Directory.CreateDirectory(DefaultAppsDirectory);
        var executable = Environment.ProcessPath ?? throw new IOException("The setup program could not locate its own file.");
        // No SoldaFen.Client.dll beside the setup program means a single-file build, so the setup
        // file itself becomes the client executable.
        if (!File.Exists(Path.Combine(source, "SoldaFen.Client.dll")))
        {
            CopyWithProgress(executable, ProfileExecutable, progress);
            FinishInstall(apiBaseUrl);
            return;
        }
        // Setup program files are excluded so they are not installed into the profile folder.
        var payload = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
            .Where(file => !Path.GetFileName(file).StartsWith("SoldaFen-Setup", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var totalBytes = payload.Sum(file => new FileInfo(file).Length);
        long copiedBytes = 0;
        foreach (var file in payload)
        {
            var relative = Path.GetRelativePath(source, file);
            if (relative.StartsWith($"Apps{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var destination = Path.Combine(InstallRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
            copiedBytes += new FileInfo(file).Length;
            // Avoids dividing by zero when every file is empty.
            if (totalBytes > 0)
            {
                progress?.Report((double)copiedBytes / totalBytes);
            }
        }
        FinishInstall(apiBaseUrl);
    }

    public static string ContentDirectory()
    {
        if (HasStarlight(AppContext.BaseDirectory))
        {
            return AppContext.BaseDirectory;
        }
        var executableDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(executableDirectory) && HasStarlight(executableDirectory))
        {
            return executableDirectory;
        }
        // Single-file builds extract content under %TEMP%\.net. For a match at
        // ...\X\Assets\Starlight, the content root is two levels up: ...\X.
        var temporaryRoot = Path.Combine(Path.GetTempPath(), ".net");
        if (Directory.Exists(temporaryRoot))
        {
            var assets = Directory.EnumerateDirectories(temporaryRoot, "Starlight", SearchOption.AllDirectories)
                .FirstOrDefault(path => path.Contains($"{Path.DirectorySeparatorChar}Assets{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase));
            if (assets is not null)
            {
                var platformDirectory = Path.GetDirectoryName(assets);
                var root = platformDirectory is null ? null : Path.GetDirectoryName(platformDirectory);
                if (!string.IsNullOrEmpty(root))
                {
                    return root;
                }
            }
        }
        return AppContext.BaseDirectory;
    }

    private static bool HasStarlight(string directory) =>
        Directory.Exists(Path.Combine(directory, "Assets", "Starlight"));

    private static void FinishInstall(string apiBaseUrl)
    {
        // Backslashes are escaped before quotes, so the backslashes added for quotes are not
        // doubled again. For example, C:\a"b is written as "C:\\a\"b".
        File.WriteAllText(Path.Combine(InstallRoot, "client-settings.json"), $"{{\"ApiBaseUrl\":\"{apiBaseUrl.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)}\"}}");
        // Matching the stamp to this build's version makes NeedsDeploy false on the next start.
        File.WriteAllText(LayoutStamp, LayoutVersion);
        // The icon file must exist before the uninstall shortcut points to it.
        WriteUninstallIcon();
        CreateDesktopShortcut(ProfileExecutable);
        CreateUninstallShortcut();
    }

    public static string UninstallIconPath => Path.Combine(InstallRoot, "Uninstall.ico");

    public static async Task UninstallAsync(bool removeEverything)
    {
        if (IsClientRunning())
        {
            throw new IOException("Close SoldaFen and try again.");
        }
        if (removeEverything && Directory.Exists(Path.Combine(DataRoot, "apps")))
        {
            var installer = new AtomicReleasePackageInstaller();
            // The listing is captured up front because deleting applications changes the directory
            // during enumeration.
            foreach (var application in Directory.EnumerateDirectories(Path.Combine(DataRoot, "apps")).ToArray())
            {
                await installer.DeleteApplicationAsync(Path.GetFileName(application), DataRoot);
            }
        }
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SoldaFen.lnk");
        if (File.Exists(shortcut))
        {
            File.Delete(shortcut);
        }
        var script = Path.Combine(Path.GetTempPath(), $"soldafen-uninstall-{Guid.NewGuid():N}.ps1");
        var commands = new System.Text.StringBuilder();
        // Gives the calling process time to exit before its own files are deleted underneath it.
        commands.AppendLine("Start-Sleep -Seconds 2");
        if (removeEverything)
        {
            commands.AppendLine($"Remove-Item -LiteralPath {Quote(InstallRoot)} -Recurse -Force -ErrorAction SilentlyContinue");
            commands.AppendLine($"Remove-Item -LiteralPath {Quote(ProfileData)} -Recurse -Force -ErrorAction SilentlyContinue");
        }
        else
        {
            // A partial uninstall removes only these files. Other files under InstallRoot and
            // everything under ProfileData are kept.
            foreach (var path in new[] { ProfileExecutable, Path.Combine(InstallRoot, "client-settings.json"), LayoutStamp, UninstallIconPath, Path.Combine(InstallRoot, "Uninstall.lnk") })
            {
                commands.AppendLine($"Remove-Item -LiteralPath {Quote(path)} -Force -ErrorAction SilentlyContinue");
            }
        }
        // The script deletes itself last, after every other removal has been attempted.
        commands.AppendLine($"Remove-Item -LiteralPath {Quote(script)} -Force -ErrorAction SilentlyContinue");
        // Writes a byte-order mark so Windows PowerShell reads the script as UTF-8 and not the
        // ANSI code page, which keeps non-ASCII paths intact.
        File.WriteAllText(script, commands.ToString(), new System.Text.UTF8Encoding(true));
        Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File {Quote(script)}")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetTempPath()
        });
    }

    public static System.Windows.Media.Imaging.BitmapSource UninstallIconSource()
    {
        using var icon = DrawUninstallIcon(256);
        // GetHbitmap allocates a GDI bitmap that the caller owns. Without DeleteObject in the
        // finally block, each call leaks a GDI handle.
        var handle = icon.GetHbitmap();
        try
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                handle,
                IntPtr.Zero,
                System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
        finally
        {
            DeleteObject(handle);
        }
    }

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    private static void WriteUninstallIcon()
    {
        using var icon = DrawUninstallIcon(256);
        using var stream = new MemoryStream();
        icon.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        var pngBytes = stream.ToArray();
        using var file = File.Create(UninstallIconPath);
        using var writer = new BinaryWriter(file);
        // ICO header: reserved 0, type 1 (icon), image count 1. Width and height bytes of 0 mean
        // 256 pixels, followed by 0 palette colours and a reserved 0.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)1);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((byte)0);
        // One colour plane at 32 bits per pixel, then the PNG byte length and its offset. The
        // offset is 22: a 6-byte header plus one 16-byte directory entry.
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        writer.Write(pngBytes.Length);
        writer.Write(22);
        writer.Write(pngBytes);
    }

    private static System.Drawing.Bitmap DrawUninstallIcon(int size)
    {
        var bitmap = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(System.Drawing.Color.FromArgb(255, 22, 22, 24));
        using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 245, 245, 245));
        // The shapes are laid out on a 16-unit grid. At size 256, each unit is 16 pixels.
        var scale = size / 16f;
        graphics.FillRectangle(brush, 6.2f * scale, 3.2f * scale, 3.6f * scale, 0.7f * scale);
        graphics.FillEllipse(brush, 7.3f * scale, 2.2f * scale, 1.4f * scale, 1.4f * scale);
        graphics.FillRectangle(brush, 4.4f * scale, 4.3f * scale, 7.2f * scale, 0.55f * scale);
        using var bin = new System.Drawing.Drawing2D.GraphicsPath();
        bin.AddPolygon(new[]
        {
            new System.Drawing.PointF(5.1f * scale, 5.3f * scale),
            new System.Drawing.PointF(10.9f * scale, 5.3f * scale),
            new System.Drawing.PointF(10.2f * scale, 13.4f * scale),
            new System.Drawing.PointF(5.8f * scale, 13.4f * scale)
        });
        graphics.FillPath(brush, bin);
        // Drawn in the background colour to cut three slots out of the bin.
        using var cutout = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 22, 22, 24));
        graphics.FillRectangle(cutout, 6.5f * scale, 6.6f * scale, 0.55f * scale, 5.2f * scale);
        graphics.FillRectangle(cutout, 7.75f * scale, 6.6f * scale, 0.55f * scale, 5.2f * scale);
        graphics.FillRectangle(cutout, 9f * scale, 6.6f * scale, 0.55f * scale, 5.2f * scale);
        return bitmap;
    }

    private static void CreateUninstallShortcut()
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return;
        }
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(Path.Combine(InstallRoot, "Uninstall.lnk"));
        shortcut.TargetPath = ProfileExecutable;
        shortcut.Arguments = "--uninstall";
        shortcut.WorkingDirectory = InstallRoot;
        shortcut.IconLocation = UninstallIconPath;
        shortcut.Description = "Uninstall SoldaFen";
        shortcut.Save();
    }

    /// <summary>
    /// Wraps the value for a PowerShell single-quoted literal by doubling every quote. PowerShell
    /// also treats the typographic single quotes as quote characters, so C:\it's becomes
    /// 'C:\it''s'.
    /// </summary>
    private static string Quote(string value) => "'" + System.Text.RegularExpressions.Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";

    private static void CopyWithProgress(string source, string destination, IProgress<double>? progress)
    {
        var buffer = new byte[1_048_576];
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        var total = input.Length;
        long copied = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
            copied += read;
            if (total > 0)
            {
                progress?.Report((double)copied / total);
            }
        }
    }

    public static void LaunchProfileCopy() => Process.Start(new ProcessStartInfo(ProfileExecutable)
    {
        WorkingDirectory = InstallRoot,
        UseShellExecute = true
    });

    public static void EnsureDesktopShortcut()
    {
        if (IsProfileCopy && File.Exists(ProfileExecutable))
        {
            CreateDesktopShortcut(ProfileExecutable);
        }
    }

    private static void CreateDesktopShortcut(string exe)
    {
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SoldaFen.lnk");
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return;
        }
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic link = shell.CreateShortcut(shortcut);
        link.TargetPath = exe;
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        // ",0" selects the first icon resource embedded in the executable.
        link.IconLocation = exe + ",0";
        link.Description = "SoldaFen";
        link.Save();
    }

    private static string LayoutVersion =>
        typeof(ClientInstallation).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// Trailing separators are trimmed because AppContext.BaseDirectory ends with one, so C:\x\ and
    /// C:\x compare equal.
    /// </summary>
    private static string Normalize(string path) => Path.GetFullPath(path)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Refuses to run while the client is open, and returns quietly if no data folder exists.
    /// Applications are removed through the installer before the data folder is deleted
    /// recursively.
    /// </summary>
    public static async Task RemoveLocalDataAsync()
    {
        if (global::System.Threading.Mutex.TryOpenExisting(RunningMutex, out var runningMutex))
        {
            runningMutex.Dispose();
            throw new IOException("Close SoldaFen before removing its local data.");
        }
        if (!Directory.Exists(ProfileData))
        {
            return;
        }
        var applications = Path.Combine(DataRoot, "apps");
        if (Directory.Exists(applications))
        {
            var installer = new AtomicReleasePackageInstaller();
            foreach (var application in Directory.EnumerateDirectories(applications).ToArray())
            {
                await installer.DeleteApplicationAsync(Path.GetFileName(application), DataRoot);
            }
        }
        Directory.Delete(ProfileData, true);
    }
}
