/*
 * Tests the installer against a local site process and a few one-off loopback servers. A one-time
 * setup starts the python site on a free port, hands its address over through WELMEVO_SITE, and
 * makes a fresh temp folder the working directory; every test's install folders are created under
 * it. Teardown stops the site, turns beta off and deletes that folder. Beta mode is set through a
 * static call, so each test sets it first. Recorder collects progress reports, so tests can check
 * the statuses and that percentages never go back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using NUnit.Framework;
using WelmeVoSetup;
using static Tests.Run;

namespace Tests;

/// <summary>The setup's jobs, against the stand-in site (stubs/site) started here.</summary>
public class SetupTests
{
    Process site = null!;
    string temp = null!;

    [OneTimeSetUp]
    public void StartSite()
    {
        var port = Loopback.FreePort();
        // The script sits four folders above the test output directory.
        var script = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs/site/site.py");
        site = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Waits for the site's first line of output, so no test runs before the site is listening.
        Assert.That(site.StandardOutput.ReadLine(), Does.StartWith("site on"));
        // One test swaps this variable for its own server and restores it afterwards.
        Environment.SetEnvironmentVariable("WELMEVO_SITE", $"http://127.0.0.1:{port}");
        // Under Mono the Start Menu folder is relative (SpecialFolder.Programs is empty): keep it in temp.
        temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.CurrentDirectory = temp;
    }

    [OneTimeTearDown]
    public void StopSite()
    {
        site.Kill();
        Installer.SetBeta(false);
        // The temp folder is left first, because it is still the current directory when it gets
        // deleted.
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(temp, true);
    }

    /// <summary>
    /// Only a path; the folder itself isn't created here.
    /// </summary>
    string NewFolder() => Path.Combine(temp, Guid.NewGuid().ToString("N"));

    sealed class Recorder : IProgress<(string Status, int Percent)>
    {
        public readonly List<(string Status, int Percent)> Reports = new();
        /// <summary>
        /// Locked so that reports arriving from several threads can't corrupt the list.
        /// </summary>
        public void Report((string Status, int Percent) value) { lock (Reports) Reports.Add(value); }
    }

    [Test]
    public async Task InstallDownloadsChecksAndUnzips()
    {
        Installer.SetBeta(false);
        var release = await Installer.LatestAsync(default);
        // Sha256 is the 64-character hex form of the digest.
        Assert.That((release.Version, release.Url, release.Sha256.Length), Is.EqualTo(("1.4.2", "/downloads/WelmeVo.zip", 64)));

        var folder = NewFolder();
        var progress = new Recorder();
        // The install may stop partway, but the files checked next have to exist either way.
        var stopped = await Caught(() => Installer.InstallAsync(release, folder, false, progress, default));
        Assert.That(File.ReadAllText(Path.Combine(folder, "VetraBLOX.exe")), Does.StartWith("Placeholder"));
        Assert.That(File.Exists(Path.Combine(folder, "content", "settings.json")));
        Assert.That(File.Exists(Path.Combine(folder, "VetraBLOX Setup.exe")), "the kept copy of the setup");
        var statuses = progress.Reports.Select(r => r.Status).ToList();
        Assert.That(statuses, Has.Some.StartsWith("Downloading VetraBLOX 1.4.2..."));
        Assert.That(statuses, Contains.Item("Checking the download...").And.Contains("Installing..."));
        // Percentages must never go down across the run.
        Assert.That(progress.Reports.Select(r => r.Percent), Is.Ordered);
        // Under Mono there is no COM, so making shortcuts stops the install; on Windows it goes on to the end.
        Assert.That(statuses.Last(), Is.EqualTo(stopped == null ? "Done!" : "Adding shortcuts..."));

        var busy = Directory.CreateDirectory(NewFolder()).FullName;
        File.WriteAllText(Path.Combine(busy, "notes.txt"), "mine");
        // Each message is paired with the input that should produce it. A wrong hash can't match.
        // A size one larger makes the real download end early, and one smaller makes it too long.
        // busy holds a file that isn't part of an install.
        var refusals = new Dictionary<string, (Installer.Release Release, string Folder)>
        {
            ["The download was damaged. Please try again."] = (release with { Sha256 = new string('0', 64) }, NewFolder()),
            ["The download stopped early. Please try again."] = (release with { Size = release.Size + 1 }, NewFolder()),
            ["The download is bigger than expected."] = (release with { Size = release.Size - 1 }, NewFolder()),
            ["That folder has other files in it. Pick an empty folder or one with VetraBLOX in it."] = (release, busy),
        };
        foreach (var refusal in refusals)
        {
            var error = await Caught(() => Installer.InstallAsync(refusal.Value.Release, refusal.Value.Folder, false, new Recorder(), default));
            Assert.That(error?.Message, Is.EqualTo(refusal.Key));
        }
    }

    [Test]
    public async Task InstallRefusesUnexpectedDetailsAndNamesOutsideTheFolder()
    {
        Installer.SetBeta(false);
        // The one zip entry climbs two folders up from the install folder.
        var zip = ShimTests.Zip(("VetraBLOX/../../x.txt", [1], 0));
        var sha = Hex.Of(CryptoEx.Sha256(zip));
        var details = "";
        using var server = new Loopback(stream =>
        {
            // Requests under /downloads/ get the zip; anything else gets the current details JSON.
            var body = Loopback.ReadHead(stream).Contains(" /downloads/") ? Encoding.GetEncoding(28591).GetString(zip) : details;
            Loopback.Write(stream, $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\n\r\n{body}");
        });
        var site = Environment.GetEnvironmentVariable("WELMEVO_SITE");
        Environment.SetEnvironmentVariable("WELMEVO_SITE", $"http://127.0.0.1:{server.Port}");
        try
        {
            // Each set is wrong in one way: a beta URL while beta is off, a hash one character
            // short, or a size of 0.
            foreach (var (url, hash, size) in new[] { ("/downloads/beta/WelmeVo.zip", sha, zip.Length), ("/downloads/WelmeVo.zip", sha.Substring(1), zip.Length), ("/downloads/WelmeVo.zip", sha, 0) })
            {
                details = $"{{\"version\":\"1.4.2\",\"url\":\"{url}\",\"sha256\":\"{hash}\",\"size\":{size}}}";
                Assert.That((await Caught(() => Installer.LatestAsync(default)))?.Message, Is.EqualTo("The website sent unexpected download details."), details);
            }
            details = $"{{\"version\":\"1.4.2\",\"url\":\"/downloads/WelmeVo.zip\",\"sha256\":\"{sha}\",\"size\":{zip.Length}}}";
            var folder = NewFolder();
            // The details are now valid, so the install gets as far as the zip and has to refuse
            // the entry before writing it.
            var error = await Caught(async () => await Installer.InstallAsync(await Installer.LatestAsync(default), folder, false, new Recorder(), default));
            Assert.That(error?.Message, Is.EqualTo("The download has a bad file name in it."));
            Assert.That(File.Exists(Path.Combine(folder, "../../x.txt")), Is.False);
        }
        finally
        {
            // Restored even when an assertion fails, so later tests still reach the site.
            Environment.SetEnvironmentVariable("WELMEVO_SITE", site);
        }
    }

    [Test]
    public async Task BetaSignsInAndOnlyTestersGetTheBeta()
    {
        Installer.SetBeta(true);
        Assert.That(await Installer.BetaLoginAsync("tester", "wrong", default), Is.EqualTo("That name and password don't match an account."));
        // Quotes, backslashes and control characters reach the site as valid JSON.
        Assert.That(await Installer.BetaLoginAsync("te\"st\\\n", "x", default), Is.EqualTo("That name and password don't match an account."));
        // A valid account that isn't a tester signs in, but its request for the latest release is
        // refused.
        Assert.That(await Installer.BetaLoginAsync("player", "player-pass", default), Is.Null);
        var refused = await Caught(() => Installer.LatestAsync(default));
        Assert.That(refused?.Message, Does.StartWith("Your account isn't a beta tester yet. Ask for beta access on 127.0.0.1/Beta.aspx"));
        Assert.That(await Installer.BetaLoginAsync("tester", "beta-tester-pass", default), Is.Null);
        // Signed in as a tester, the latest release is the beta at its own URL.
        var beta = await Installer.LatestAsync(default);
        Assert.That((beta.Version, beta.Url), Is.EqualTo(("1.5.0", "/downloads/beta/WelmeVo.zip")));
        // Back to stable, so later tests see the normal release.
        Installer.SetBeta(false);
    }

    [Test]
    public void UninstallRemovesTheFolderAndItsEntries()
    {
        Installer.SetBeta(false);
        // Fakes an install: a folder with the launcher exe, the uninstall entry pointing at it,
        // and the URL-protocol command. linkSuffix lets the command point at a different folder.
        string Install(string linkSuffix = "")
        {
            var folder = Directory.CreateDirectory(NewFolder()).FullName;
            File.WriteAllText(Path.Combine(folder, "VetraBLOX.exe"), "launcher");
            using (var key = Registry.CurrentUser.CreateSubKey(Installer.UninstallKey)) key.SetValue("InstallLocation", folder);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\welmevo\shell\open\command"))
                key.SetValue("", "\"" + Path.Combine(folder + linkSuffix, "VetraBLOX.exe") + "\" \"%1\"");
            return folder;
        }
        string? Link() => Registry.CurrentUser.OpenSubKey(@"Software\Classes\welmevo\shell\open\command")?.GetValue("") as string;

        var installed = Install();
        // The folder just registered must be found through the uninstall entry.
        Assert.That(Installer.InstalledFolder(), Is.EqualTo(installed));
        Installer.Uninstall(installed);
        Assert.That(Directory.Exists(installed), Is.False);
        Assert.That(Registry.CurrentUser.OpenSubKey(Installer.UninstallKey), Is.Null);
        Assert.That(Link(), Is.Null);
        Assert.That(Installer.InstalledFolder(), Is.Null);

        // A welmevo:// link that points at another install stays, such as beta's beside stable.
        var other = Install(" Beta");
        Installer.Uninstall(other);
        Assert.That(Link(), Does.Contain(" Beta"));
        // Removes the link that was left behind on purpose.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\welmevo");

        // A folder without the launcher exe is refused, not deleted.
        var empty = Directory.CreateDirectory(NewFolder()).FullName;
        Assert.That(Assert.Throws<InvalidOperationException>(() => Installer.Uninstall(empty)).Message, Is.EqualTo("VetraBLOX isn't installed there."));
    }
}
