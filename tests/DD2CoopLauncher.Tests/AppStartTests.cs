/*
 * Checks that the program's App and main window start on Avalonia's headless platform, and that
 * the command-line modes of Program.Main write their manifest and payload beside the launcher. The
 * assembly attribute tells the headless xUnit runner to build its app through BuildAvaloniaApp, so
 * AvaloniaFact tests run inside that app. The command-line test redirects HOME and Console.Out,
 * then restores both and deletes everything it wrote in its finally block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using DD2CoopLauncher.App.ViewModels;
using DD2CoopLauncher.App.Views;

[assembly: AvaloniaTestApplication(typeof(DD2CoopLauncher.Tests.AppStartTests))]

namespace DD2CoopLauncher.Tests;

// The start job: the program's App (its XAML, the Fluent theme) and main window on Avalonia's
// headless platform.
public sealed class AppStartTests
{
    /// <summary>
    /// The AvaloniaTestApplication attribute finds this method by name; it configures the real App
    /// type with default headless options, so the XAML and theme under test are the shipped ones.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DD2CoopLauncher.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void Main_window_builds_from_its_xaml_with_the_view_model_and_shows_the_five_tabs()
    {
        // The view model gets a fresh LauncherController; the window is shown, not just
        // constructed, before its logical tree is searched.
        var vm = new MainWindowViewModel(new LauncherController(), null);
        var window = new MainWindow { DataContext = vm };
        window.Show();

        // Takes the first TabControl in the logical tree; the header check below also fixes the
        // tab order, so reordering tabs in the XAML fails this test.
        var tabs = window.GetLogicalDescendants().OfType<TabControl>().First();
        Assert.Equal(new[] { "Play", "Lobbies", "Files", "Diagnostics", "Save Management" },
            tabs.Items.Cast<TabItem>().Select(tab => tab.Header as string));
        // Setting the index on the view model must move the control's SelectedIndex, which checks
        // the binding from view model to view; 4 is the last of the five tabs.
        vm.SelectedTabIndex = MainWindowViewModel.SaveManagementTabIndexValue;
        Assert.Equal(4, tabs.SelectedIndex);
        // The window gave the view model its dialogs.
        Assert.NotNull(vm.PickFolderAsync);
        Assert.NotNull(vm.ConfirmDeleteCampaignAsync);
        window.Close();
    }

    // The command-line modes through Program.Main, from a dev checkout layout: the launcher's folder
    // (this test's) with socket_files in it, and a HOME whose settings name the game folder.
    [Fact]
    public void Command_line_modes_write_the_manifest_and_the_payload_and_print_where()
    {
        // The test output folder is treated as the launcher's folder, so the manifest, payload and
        // socket_files created there are deleted in the finally block.
        string exe = AppContext.BaseDirectory, home = Directory.CreateTempSubdirectory("app-cli-").FullName;
        string game = Path.Combine(home, "game"), sockets = Path.Combine(exe, InstallPaths.SocketFilesDirName);
        // Each game file gets a small Lua chunk that returns 1; the folders come from the relative
        // paths.
        foreach (string rel in new[] { "game/DD2.exe", "game/reframework/autorun/coop_controller.lua", "game/reframework/autorun/coop_tick_toggles.lua",
                     "game/reframework/autorun/coop_save_profile.lua", "game/reframework/autorun/coop/net.lua" })
            Write(Path.Combine(home, rel), "-- stand-in\nreturn 1\n");
        // Every path IntegrityChecker lists as a socket file gets a one-byte file.
        foreach (string rel in IntegrityChecker.SocketFiles) Write(Path.Combine(sockets, rel), "x");
        // The folder path is serialized on its own so any backslashes or quotes in it are escaped
        // inside the JSON string.
        Write(Path.Combine(home, ".local/share/DD2gether/settings.json"), "{\"dd2_root\": " + System.Text.Json.JsonSerializer.Serialize(game) + "}");
        string? oldHome = Environment.GetEnvironmentVariable("HOME"), oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var oldOut = Console.Out;
        var output = new StringWriter();
        try
        {
            Environment.SetEnvironmentVariable("HOME", home);
            // XDG_DATA_HOME is cleared so the settings file just written under HOME/.local/share
            // is the one read.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Console.SetOut(output);
            // Both modes must return exit code 0 and are given the same version string, which the
            // payload check below reads back.
            Assert.Equal(0, DD2CoopLauncher.App.Program.Main(["--gen-manifest", "2025-05-06"]));
            Assert.Equal(0, DD2CoopLauncher.App.Program.Main(["--gen-payload", "2025-05-06"]));
            Assert.NotNull(IntegrityChecker.LoadManifest(Path.Combine(exe, InstallPaths.ManifestName)));
            Assert.Equal("2025-05-06", PayloadBuilder.Load(Path.Combine(exe, PayloadBuilder.DirName))?.Version);
            Assert.Contains("Wrote " + Path.Combine(exe, InstallPaths.ManifestName), output.ToString());
            Assert.Contains("Payload written to " + Path.Combine(exe, PayloadBuilder.DirName), output.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            // Removed once for each of the two Main calls; removing a handler that is not attached
            // does nothing.
            Log.OnLine -= Console.WriteLine;
            Log.OnLine -= Console.WriteLine;
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            foreach (string dir in new[] { sockets, Path.Combine(exe, PayloadBuilder.DirName), home })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            File.Delete(Path.Combine(exe, InstallPaths.ManifestName));
        }
    }

    /// <summary>
    /// Creates the parent folders first, so callers can pass any nested relative path.
    /// </summary>
    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
