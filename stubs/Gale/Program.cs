// Stand-in for the Gale mod manager: a window with the profile's button and "Launch modded", which closes it; the game itself is not here.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class Gale
{
    [STAThread]
    private static void Main(string[] args)
    {
        string game = args[Array.IndexOf(args, "--game") + 1];
        string profile = args[Array.IndexOf(args, "--profile") + 1];
        string plugins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "com.kesomannen.gale", game, "profiles", profile, "BepInEx", "plugins");
        Form window = new Form();
        window.Text = "Gale";
        window.ClientSize = new Size(320, 120);
        Button selector = new Button();
        selector.Text = profile + " " + (Directory.Exists(plugins) ? Directory.GetFileSystemEntries(plugins).Length : 0);
        selector.Location = new Point(16, 16);
        selector.Size = new Size(288, 36);
        Button launch = new Button();
        launch.Text = "Launch modded";
        launch.Location = new Point(16, 68);
        launch.Size = new Size(288, 36);
        launch.Click += (s, e) => window.Close();
        window.Controls.Add(selector);
        window.Controls.Add(launch);
        Application.Run(window);
    }
}
