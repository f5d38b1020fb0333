/*
 * Uninstalls the client: it refuses while the client runs, optionally deletes each installed
 * application, removes the desktop shortcut, then writes and launches a hidden PowerShell script
 * that deletes the remaining files after a delay. With removeEverything the script removes the
 * install root and profile data recursively, otherwise only a fixed list of client files.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using SoldaFen.Infrastructure.Distribution;

namespace SoldaFen.Client.Services;

/// <summary>
/// The parts of the client installation that the other file does not hold: the older uninstall by
/// flag, the stricter PowerShell quoting and path normalisation.
/// </summary>
internal static partial class ClientInstallation
{
    public static async Task UninstallAsync(bool removeEverything)
    {
        if (IsClientRunning())
        {
            throw new IOException("Close SoldaFen and try again.");
        }
        if (removeEverything && Directory.Exists(Path.Combine(DataRoot, "apps")))
        {
            var installer = new AtomicReleasePackageInstaller();
            // The directory list is copied with ToArray before any deletion, so removing
            // applications does not change the sequence being enumerated.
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
        // The script waits two seconds before deleting anything, so the files it removes are not
        // touched at once.
        commands.AppendLine("Start-Sleep -Seconds 2");
        if (removeEverything)
        {
            commands.AppendLine($"Remove-Item -LiteralPath {Quote(InstallRoot)} -Recurse -Force -ErrorAction SilentlyContinue");
            commands.AppendLine($"Remove-Item -LiteralPath {Quote(ProfileData)} -Recurse -Force -ErrorAction SilentlyContinue");
        }
        else
        {
            foreach (var path in new[] { ProfileExecutable, Path.Combine(InstallRoot, "client-settings.json"), LayoutStamp, UninstallIconPath, Path.Combine(InstallRoot, "Uninstall.lnk") })
            {
                commands.AppendLine($"Remove-Item -LiteralPath {Quote(path)} -Force -ErrorAction SilentlyContinue");
            }
        }
        // The script deletes itself last.
        commands.AppendLine($"Remove-Item -LiteralPath {Quote(script)} -Force -ErrorAction SilentlyContinue");
        // The byte order mark lets Windows PowerShell read non-ASCII paths as UTF-8.
        File.WriteAllText(script, commands.ToString(), new System.Text.UTF8Encoding(true));
        Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File {Quote(script)}")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetTempPath()
        });
    }

    /// <summary>
    /// PowerShell treats typographic single quotes as quotes too, so each is doubled: it's becomes
    /// 'it''s'.
    /// </summary>
    private static string Quote(string value) => "'" + System.Text.RegularExpressions.Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";

    /// <summary>
    /// Trailing separators are trimmed, so C:\App\ and C:\App compare equal.
    /// </summary>
    private static string Normalize(string path) => Path.GetFullPath(path)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
