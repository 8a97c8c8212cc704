using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace WelmeVoSetup;

/// <summary>Downloads WelmeVo from the site (verified), puts it where the user says, and sets up
/// the shortcuts, the welmevo:// link and the Windows settings page.</summary>
static class Installer
{
    /// <summary>The website; WELMEVO_SITE, when set, points it elsewhere (a local copy of the site).</summary>
    public static string Site => Environment.GetEnvironmentVariable("WELMEVO_SITE") ?? "https://launcher.example";

    /// <summary>
    /// Switches every channel-dependent name and key, so a stable install and a beta install use
    /// separate folders, shortcuts and uninstall entries.
    /// </summary>
    public static bool IsBeta { get; private set; }
    public static string AppName => IsBeta ? "VetraBLOX Beta" : "VetraBLOX";
    public static string UninstallKey => IsBeta ? @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WelmeVoBeta" : @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WelmeVo";
    public static string SetupName => IsBeta ? "VetraBLOX Beta Setup.exe" : "VetraBLOX Setup.exe";
    /// <summary>
    /// Set this before calling any other member, because paths and keys read it each time they are
    /// used.
    /// </summary>
    public static void SetBeta(bool beta) => IsBeta = beta;

    /// <summary>
    /// A folder counts as an install if it holds either the current or the older executable name.
    /// InstallAsync uses this to allow a non-empty folder, and Uninstall uses it as a guard.
    /// </summary>
    public static bool HasLauncher(string folder) =>
        File.Exists(Path.Combine(folder, "VetraBLOX.exe")) || File.Exists(Path.Combine(folder, "WelmeVo.exe"));

    /// <summary>
    /// Lazily yields the Start menu and desktop shortcut paths under the former name; InstallAsync
    /// deletes each of them if it exists.
    /// </summary>
    public static IEnumerable<string> OldShortcuts()
    {
        var name = IsBeta ? "WelmeVo Beta" : "WelmeVo";
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name, name + ".lnk");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
    }

    /// <summary>Where it installs.</summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    /// <summary>Where VetraBLOX was last installed, if it still looks like it is.</summary>
    public static string? InstalledFolder()
    {
        // Null when the key was never written; the pattern on the next line then yields null.
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        // Returns the folder only if the stored value is a non-empty string and the launcher is
        // still there, so a deleted install reads as not installed.
        return key?.GetValue("InstallLocation") is string folder && folder.Length > 0 && HasLauncher(folder) ? folder : null;
    }

    static HttpClient NewClient()
    {
        // Each caller creates and disposes its own client. The 30-minute timeout has to cover the
        // whole zip, which InstallAsync streams through a single request.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WelmeVo-Setup/1.0");
        // The token exists only after a successful BetaLoginAsync, so clients created before that
        // send no Authorization header.
        if (BetaToken is not null) http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + BetaToken);
        return http;
    }

    /// <summary>
    /// Held in memory only and set solely by BetaLoginAsync.
    /// </summary>
    public static string? BetaToken { get; private set; }

    /// <summary>Signs in with a site account to unlock the beta channel. Returns an error message, or null.</summary>
    public static async Task<string?> BetaLoginAsync(string name, string password, CancellationToken cancel)
    {
        using var http = NewClient();
        // The JSON body is built by hand; JsonText quotes and escapes both values.
        using var r = await http.PostAsync(Site + "/api/launcher/login",
            new StringContent("{" + $"\"name\":{JsonText(name)},\"password\":{JsonText(password)}" + "}", Encoding.UTF8, "application/json"), cancel);
        var json = await r.Content.ReadAsStringAsync();
        // Group 1 is empty when no token field matches, and the next check treats that as a
        // failure even on a 2xx status.
        var token = Regex.Match(json, "\"token\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
        if (!r.IsSuccessStatusCode || token.Length == 0)
        {
            var msg = Regex.Match(json, "\"error\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            // The server's own error text is shown unchanged when present, so {"error":"Wrong
            // password"} returns "Wrong password".
            return string.IsNullOrEmpty(msg) ? "Couldn't sign in." : msg;
        }
        // Only stored after success, so a failed attempt keeps any earlier token.
        BetaToken = token;
        return null;
    }

    static string JsonText(string text)
    {
        var escaped = new StringBuilder("\"");
        foreach (var ch in text) escaped.Append(ch switch { '"' => "\\\"", '\\' => "\\\\", < (char)32 => "\\u" + ((int)ch).ToString("x4"), _ => ch.ToString() });
        return escaped.Append('"').ToString();
    }

    /// <summary>Asks the site for the newest version. The checksum makes sure the download is the real thing.</summary>
    public static async Task<Release> LatestAsync(CancellationToken cancel)
    {
        using var http = NewClient();
        using var response = await http.GetAsync(Site + "/api/launcher/update" + (IsBeta ? "?channel=beta" : ""), cancel);
        // A 403 on the beta channel is checked before EnsureSuccessStatusCode, so the user sees
        // this message instead of a generic HTTP error.
        if (IsBeta && response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Your account isn't a beta tester yet. Ask for beta access on " + new Uri(Site).Host + "/Beta.aspx, then try again.");
        var json = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        // Reads the first string field with that name; a missing field yields "".
        string field(string name) => Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        // A missing or unparsable size leaves 0, which the range check below rejects.
        _ = long.TryParse(Regex.Match(json, "\"size\"\\s*:\\s*(\\d+)").Groups[1].Value, out var size);
        var release = new Release(field("version"), field("url"), field("sha256"), size);
        // The version must parse, the URL must equal the fixed path for the channel, the hash must
        // be 64 characters long, and the size must be from 1 to 600,000,000 bytes; otherwise it
        // throws before any download starts.
        if (!Version.TryParse(release.Version, out _) || release.Url != (IsBeta ? "/downloads/beta/WelmeVo.zip" : "/downloads/WelmeVo.zip") ||
            release.Sha256.Length != 64 || release.Size is < 1 or > 600_000_000)
            throw new InvalidDataException("The website sent unexpected download details.");
        return release;
    }

    /// <summary>
    /// Url is a path relative to Site, Sha256 is hex, and Size is in bytes.
    /// </summary>
    public sealed record Release(string Version, string Url, string Sha256, long Size);

    /// <summary>Downloads the update, checks it, puts it in <paramref name="folder"/> and sets everything up.
    /// <paramref name="progress"/> gets a status line and a percentage.</summary>
    public static async Task InstallAsync(Release release, string folder, bool desktopShortcut,
        IProgress<(string Status, int Percent)> progress, CancellationToken cancel)
    {
        // Made absolute so that HasLauncher, RunningFrom and the stored InstallLocation all see
        // the same path.
        folder = Path.GetFullPath(folder);
        // Allowed targets are a missing folder, an empty folder, or an existing install, which is
        // then installed over.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any() && !HasLauncher(folder))
            throw new InvalidOperationException("That folder has other files in it. Pick an empty folder or one with VetraBLOX in it.");
        // Checked before the download, so an open launcher stops the install before any file
        // changes.
        if (RunningFrom(folder))
            throw new InvalidOperationException("VetraBLOX is open. Close it (and any games) and click Install again.");

        // A unique temp folder per run; the finally block removes it on success, failure or
        // cancellation.
        var temp = Path.Combine(Path.GetTempPath(), "WelmeVo-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var archive = Path.Combine(temp, "WelmeVo.zip");

            progress.Report(("Downloading VetraBLOX " + release.Version + "...", 0));
            // ResponseHeadersRead streams the body to disk in chunks instead of buffering it all;
            // the ?v= query carries the escaped version.
            using (var http = NewClient())
            using (var response = await http.GetAsync(Site + release.Url + "?v=" + Uri.EscapeDataString(release.Version),
                HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                using var source = await response.Content.ReadAsStreamAsync();
                // CreateNew works because the temp folder is brand new.
                using var target = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
                var buffer = new byte[1 << 20];
                long received = 0;
                int count;
                while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                {
                    received += count;
                    // Throws as soon as more bytes than announced arrive, before writing the extra
                    // chunk.
                    if (received > release.Size) throw new InvalidDataException("The download is bigger than expected.");
                    await target.WriteAsync(buffer, 0, count, cancel);
                    // The download fills 0–80%: with Size 100 MB and 50 MB received, 50*80/100
                    // gives 40. The >>20 shifts turn bytes into whole MB.
                    progress.Report((string.Format("Downloading VetraBLOX {0}... {1} of {2} MB",
                        release.Version, received >> 20, release.Size >> 20), (int)(received * 80 / release.Size)));
                }
                // A short body is rejected here, before hashing.
                if (received != release.Size) throw new InvalidDataException("The download stopped early. Please try again.");
            }

            progress.Report(("Checking the download...", 80));
            // BitConverter gives "AB-CD-…", so the dashes are removed and the result is compared
            // to the hex without regard to case.
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(archive))
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The download was damaged. Please try again.");

            progress.Report(("Installing...", 82));
            Directory.CreateDirectory(folder);
            // Extraction fills 82–97%: p = 50 gives 82 + 50*15/100 = 89.
            Extract(archive, folder, p => progress.Report(("Installing...", 82 + p * 15 / 100)), cancel);

            progress.Report(("Adding shortcuts...", 98));
            var exe = Path.Combine(folder, "VetraBLOX.exe");
            // Clean up shortcuts left under the old name.
            foreach (var old in OldShortcuts())
                try { if (File.Exists(old)) File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Keep a copy of this setup so it can be uninstalled later.
            var keptSetup = Path.Combine(folder, SetupName);
            var self = Process.GetCurrentProcess().MainModule!.FileName;
            // The copy is skipped when this process already runs from the kept copy, because a
            // file can't be copied onto itself.
            if (!string.Equals(Path.GetFullPath(self), keptSetup, StringComparison.OrdinalIgnoreCase))
                File.Copy(self, keptSetup, overwrite: true);

            // The Start menu shortcut is always made; the desktop one only on request, and an
            // existing desktop shortcut is left alone otherwise.
            Shortcut(Path.Combine(StartMenuFolder, AppName + ".lnk"), exe, folder);
            var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
            if (desktopShortcut) Shortcut(desktop, exe, folder);

            RegisterLinks(exe);
            using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                uninstall.SetValue("DisplayName", AppName);
                uninstall.SetValue("DisplayVersion", release.Version);
                uninstall.SetValue("Publisher", AppName);
                uninstall.SetValue("DisplayIcon", exe + ",0");
                uninstall.SetValue("InstallLocation", folder);
                uninstall.SetValue("URLInfoAbout", Site);
                // Windows runs the kept setup copy with /uninstall.
                uninstall.SetValue("UninstallString", "\"" + keptSetup + "\" /uninstall");
                uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size is in KB, capped at int.MaxValue to fit a DWORD. It is measured after
                // extraction and the setup copy, so both are counted.
                uninstall.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, FolderSize(folder) / 1024), RegistryValueKind.DWord);
            }

            progress.Report(("Done!", 100));
        }
        finally
        {
            // Cleanup errors are swallowed so they neither fail a finished install nor replace the
            // exception that is already propagating.
            try { Directory.Delete(temp, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Unzips only the files we expect (no "..", no paths that wander off), with a size cap.</summary>
    static void Extract(string archive, string destination, Action<int> percent, CancellationToken cancel)
    {
        // Made absolute so the prefix check below compares like with like.
        destination = Path.GetFullPath(destination);
        using var zip = ZipArchiveReader.OpenRead(archive);
        // Sums the uncompressed lengths up front, so an archive over 3,000,000,000 bytes is
        // refused before anything is written.
        long written = 0, total = zip.Entries.Sum(e => e.Length);
        if (total > 3_000_000_000) throw new InvalidDataException("The download is too big.");
        foreach (var entry in zip.Entries)
        {
            cancel.ThrowIfCancellationRequested();
            var name = entry.FullName.Replace('\\', '/');
            var slash = name.IndexOf('/');
            // Drops the first folder of each path, so "WelmeVo/bin/a.dll" becomes "bin/a.dll";
            // entries at the zip root are skipped.
            if (slash < 0) continue; // our zip has one top folder
            var relative = name.Substring(slash + 1);
            // Skips the top folder entry itself and any name containing a colon, such as a drive
            // letter or a stream suffix.
            if (relative.Length == 0 || relative.Contains(":")) continue;
            var target = Path.GetFullPath(Path.Combine(destination, relative));
            // The resolved path must sit under destination plus a separator; "top/../../x"
            // resolves outside and aborts the extract, while files already written stay.
            if (!target.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download has a bad file name in it.");
            // Entries ending in "/" are directories and are only created.
            if (name.EndsWith("/")) Directory.CreateDirectory(target);
            else
            {
                // Parent folders are created here because an archive need not list directory
                // entries.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
                written += entry.Length;
                // Math.Max(1, total) avoids dividing by zero when every entry is empty.
                percent((int)(written * 100 / Math.Max(1, total)));
            }
        }
    }

    /// <summary>Removes the install folder with everything in it, its shortcuts and its registry entries.</summary>
    public static void Uninstall(string folder)
    {
        folder = Path.GetFullPath(folder);
        // This guard keeps the recursive delete below away from folders that have no launcher in
        // them.
        if (!HasLauncher(folder)) throw new InvalidOperationException("VetraBLOX isn't installed there.");
        if (RunningFrom(folder)) throw new InvalidOperationException("VetraBLOX is open. Close it (and any games) and try again.");

        foreach (var shortcut in new[] { Path.Combine(StartMenuFolder, AppName + ".lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk") })
            if (File.Exists(shortcut)) File.Delete(shortcut);
        // The Start menu folder is removed only once it is empty.
        if (Directory.Exists(StartMenuFolder) && !Directory.EnumerateFileSystemEntries(StartMenuFolder).Any())
            Directory.Delete(StartMenuFolder);

        // Only drop the welmevo:// link if it points into this install, not into a folder whose
        // name starts the same ("VetraBLOX Beta" beside "VetraBLOX").
        using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\welmevo\shell\open\command"))
            if ((command?.GetValue("") as string ?? "").IndexOf(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0)
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\welmevo", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        // Runs last, so if it throws, the shortcuts and registry entries are already gone.
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// A per-channel subfolder of the user's Start menu Programs folder.
    /// </summary>
    static string StartMenuFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);

    /// <summary>Some program is running from inside that folder.</summary>
    static bool RunningFrom(string folder) =>
        Process.GetProcesses().Any(p =>
        {
            // Reading MainModule throws for protected or 64-bit processes. Those are treated as
            // not running from the folder, and each Process is disposed either way.
            // This setup itself doesn't count: it may be the copy kept in the folder.
            try { return p.Id != Process.GetCurrentProcess().Id && p.MainModule?.FileName?.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == true; }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
            finally { p.Dispose(); }
        });

    /// <summary>
    /// Creates the .lnk through the WScript.Shell COM object with late binding, after creating the
    /// parent folder.
    /// </summary>
    static void Shortcut(string path, string target, string workingFolder)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows can't make shortcuts here."));
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.WorkingDirectory = workingFolder;
        link.IconLocation = target + ",0";
        link.Description = "Play VetraBLOX";
        link.Save();
    }

    /// <summary>So "Play" on the website knows about this install.</summary>
    static void RegisterLinks(string exe)
    {
        // Written under HKCU\Software\Classes, so the handler applies to the current user only.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\welmevo");
        key.SetValue("", "URL:VetraBLOX Protocol");
        // The empty "URL Protocol" value marks this key as a URL scheme handler.
        key.SetValue("URL Protocol", "");
        using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
        using var command = key.CreateSubKey(@"shell\open\command");
        // %1 passes the whole clicked link to the executable as one quoted argument.
        command.SetValue("", "\"" + exe + "\" \"%1\"");
    }

    /// <summary>
    /// Total bytes of every file in all subfolders.
    /// </summary>
    static long FolderSize(string folder) => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
}
