using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelmeVoSetup;

/// <summary>Starts the setup: the install window, or with /uninstall the removal of the install. The
/// kept copy inside the folder hands the removal to a copy of itself outside it, started with
/// /uninstall, the folder and its process id: that copy waits for it to end.</summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The beta setup is this same program under a file name with "Beta" in it, such as Installer.SetupName.
        Installer.SetBeta(Path.GetFileName(Application.ExecutablePath).Contains("Beta"));
        var at = Array.IndexOf(args, "/uninstall");
        if (at >= 0)
        {
            string outcome;
            try
            {
                var handedOn = args.Length > at + 2;
                var folder = handedOn ? args[at + 1] : Installer.InstalledFolder() ?? Path.GetDirectoryName(Application.ExecutablePath)!;
                if (handedOn)
                    try { Process.GetProcessById(int.Parse(args[at + 2])).WaitForExit(); } catch (ArgumentException) { } // it has ended already
                else if (Application.ExecutablePath.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    // A running program's file can't be deleted.
                    var copy = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "WelmeVo-uninstall-" + Guid.NewGuid().ToString("N"))).FullName,
                        Path.GetFileName(Application.ExecutablePath));
                    File.Copy(Application.ExecutablePath, copy);
                    var start = new ProcessStartInfo(copy);
                    start.AddArgument("/uninstall");
                    start.AddArgument(folder);
                    start.AddArgument(Process.GetCurrentProcess().Id.ToString());
                    Process.Start(start);
                    return;
                }
                Installer.Uninstall(folder);
                outcome = Installer.AppName + " was uninstalled.";
            }
            catch (Exception e)
            {
                outcome = e.Message;
            }
            MessageBox.Show(outcome, Installer.AppName + " Setup");
            return;
        }
        Application.EnableVisualStyles();
        Application.Run(new SetupWindow());
    }
}

/// <summary>Where to install, the desktop shortcut, for beta the site account, then Install.</summary>
sealed class SetupWindow : Form
{
    readonly TextBox folder = new() { Width = 440 };
    readonly CheckBox desktop = new() { Text = "Add a shortcut to the desktop", Checked = true, AutoSize = true };
    readonly TextBox name = new() { Width = 220 };
    readonly TextBox password = new() { Width = 220, UseSystemPasswordChar = true };
    readonly Button install = new() { Text = "Install" };
    readonly ProgressBar bar = new() { Width = 440 };
    readonly Label status = new() { AutoSize = true, MaximumSize = new Size(440, 0) };
    // Closing the window cancels what runs.
    readonly CancellationTokenSource closing = new();

    public SetupWindow()
    {
        Text = Installer.AppName + " Setup";
        folder.Text = Installer.InstalledFolder() ?? Installer.DefaultFolder;
        var browse = new Button { Text = "Browse...", AutoSize = true };
        browse.Click += (_, _) =>
        {
            using var pick = new FolderBrowserDialog { SelectedPath = folder.Text };
            if (pick.ShowDialog(this) == DialogResult.OK) folder.Text = pick.SelectedPath;
        };
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
        layout.Controls.AddRange([new Label { Text = "Install " + Installer.AppName + " in:", AutoSize = true }, folder, browse, desktop]);
        if (Installer.IsBeta)
            layout.Controls.AddRange([new Label { Text = "Beta tester name:", AutoSize = true }, name,
                new Label { Text = "Password:", AutoSize = true }, password]);
        layout.Controls.AddRange([install, bar, status]);
        Controls.Add(layout);
        ClientSize = new Size(470, Installer.IsBeta ? 370 : 250);
        install.Click += Install;
        FormClosing += (_, _) => closing.Cancel();
    }

    async void Install(object sender, EventArgs e)
    {
        install.Enabled = false;
        try
        {
            // Each click signs in with what the boxes hold, so another account can be tried.
            if (Installer.IsBeta && await Installer.BetaLoginAsync(name.Text, password.Text, closing.Token) is { } error)
            {
                status.Text = error;
                return;
            }
            var release = await Installer.LatestAsync(closing.Token);
            await Installer.InstallAsync(release, folder.Text, desktop.Checked,
                new Progress<(string Status, int Percent)>(p => { status.Text = p.Status; bar.Value = p.Percent; }), closing.Token);
        }
        catch (Exception problem)
        {
            // The innermost message says why: a refused certificate's reason travels inside TLS's alert.
            status.Text = problem.GetBaseException().Message;
        }
        finally
        {
            install.Enabled = true;
        }
    }
}
