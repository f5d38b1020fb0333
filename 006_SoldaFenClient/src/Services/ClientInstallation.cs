/*
 * Installs, updates and removes a per-user copy of the SoldaFen client, and manages its local data.
 * Setup copies the running executable into the profile folder through ReplaceExecutable.
 * FinishInstall then writes settings, the icon, shortcuts, the layout stamp and the uninstall
 * registry entry, and it undoes the copy if any of those steps fails. Uninstall deletes the chosen
 * data, renames the running executable, and starts a hidden PowerShell process that deletes the
 * renamed file once this process exits. Every changing operation first takes the exclusive lock
 * from StartSetupOperation. Paths are checked with EnsureNotLinked so that no step works through a
 * symbolic link or junction.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using SoldaFen.Contracts;
using SoldaFen.Infrastructure.Distribution;

namespace SoldaFen.Client.Services;

internal static partial class ClientInstallation
{
    /// <summary>
    /// The Local\ prefix puts the mutex in the current session's namespace, so only a client in
    /// this logon session counts as running.
    /// </summary>
    private const string RunningMutex = @"Local\SoldaFen.Client.Running";
    /// <summary>
    /// The key lives under HKEY_CURRENT_USER, so the Apps &amp; Features entry is per user and
    /// needs no elevation.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SoldaFen";
    private const string Publisher = "Sample Publisher";

    /// <summary>
    /// There are two separate roots: program files go under the user profile (InstallRoot), while
    /// mutable data and the setup lock go under local application data.
    /// </summary>
    private static string ProfileData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaFen");
    public static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SoldaFen");
    public static string DataRoot => Path.Combine(ProfileData, "SoldaFenData");
    public static string DefaultAppsDirectory => Path.Combine(InstallRoot, "Apps");
    private static string LayoutStamp => Path.Combine(InstallRoot, ".soldafen-layout");
    private static string ProfileExecutable => Path.Combine(InstallRoot, "SoldaFen.Client.exe");

    /// <summary>The downloadable release is launched as SoldaFen-Setup.exe.</summary>
    public static bool IsSetupLaunch => Path.GetFileName(Environment.ProcessPath ?? "").StartsWith("SoldaFen-Setup", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when running from an MSIX package image.</summary>
    public static bool IsPackageLaunch => File.Exists(Path.Combine(AppContext.BaseDirectory, "AppxManifest.xml"));

    /// <summary>True when this process is the installed copy in the profile folder.</summary>
    public static bool IsProfileCopy => SamePath(Environment.ProcessPath, ProfileExecutable);

    public static bool IsClientRunning()
    {
        // Returns true only when another handle to the named mutex already exists. The handle
        // opened here is closed at once so that the check itself never keeps the mutex alive.
        if (!Mutex.TryOpenExisting(RunningMutex, out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>True when this package's file layout must replace the installed copy before SoldaFen starts.</summary>
    public static bool NeedsDeploy() => !File.Exists(ProfileExecutable) || !File.Exists(LayoutStamp) ||
                                        !string.Equals(File.ReadAllText(LayoutStamp).Trim(), LayoutVersion, StringComparison.Ordinal);

    /// <summary>Copies the current MSIX image to C:\Users\USER\SoldaFen so shortcuts point to a stable executable.</summary>
    public static void DeployFromPackage()
    {
        // A plain or single-file launch returns here without copying anything, because only a
        // package image has the layout this method copies.
        if (!IsPackageLaunch) return;

        var source = AppContext.BaseDirectory;
        var info = new DirectoryInfo(InstallRoot);
        if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("The SoldaFen folder cannot be a link.");
        // The folders are created before NeedsDeploy runs, so an up-to-date install still gets a
        // missing Apps folder back.
        Directory.CreateDirectory(InstallRoot);
        Directory.CreateDirectory(DefaultAppsDirectory);
        if (!NeedsDeploy()) return;

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            // The package manifest and the PackageAssets subtree belong to the package image only
            // and are not copied into the profile folder.
            if (relative.Equals("AppxManifest.xml", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith("PackageAssets" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            var destination = Path.Combine(InstallRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Existing files are overwritten. Files that exist only in the old layout are left in
            // place.
            File.Copy(file, destination, true);
        }
        // The stamp is written last, so a copy that fails partway leaves NeedsDeploy true and the
        // next launch copies everything again.
        File.WriteAllText(LayoutStamp, LayoutVersion);
    }

    /// <summary>Copies this program into the profile folder, writes the API address and registers shortcuts and the uninstall entry.</summary>
    public static void InstallSetup(string apiBaseUrl, IProgress<double>? progress = null)
    {
        // The lock stays held until the method returns, including the whole copy and
        // FinishInstall.
        using var operation = StartSetupOperation();
        EnsureNotLinked(InstallRoot);
        Directory.CreateDirectory(InstallRoot);
        EnsureNotLinked(DefaultAppsDirectory);
        Directory.CreateDirectory(DefaultAppsDirectory);
        var source = Environment.ProcessPath ?? throw new IOException("The setup program could not locate its own file.");
        using (var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey))
            if (Version.TryParse(uninstall?.GetValue("DisplayVersion") as string, out var registered) &&
                registered > Version.Parse(LayoutVersion))
                throw new IOException("A newer version of SoldaFen is already installed.");
        // This second check catches a newer executable left behind without a registry entry.
        // Anything after '+' in ProductVersion is dropped before parsing, so "1.5.0+abc" is read
        // as 1.5.0.
        var installedVersion = File.Exists(ProfileExecutable)
            ? FileVersionInfo.GetVersionInfo(ProfileExecutable).ProductVersion?.Split('+')[0]
            : null;
        if (Version.TryParse(installedVersion, out var installed) && installed > Version.Parse(LayoutVersion))
            throw new IOException("A newer version of SoldaFen is already installed.");
        ReplaceExecutable(source, ProfileExecutable, () => FinishInstall(apiBaseUrl), progress);
    }

    /// <summary>
    /// The copy is first written to a uniquely named temporary file beside the destination and
    /// verified. It then replaces the destination in one step, and the previous file is kept as a
    /// backup until finishInstall succeeds.
    /// </summary>
    internal static void ReplaceExecutable(string source, string destination, Action finishInstall, IProgress<double>? progress = null)
    {
        EnsureNotLinked(destination);
        // A GUID in the name lets FileMode.CreateNew in CopyWithProgress succeed even after an
        // earlier failed attempt left a temporary file.
        var temporary = destination + $".setup-{Guid.NewGuid():N}.tmp";
        var backup = temporary + ".backup";
        var hadExisting = File.Exists(destination);
        try
        {
            CopyWithProgress(source, temporary, progress);
            // File.Replace moves the old destination to the backup path. With no existing file, a
            // plain move is enough.
            if (hadExisting)
                File.Replace(temporary, destination, backup);
            else
                File.Move(temporary, destination);

            try
            {
                finishInstall();
            }
            catch
            {
                // Rolls back the executable when any finishing step throws: the backup is restored
                // over the new file, or the new file is removed, and the original exception is
                // rethrown.
                if (hadExisting)
                    File.Move(backup, destination, true);
                else
                    File.Delete(destination);
                throw;
            }
            TryDeleteTemporaryFile(backup);
        }
        finally
        {
            // This removes a leftover temporary file when the copy or its verification fails.
            // After a successful Replace or Move the file is already gone, and the delete does
            // nothing.
            TryDeleteTemporaryFile(temporary);
        }
    }

    /// <summary>
    /// Finds the folder that contains Assets\Starlight, checking the base directory first and then
    /// the executable's folder. If neither has it, the base directory is returned.
    /// </summary>
    public static string ContentDirectory()
    {
        if (HasStarlight(AppContext.BaseDirectory)) return AppContext.BaseDirectory;

        var programLocation = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(programLocation) && HasStarlight(programLocation)) return programLocation;

        // A single-file release can unpack WPF resources outside the extracted executable folder.
        var temporaryRuntime = Path.Combine(Path.GetTempPath(), ".net");
        if (Directory.Exists(temporaryRuntime))
        {
            // Searches the whole temporary .net tree and takes the first Starlight folder with an
            // Assets segment in its path. For ...\.net\App\abc\Assets\Starlight the two
            // GetDirectoryName calls return ...\.net\App\abc.
            var starlight = Directory.EnumerateDirectories(temporaryRuntime, "Starlight", SearchOption.AllDirectories)
                                     .FirstOrDefault(path => path.Contains($"{Path.DirectorySeparatorChar}Assets{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase));
            var parent = starlight is null ? null : Path.GetDirectoryName(starlight);
            var contentRoot = parent is null ? null : Path.GetDirectoryName(parent);
            if (!string.IsNullOrEmpty(contentRoot)) return contentRoot;
        }
        return AppContext.BaseDirectory;
    }

    private static bool HasStarlight(string directory) => Directory.Exists(Path.Combine(directory, "Assets", "Starlight"));

    /// <summary>
    /// Runs after the new executable is in place. Any exception from here makes ReplaceExecutable
    /// put the previous executable back.
    /// </summary>
    private static void FinishInstall(string apiBaseUrl)
    {
        var settings = Path.Combine(InstallRoot, "client-settings.json");
        // Every file written here is checked first, so a write cannot follow a link placed at one
        // of these paths.
        EnsureNotLinked(settings);
        EnsureNotLinked(LayoutStamp);
        EnsureNotLinked(UninstallIconPath);
        File.WriteAllText(settings, System.Text.Json.JsonSerializer.Serialize(new { ApiBaseUrl = apiBaseUrl }));
        WriteUninstallIcon();
        CreateDesktopShortcut(ProfileExecutable);
        CreateShortcut(StartMenuShortcut, ProfileExecutable);
        CreateUninstallShortcut();
        // The layout stamp is written only after the shortcuts exist, so NeedsDeploy stays true if
        // shortcut creation fails.
        File.WriteAllText(LayoutStamp, LayoutVersion);
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", "SoldaFen");
        key.SetValue("DisplayVersion", Version.Parse(LayoutVersion).ToString(3));
        key.SetValue("Publisher", Publisher);
        key.SetValue("InstallLocation", InstallRoot);
        key.SetValue("DisplayIcon", $"{ProfileExecutable},0");
        key.SetValue("URLInfoAbout", "https://www.vendor.example/Apps");
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
        // Passing false makes these deletes do nothing when the value is absent. They remove
        // values that would otherwise stay on a reused key.
        key.DeleteValue("QuietUninstallString", false);
        key.DeleteValue("EstimatedSize", false);
        // UninstallString is written last. UninstallAsync deletes the key only when this value
        // still equals UninstallCommand.
        key.SetValue("UninstallString", UninstallCommand);
    }

    public static string UninstallIconPath => Path.Combine(InstallRoot, "Uninstall.ico");

    private static string DesktopShortcut => ShortcutPath(Environment.SpecialFolder.DesktopDirectory);
    private static string StartMenuShortcut => ShortcutPath(Environment.SpecialFolder.Programs);
    private static string FolderShortcut => Path.Combine(InstallRoot, "Uninstall.lnk");
    /// <summary>
    /// The path is quoted because the profile folder can contain spaces. The --uninstall argument
    /// follows it outside the quotes.
    /// </summary>
    private static string UninstallCommand => $"\"{ProfileExecutable}\" --uninstall";

    private static string ShortcutPath(Environment.SpecialFolder location) => Path.Combine(Environment.GetFolderPath(location), "SoldaFen.lnk");

    public static Task<InstalledReleaseState[]> GetAppsForRemovalAsync() => GetAppsForRemovalAsync(DataRoot);

    /// <summary>
    /// Each subfolder of dataRoot\apps that has current\active.json counts as an installed app, and
    /// the folder name is passed as the app id. Folders without the state file are skipped, and so
    /// are apps whose state comes back null. A missing apps folder gives an empty array.
    /// </summary>
    internal static async Task<InstalledReleaseState[]> GetAppsForRemovalAsync(string dataRoot)
    {
        var appsRoot = Path.Combine(dataRoot, "apps");
        EnsureNotLinked(appsRoot);
        if (!Directory.Exists(appsRoot)) return Array.Empty<InstalledReleaseState>();
        var installer = new AtomicReleasePackageInstaller();
        var apps = new List<InstalledReleaseState>();
        foreach (var directory in Directory.EnumerateDirectories(appsRoot))
        {
            var statePath = Path.Combine(directory, "current", "active.json");
            if (!File.Exists(statePath)) continue;
            // The state file is checked for links before the installer reads it.
            EnsureNotLinked(statePath);
            var state = await installer.GetCurrentAsync(Path.GetFileName(directory), dataRoot);
            if (state is not null) apps.Add(state);
        }
        return apps.ToArray();
    }

    /// <summary>
    /// A null appsToRemove keeps all data and settings. A non-null array, even an empty one, also
    /// deletes client-settings.json after removing the listed apps.
    /// </summary>
    public static async Task UninstallAsync(InstalledReleaseState[]? appsToRemove)
    {
        using var operation = StartSetupOperation();
        // Only the installed copy may uninstall, because the steps below rename ProfileExecutable
        // and it must be the running file.
        if (!IsProfileCopy) throw new IOException("Open Uninstall from the installed SoldaFen folder.");
        EnsureNotLinked(ProfileExecutable);

        if (appsToRemove is not null) await RemoveManagedDataAsync(appsToRemove);
        RemoveOwnedShortcut(DesktopShortcut);
        RemoveOwnedShortcut(StartMenuShortcut);
        // Both files belong to the installer. File.Delete does nothing when a file is already
        // missing.
        foreach (var owned in new[] { LayoutStamp, UninstallIconPath })
        {
            EnsureNotLinked(owned);
            File.Delete(owned);
        }
        if (appsToRemove is not null)
        {
            var settings = Path.Combine(InstallRoot, "client-settings.json");
            EnsureNotLinked(settings);
            File.Delete(settings);
        }
        // A running executable can be renamed but not deleted. It is moved to a unique name so the
        // later cleanup can delete it after this process exits.
        var retired = Path.Combine(InstallRoot, $"SoldaFen.Client-removing-{Guid.NewGuid():N}.exe");
        File.Move(ProfileExecutable, retired);
        try
        {
            string? registeredCommand;
            using (var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey))
                registeredCommand = uninstall?.GetValue("UninstallString") as string;
            // The key is removed only when it still points at this executable, so an entry that
            // now belongs to another install is kept.
            if (string.Equals(registeredCommand, UninstallCommand, StringComparison.OrdinalIgnoreCase))
                Registry.CurrentUser.DeleteSubKey(UninstallKey, false);
            RemoveOwnedShortcut(FolderShortcut);
            StartRetiredExecutableCleanup(retired);
        }
        catch
        {
            // On failure the executable gets its name back and the uninstall shortcut in the
            // folder is recreated, leaving a working install that can be uninstalled again.
            File.Move(retired, ProfileExecutable);
            CreateUninstallShortcut();
            throw;
        }
    }

    private static void StartRetiredExecutableCleanup(string retired)
    {
        // The script waits up to 30 seconds for this process to exit and then deletes the renamed
        // file. It reports success or the error in a message box, and exits with code 1 on
        // failure. Every embedded path and text goes through Quote.
        var cleanup = $$"""
Add-Type -AssemblyName PresentationFramework
try {
    $parent = Get-Process -Id {{Environment.ProcessId}} -ErrorAction SilentlyContinue
    if ($parent -and !$parent.WaitForExit(30000)) { throw 'SoldaFen did not exit in time.' }
    Remove-Item -LiteralPath {{Quote(retired)}} -ErrorAction Stop
    [void][System.Windows.MessageBox]::Show({{Quote(ClientLanguage.Text("SoldaFen was uninstalled."))}}, 'SoldaFen')
} catch {
    [void][System.Windows.MessageBox]::Show({{Quote(ClientLanguage.Text("Could not finish removing the old program file."))}} + "`r`n" + {{Quote(retired)}} + "`r`n" + $_.Exception.Message, 'SoldaFen')
    exit 1
}
""";
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            CreateNoWindow = true,
            UseShellExecute = false
        };
        // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is used.
        // This also avoids quoting the script on the command line.
        foreach (var argument in new[]
        {
            "-NoProfile", "-NonInteractive", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(cleanup))
        }) startInfo.ArgumentList.Add(argument);
        // Disposing the Process object only releases the handle. The cleanup keeps running on its
        // own after this process exits.
        using var process = Process.Start(startInfo) ?? throw new IOException("The uninstall cleanup could not start.");
    }

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    public static System.Windows.Media.Imaging.BitmapSource UninstallIconSource()
    {
        using var bitmap = DrawUninstallIcon(256);
        // GetHbitmap allocates a GDI bitmap owned by this code, and DeleteObject in finally frees
        // it even when the conversion throws.
        var handle = bitmap.GetHbitmap();
        try
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                handle, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
        finally
        {
            DeleteObject(handle);
        }
    }

    /// <summary>
    /// Wraps a 256-pixel PNG in a single-image ICO container and writes it to UninstallIconPath,
    /// which the uninstall shortcut and icon references use.
    /// </summary>
    private static void WriteUninstallIcon()
    {
        using var bitmap = DrawUninstallIcon(256);
        using var png = new MemoryStream();
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        var bytes = png.ToArray();
        using var output = File.Create(UninstallIconPath);
        using var writer = new BinaryWriter(output);
        // This is the ICO header: reserved 0, type 1 for icon, and an image count of 1.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)1);
        // Width and height bytes of 0 mean 256 pixels in the ICO format. They are followed by a
        // colour count of 0 and a reserved byte.
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((byte)0);
        // One colour plane, 32 bits per pixel, then the PNG's byte length.
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        writer.Write(bytes.Length);
        // The image data starts at offset 22: the 6-byte header plus one 16-byte directory entry.
        writer.Write(22);
        writer.Write(bytes);
    }

    /// <summary>
    /// Draws on a 16-unit grid scaled by size, so at 256 pixels one unit is 16 pixels. The caller
    /// owns the returned bitmap and must dispose it.
    /// </summary>
    private static System.Drawing.Bitmap DrawUninstallIcon(int size)
    {
        var bitmap = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(System.Drawing.Color.FromArgb(255, 22, 22, 24));
        using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 245, 245, 245));
        var u = size / 16f;
        g.FillRectangle(brush, 6.2f * u, 3.2f * u, 3.6f * u, 0.7f * u);
        g.FillEllipse(brush, 7.3f * u, 2.2f * u, 1.4f * u, 1.4f * u);
        g.FillRectangle(brush, 4.4f * u, 4.3f * u, 7.2f * u, 0.55f * u);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddPolygon([new System.Drawing.PointF(5.1f * u, 5.3f * u), new System.Drawing.PointF(10.9f * u, 5.3f * u),
            new System.Drawing.PointF(10.2f * u, 13.4f * u), new System.Drawing.PointF(5.8f * u, 13.4f * u)]);
        g.FillPath(brush, path);
        using var cutout = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 22, 22, 24));
        // These three strips use the background colour and are painted over the light trapezoid as
        // cut-outs.
        g.FillRectangle(cutout, 6.5f * u, 6.6f * u, 0.55f * u, 5.2f * u);
        g.FillRectangle(cutout, 7.75f * u, 6.6f * u, 0.55f * u, 5.2f * u);
        g.FillRectangle(cutout, 9f * u, 6.6f * u, 0.55f * u, 5.2f * u);
        return bitmap;
    }

    private static void CreateUninstallShortcut() => CreateShortcut(FolderShortcut, ProfileExecutable, "--uninstall", UninstallIconPath);

    /// <summary>
    /// Copies in 1 MiB chunks and reports progress as a fraction from 0 to 1. A 30 MiB file gives
    /// about 30 reports ending at 1.0. An empty source reports nothing.
    /// </summary>
    private static void CopyWithProgress(string source, string destination, IProgress<double>? progress)
    {
        var buffer = new byte[1024 * 1024];
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        var total = input.Length;
        long copied = 0;
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            output.Write(buffer, 0, read);
            copied += read;
            if (total > 0) progress?.Report((double)copied / total);
        }
        // Flushes to disk before both streams are rewound and hashed again.
        output.Flush(true);
        input.Position = 0;
        output.Position = 0;
        // Verification fails for an empty source, a short copy, or a SHA-256 mismatch between the
        // source and the written file. The caller then deletes the temporary file.
        if (total == 0 || copied != total || !System.Security.Cryptography.SHA256.HashData(input)
                .AsSpan().SequenceEqual(System.Security.Cryptography.SHA256.HashData(output)))
            throw new IOException("The copied SoldaFen program failed verification.");
    }

    public static void LaunchProfileCopy()
    {
        Process.Start(new ProcessStartInfo(ProfileExecutable) { WorkingDirectory = InstallRoot, UseShellExecute = true });
    }

    public static void EnsureDesktopShortcut()
    {
        // Only the installed copy recreates a missing desktop shortcut. Any other launch would
        // point the shortcut at a different executable.
        if (IsProfileCopy && !File.Exists(DesktopShortcut)) CreateDesktopShortcut(ProfileExecutable);
    }

    private static void CreateDesktopShortcut(string exe) => CreateShortcut(DesktopShortcut, exe);

    private static dynamic OpenShortcut(string link)
    {
        // Refuses to open or overwrite a shortcut path that is itself a link.
        if (File.Exists(link) && File.GetAttributes(link).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("The SoldaFen shortcut cannot be a link.");
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows shortcut support is unavailable.");
        dynamic shell = Activator.CreateInstance(type)!;
        // The WScript.Shell COM object returns a shortcut object for the path, whether or not the
        // file exists yet. Nothing is written until Save.
        return shell.CreateShortcut(link);
    }

    private static void CreateShortcut(string link, string exe, string arguments = "", string? icon = null)
    {
        dynamic shortcut = OpenShortcut(link);
        shortcut.TargetPath = exe;
        shortcut.Arguments = arguments;
        shortcut.WorkingDirectory = Path.GetDirectoryName(exe)!;
        shortcut.IconLocation = $"{icon ?? exe},0";
        // The description depends on the arguments: an empty argument string marks the launcher,
        // and anything else marks the uninstall shortcut.
        shortcut.Description = arguments.Length == 0 ? "SoldaFen" : "Uninstall SoldaFen";
        shortcut.Save();
    }

    private static void RemoveOwnedShortcut(string link)
    {
        if (!File.Exists(link)) return;
        dynamic shortcut = OpenShortcut(link);
        // Deletes the shortcut only when its stored target is this install's executable, so
        // shortcuts that point elsewhere are kept.
        if (SamePath((string)shortcut.TargetPath, ProfileExecutable)) File.Delete(link);
    }

    /// <summary>
    /// This four-part assembly version is the content of the layout stamp and the reference point
    /// for all version checks.
    /// </summary>
    private static string LayoutVersion => typeof(ClientInstallation).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// A relative or empty path never matches. Only the first argument is normalised, and the
    /// comparison ignores case.
    /// </summary>
    private static bool SamePath(string? path, string expected) =>
        !string.IsNullOrEmpty(path) && Path.IsPathFullyQualified(path) && string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>Holds a lock for setup and uninstall changes and refuses to proceed while SoldaFen is running.</summary>
    private static FileStream StartSetupOperation()
    {
        EnsureNotLinked(ProfileData);
        Directory.CreateDirectory(ProfileData);
        var path = Path.Combine(ProfileData, ".setup.lock");
        EnsureNotLinked(path);
        // FileShare.None makes a second setup, uninstall or data removal fail to open the lock
        // while this stream is open. The caller releases it by disposing.
        var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The running check comes after the lock is taken, so a client started after this check
        // still sees the lock held.
        if (IsClientRunning())
        {
            stream.Dispose();
            throw new IOException("Close SoldaFen and try again.");
        }
        return stream;
    }

    private static void EnsureNotLinked(string path)
    {
        // Walks from the full path up to the root and throws at the first existing part that is a
        // reparse point. Parts that do not exist yet are skipped, so the check also works before a
        // file is created.
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("The SoldaFen path cannot be a symbolic link or junction: " + current);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    private static void TryDeleteTemporaryFile(string path)
    {
        // Only I/O and access errors are ignored, because leaving a temporary file behind should
        // not hide the result of the main operation.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Removes installed apps and SoldaFen's profile data while keeping the installed program.</summary>
    public static async Task RemoveLocalDataAsync()
    {
        using var operation = StartSetupOperation();
        await RemoveManagedDataAsync(await GetAppsForRemovalAsync());
    }

    private static async Task RemoveManagedDataAsync(InstalledReleaseState[] apps)
    {
        var installer = new AtomicReleasePackageInstaller();
        // Rescans the data folder and compares it as a set with the list the caller approved. Any
        // difference aborts before anything is deleted.
        var approvedApps = (await GetAppsForRemovalAsync()).ToHashSet();
        if (!approvedApps.SetEquals(apps))
            throw new IOException("The app list changed. Review what will be removed and try again.");

        // Validate every package before anything is deleted.
        foreach (var app in apps)
        {
            var packageDirectory = app.PackageDirectory;
            if (packageDirectory is null) continue;
            // A package on a drive whose root is gone stops the whole removal, so data is never
            // half-deleted because a drive is disconnected.
            if (!Directory.Exists(Path.GetPathRoot(packageDirectory)))
                throw new IOException("Reconnect the drive that contains the application and try again.");
            // Resolving the entry executable for every package that still exists means a failure
            // there also happens before any deletion.
            if (Directory.Exists(packageDirectory)) installer.ResolveEntryExecutable(app, DataRoot);
        }

        // Prepare the whole cleanup first, then delete package files, then remove profile data and the optional language file.
        var language = Path.Combine(ProfileData, "language.txt");
        EnsureNotLinked(language);
        var dataDirectories = new[] { "ShowcaseBrowser", "ShowcaseCache", "StarlightBrowser" };
        foreach (var name in dataDirectories) EnsureNotLinked(Path.Combine(ProfileData, name));

        var preferences = Path.Combine(ProfileData, "Starlight");
        EnsureNotLinked(preferences);
        // Package files are deleted app by app through the installer before any profile data is
        // touched.
        foreach (var app in apps)
            await installer.DeleteApplicationAsync(app.AppId, DataRoot);

        // File.Delete does nothing when the language file is absent.
        File.Delete(language);
        foreach (var name in dataDirectories)
        {
            var directory = Path.Combine(ProfileData, name);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
        if (Directory.Exists(preferences))
            foreach (var item in Directory.EnumerateFiles(preferences, "*.json"))
            {
                var key = Path.GetFileNameWithoutExtension(item);
                // Only JSON files whose name is exactly 64 hex digits are deleted. Any other file
                // in the Starlight folder is kept.
                if (key.Length == 64 && key.All(Uri.IsHexDigit))
                {
                    EnsureNotLinked(item);
                    File.Delete(item);
                }
            }
    }
}
