/*
 * These tests load the launcher form from the Syreto.LauncherApp assembly by reflection and drive
 * it in-process through its private primary and status fields and its LaunchTick handler. They
 * also run the built exe under mono to check its command-line modes. Each test gets a fresh
 * temporary home that serves as the working directory and as the XDG data and config roots, so
 * setup detection sees only what the test creates there. A fake gale.exe shell script records its
 * arguments in a .args file next to itself, which shows how Gale was launched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public sealed class LauncherTests : IDisposable
{
    private static readonly Type LauncherType = Assembly.Load("Syreto.LauncherApp").GetType("Launcher");
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Syreto.LauncherApp.exe");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own random directory.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private Form launcher;

    public LauncherTests()
    {
        Directory.CreateDirectory(home);
        // InstallGale(home) puts Gale at Gale/gale.exe under this directory, and the Play tests
        // expect the launcher to detect it there.
        Environment.CurrentDirectory = home;
        // ImportProfile writes under config, and the setup-step test installs Gale under
        // data/Programs, so both paths stay inside home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
    }

    public void Dispose()
    {
        if (launcher != null) launcher.Dispose();
        Directory.Delete(home, true);
    }

    private Button Primary => (Button)Field("primary");

    private Label Status => (Label)Field("status");

    /// <summary>
    /// If the field is renamed, GetField returns null and the test fails with a
    /// NullReferenceException instead of an assertion message.
    /// </summary>
    private object Field(string name) => LauncherType.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher);

    private void Open()
    {
        // The true argument lets Activator use a non-public parameterless constructor.
        launcher = (Form)Activator.CreateInstance(LauncherType, true);
        launcher.Show();
    }

    /// <summary>
    /// Only direct children of the form are searched, and Single throws unless exactly one button
    /// has that text.
    /// </summary>
    private void Click(string text) => launcher.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

    /// <summary>
    /// Calling the timer handler directly with a null sender lets the test decide when a tick
    /// happens, without waiting on a real timer.
    /// </summary>
    private void Tick() => LauncherType.GetMethod("LaunchTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(launcher, new object[] { null, EventArgs.Empty });

    private string InstallGale(string folder)
    {
        string gale = Path.Combine(folder, "Gale", "gale.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(gale));
        // The script writes "$@" to "$0.args", so launching /x/gale.exe leaves its arguments in
        // /x/gale.exe.args. chmod is needed because the shebang only runs if the file is
        // executable.
        File.WriteAllText(gale, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        Process.Start("chmod", "+x " + gale).WaitForExit();
        return gale;
    }

    /// <summary>
    /// Creating just this folder is enough for the launcher to report the profile as imported, as
    /// the setup-step test shows.
    /// </summary>
    private void ImportProfile() => Directory.CreateDirectory(Path.Combine(home, "config", "com.kesomannen.gale", "valheim", "profiles", "Syreto", "BepInEx"));

    private static Process Mono(string mode)
    {
        // The exe path is quoted so that spaces in the base directory survive. Stdout is
        // redirected so that tests can read it after exit.
        Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + mode) { UseShellExecute = false, RedirectStandardOutput = true });
        process.WaitForExit();
        return process;
    }

    [Fact]
    public void SelfTestPrintsConfiguration()
    {
        Process process = Mono("--self-test");
        Assert.Equal("Syreto launcher configuration OK; profile=XEOTJ3", process.StandardOutput.ReadToEnd().Trim());
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void IntegrationCheckWithoutGaleWritesFail()
    {
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-integration-check.txt");
        // The old report is deleted first so that a stale file cannot satisfy the assertion.
        File.Delete(report);
        Assert.Equal(1, Mono("--integration-check").ExitCode);
        Assert.Equal("FAIL: Gale launch target not ready.", File.ReadAllText(report));
    }

    [Fact]
    public void RefreshShowsEachSetupStep()
    {
        Open();
        Assert.Equal("1. Get Gale", Primary.Text);
        Assert.StartsWith("Gale not detected.", Status.Text);
        InstallGale(Path.Combine(home, "data", "Programs"));
        Click("Refresh setup status");
        Assert.Equal("2. Import Syreto profile", Primary.Text);
        Assert.StartsWith("Gale is ready. Import the shared profile", Status.Text);
        ImportProfile();
        Click("Refresh setup status");
        Assert.Equal("Play Syreto", Primary.Text);
        Assert.StartsWith("Ready to play.", Status.Text);
    }

    [Fact]
    public void ImportWithoutGaleSaysGaleNotDetected()
    {
        Open();
        // Opening already shows "Gale not detected.", so clearing the text first proves that the
        // import click wrote it again.
        Status.Text = "";
        Click("Import shared profile");
        Assert.StartsWith("Gale not detected.", Status.Text);
    }

    [Fact]
    public void CopyServerAddressFillsClipboard()
    {
        Open();
        Click("Copy server address");
        Assert.Equal("valheim.server.example:2456", Clipboard.GetText());
        Assert.StartsWith("Address copied.", Status.Text);
    }

    [Fact]
    public void PlayWhileValheimRunsRefuses()
    {
        InstallGale(home);
        ImportProfile();
        string valheim = Path.Combine(home, "valheim");
        // A copy of sleep named valheim gives a running process with the game's name for 30
        // seconds. The finally block kills it.
        Process.Start("cp", "/bin/sleep " + valheim).WaitForExit();
        Process game = Process.Start(valheim, "30");
        try
        {
            Open();
            Assert.Equal("Play Syreto", Primary.Text);
            Primary.PerformClick();
            Assert.StartsWith("Valheim is already running.", Status.Text);
        }
        finally
        {
            game.Kill();
        }
    }

    [Fact]
    public void PlayOpensGaleThenAsksForAttentionAfterDeadline()
    {
        string gale = InstallGale(home);
        ImportProfile();
        Open();
        Assert.Equal("Play Syreto", Primary.Text);
        Primary.PerformClick();
        Assert.False(Primary.Enabled);
        Assert.StartsWith("Opening Syreto in Gale", Status.Text);
        // The script runs asynchronously, so this waits up to 50 × 100 ms = 5 s for its .args file
        // to appear.
        for (int i = 0; i < 50 && !File.Exists(gale + ".args"); i++) Thread.Sleep(100);
        Assert.Equal("--game valheim --profile Syreto", File.ReadAllText(gale + ".args").Trim());
        // A refresh and a tick before the deadline must both leave the launch in progress.
        Click("Refresh setup status");
        Tick();
        Assert.False(Primary.Enabled);
        Assert.StartsWith("Opening Syreto in Gale", Status.Text);

        // Moving the deadline one second into the past makes the next tick treat the launch as
        // timed out.
        LauncherType.GetField("launchDeadline", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(launcher, DateTime.UtcNow.AddSeconds(-1));
        Tick();
        Assert.True(Primary.Enabled);
        Assert.StartsWith("Gale needs attention.", Status.Text);
    }
}
