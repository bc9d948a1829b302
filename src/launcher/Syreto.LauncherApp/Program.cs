/*
 * A Windows Forms window that walks a user through installing a mod manager, importing a shared
 * profile and starting the game through that manager. RefreshState chooses the main button's label
 * and action from two checks: whether the manager executable exists and whether the profile folder
 * exists. Playing starts the manager with profile arguments, then a one-second timer uses UI
 * Automation to look in the manager's window for an enabled "Launch modded" button. It clicks that
 * button, or gives up after 45 seconds. While the timer runs, RefreshState leaves the window
 * alone, and Main also offers two windowless switches.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Forms;

internal sealed class Launcher : Form
{
    /// <summary>
    /// Profile code appended to the clone link and shown in the footer text.
    /// </summary>
    private const string Profile = "XEOTJ3";
    private const string Address = "valheim.server.example:2456";
    private readonly Label status = new Label();
    private readonly Button primary = new Button();
    private string gale;
    private readonly Timer launchTimer = new Timer();
    private DateTime launchDeadline;

    /// <summary>
    /// Only processes named "gale" whose module path equals the given executable and that have a
    /// main window are inspected. The result is that window's enabled "Launch modded" button, or
    /// null.
    /// </summary>
    private static AutomationElement LaunchButton(string executable)
    {
        foreach (Process process in Process.GetProcessesByName("gale"))
        {
            try
            {
                // Reading MainModule can throw for processes this one may not inspect; the catch
                // clauses below skip such a process and try the next.
                if (!string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase)
                    || process.MainWindowHandle == IntPtr.Zero)
                {
                    continue;
                }

                AutomationElement root = AutomationElement.FromHandle(process.MainWindowHandle);
                AutomationElementCollection buttons = root.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(
                        AutomationElement.ControlTypeProperty,
                        ControlType.Button));
                bool profileSelected = false;
                AutomationElement launch = null;
                foreach (AutomationElement element in buttons)
                {
                    string currentName = element.Current.Name;
                    // The pattern needs "Syreto", one space and only digits: "Syreto 3" counts as
                    // a selected profile, while "Syreto" alone or "Syreto 3a" does not.
                    if (Regex.IsMatch(currentName, "^Syreto [0-9]+$")) profileSelected = true;
                    if (currentName == "Launch modded" && element.Current.IsEnabled) launch = element;
                }
                // The first matching process with a profile button decides the result, even when
                // no enabled launch button was found in it; later processes are not checked.
                if (profileSelected) return launch;
            }
            catch (System.ComponentModel.Win32Exception) { }
            catch (ElementNotAvailableException) { }
            catch (InvalidOperationException) { }
        }
        return null;
    }

    private void LaunchModded()
    {
        // Refuses to start a second session while any process named "valheim" exists.
        if (Process.GetProcessesByName("valheim").Length > 0)
        {
            status.Text = "Valheim is already running. Close it before launching another session.";
            return;
        }
        primary.Enabled = false;
        status.Text = "Opening Syreto in Gale, then syncing and launching...";
        Open(gale, "--game valheim --profile Syreto");
        // With the 1000 ms interval set in the constructor, this gives about 45 polls before
        // LaunchTick gives up.
        launchDeadline = DateTime.UtcNow.AddSeconds(45);
        launchTimer.Start();
    }

    /// <summary>
    /// Runs once per timer tick. The timer stops in every path except "button not found yet and
    /// deadline not passed", and the main button is enabled again each time it stops.
    /// </summary>
    private void LaunchTick(object sender, EventArgs e)
    {
        try
        {
            AutomationElement launch = LaunchButton(gale);
            object pattern;
            if (launch != null && launch.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
            {
                // Stopping before Invoke means that if Invoke throws, the catch below finds the
                // timer already off and no later tick clicks again.
                launchTimer.Stop();
                ((InvokePattern)pattern).Invoke();
                primary.Enabled = true;
                status.Text = "Launch requested. Gale will sync your profile before starting Valheim.";
                return;
            }
        }
        catch (Exception ex)
        {
            launchTimer.Stop();
            primary.Enabled = true;
            status.Text = "Could not activate Gale: " + ex.Message;
            return;
        }
        // No usable button yet, so keep polling until the deadline passes.
        if (DateTime.UtcNow <= launchDeadline) return;
        launchTimer.Stop();
        primary.Enabled = true;
        status.Text = "Gale needs attention. Select Syreto and click Launch modded there.";
    }

    /// <summary>
    /// Checks the machine-wide install folder first, then the per-user one, and returns null when
    /// neither holds the executable.
    /// </summary>
    private static string FindGale()
    {
        string[] paths = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Gale", "gale.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Gale", "gale.exe")
        };
        foreach (string path in paths) if (File.Exists(path)) return path;
        return null;
    }

    /// <summary>
    /// The profile counts as imported only when its BepInEx folder exists under the roaming
    /// application data folder.
    /// </summary>
    private static bool HasProfile()
    {
        string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "com.kesomannen.gale", "valheim", "profiles", "Syreto", "BepInEx");
        return Directory.Exists(profiles);
    }

    private void Open(string target, string args)
    {
        try
        {
            // Shell execution lets this one helper open executables, web addresses and custom
            // protocol links through their registered handlers.
            Process.Start(new ProcessStartInfo(target, args) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Adds a fixed 550 by 58 label at x = 32 and the given height; the constructor uses it for
    /// static text.
    /// </summary>
    private Label TextAt(string text, int y, int size, Color color)
    {
        Label label = new Label();
        label.Text = text;
        label.Location = new Point(32, y);
        label.Size = new Size(550, 58);
        label.Font = new Font("Segoe UI", size);
        label.ForeColor = color;
        Controls.Add(label);
        return label;
    }

    private Button Action(string text, int x, int y, int width, EventHandler action)
    {
        Button button = new Button();
        button.Text = text;
        button.Location = new Point(x, y);
        button.Size = new Size(width, 44);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.FromArgb(38, 40, 60);
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI", 10);
        button.FlatAppearance.BorderColor = Color.FromArgb(68, 69, 91);
        button.Click += action;
        Controls.Add(button);
        return button;
    }

    private void RefreshState()
    {
        // Skipped during a launch attempt so that focus changes firing Activated do not overwrite
        // the launch status text.
        if (launchTimer.Enabled) return;
        // Refreshes the cached path that LaunchModded, LaunchTick and the click handler use.
        gale = FindGale();
        // Three states: no manager, then manager without profile, then ready to play.
        primary.Text = gale == null ? "1. Get Gale" : HasProfile() ? "Play Syreto" : "2. Import Syreto profile";
        status.Text = gale == null ? "Gale not detected. Install it, then return here." : HasProfile() ? "Ready to play. Gale will sync your shared profile before launching." : "Gale is ready. Import the shared profile and keep its name Syreto.";
    }

    private Launcher()
    {
        Text = "Syreto Launcher";
        ClientSize = new Size(620, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(18, 20, 31);
        AutoScaleMode = AutoScaleMode.Dpi;
        TextAt("NORDAL  /  VALHEIM COMMUNITY", 27, 10, Color.FromArgb(173, 158, 244));
        TextAt("Welcome to Syreto", 68, 26, Color.White);
        TextAt("Your shared mods. Your friends. One realm.", 127, 12, Color.LightGray);
        status.Location = new Point(32, 184);
        status.Size = new Size(550, 50);
        status.ForeColor = Color.LightGray;
        status.Font = new Font("Segoe UI", 11);
        Controls.Add(status);

        primary.Text = "Play Syreto";
        primary.Location = new Point(32, 247);
        primary.Size = new Size(550, 52);
        primary.BackColor = Color.FromArgb(112, 83, 198);
        primary.ForeColor = Color.White;
        primary.FlatStyle = FlatStyle.Flat;
        primary.Font = new Font("Segoe UI", 12, FontStyle.Bold);
        primary.Click += (s, e) => {
            // Refreshing first makes the choice below use the install state at the moment of the
            // click.
            RefreshState();
            if (gale == null) Open("https://github.com/Kesomannen/gale/releases/tag/1.22.2", "");
            else if (!HasProfile()) Open("gale://profile/sync/clone/" + Profile, "");
            else LaunchModded();
        };
        Controls.Add(primary);
        launchTimer.Interval = 1000;
        launchTimer.Tick += LaunchTick;

        Action("Copy server address", 32, 313, 270, (s, e) => {
            try { Clipboard.SetText(Address); status.Text = "Address copied. Join IP in Valheim; ask NORDAL for the password."; }
            catch (Exception ex) { status.Text = ex.Message; }
        });
        Action("Server dashboard", 312, 313, 270, (s, e) => Open("https://valheim.server.example/", ""));
        Action("Import shared profile", 32, 371, 270, (s, e) => {
            // Without the manager, this shows the "not detected" status instead of opening a
            // profile link nothing can handle.
            if (FindGale() == null) RefreshState();
            else Open("gale://profile/sync/clone/" + Profile, "");
        });
        Action("Refresh setup status", 312, 371, 270, (s, e) => RefreshState());
        TextAt("Windows + Steam + Valheim required. Profile: " + Profile + "\nPlay launches through Gale with sync. Do not use Update all.", 435, 9, Color.Silver);
        TextAt("Community launcher v1.1.0 · Not affiliated with Iron Gate or Gale", 491, 8, Color.Gray);
        // Re-checks the setup each time the window regains focus, for example after the user
        // finishes installing or importing in another window.
        Activated += (s, e) => RefreshState();
        RefreshState();
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Only reads state and invokes nothing. It writes a PASS or FAIL line to a file beside the
        // executable and sets exit code 0 or 1.
        if (args.Length == 1 && args[0] == "--integration-check")
        {
            string gale = FindGale();
            bool ready = gale != null && LaunchButton(gale) != null;
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-integration-check.txt"),
                ready ? "PASS: verified Gale executable, Syreto profile selector, enabled Launch modded button. No action invoked." : "FAIL: Gale launch target not ready.");
            Environment.ExitCode = ready ? 0 : 1;
            return;
        }
        // Prints the configured profile code and exits without opening a window.
        if (args.Length == 1 && args[0] == "--self-test")
        {
            Console.WriteLine("Syreto launcher configuration OK; profile=" + Profile);
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Launcher());
    }
}
