using System;
using Avalonia;
using Avalonia.Markup.Xaml;
using DD2CoopLauncher.App.ViewModels;
using DD2CoopLauncher.App.Views;

namespace DD2CoopLauncher.App;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm     = new MainWindowViewModel(Program.Controller, Program.InitialArg);
            var window = new MainWindow { DataContext = vm };
            desktop.MainWindow = window;

            // While the view model requires a confirmed close, cancel the shutdown
            // and route it through the window's own close handling instead.
            desktop.ShutdownRequested += (_, e) =>
            {
                if (!vm.CampaignCloseRequired) return;
                e.Cancel = true;
                window.Close();
            };

            // Started only after the shutdown handler is attached.
            vm.StartController();
        }

        base.OnFrameworkInitializationCompleted();
    }
}

internal static class Program
{
    private static Mutex? _single;

    public static LauncherController? Controller { get; private set; }
    public static string? InitialArg { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // CLI: --gen-manifest [version]
        //   Generates a download manifest for the detected install.
        if (args.Length >= 1 && args[0] == "--gen-manifest")
        {
            // With no window in this mode, log lines go to the console.
            Log.OnLine += Console.WriteLine;
            var version = args.Length >= 2 ? args[1] : "unknown";
            var path = ManifestGenerator.Generate(InstallPaths.Detect(), version);
            Console.WriteLine($"Wrote {path}");
            return 0;
        }

        // CLI: --gen-payload [version]
        //   Packs the currently-installed files into a payload archive.
        //   The version defaults to today's date.
        if (args.Length >= 1 && args[0] == "--gen-payload")
        {
            Log.OnLine += Console.WriteLine;
            var version = args.Length >= 2
                ? args[1]
                : DateTime.Now.ToString("yyyy-MM-dd");
            try
            {
                var path = PayloadBuilder.Build(InstallPaths.Detect(), version);
                Console.WriteLine($"Payload written to {path}");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Payload build FAILED: {ex.Message}");
                return 1;
            }
        }

        // Held in a static field so the mutex stays alive, and owned, for the whole run. It is
        // taken only after the CLI modes, so those can run beside an open launcher. One per user: the
        // name is keyed to the per-user folder and machine-wide (a plain name is per terminal session
        // on Linux, and one session for every process namespace).
        string user = Platform.UserDir(Environment.SpecialFolder.LocalApplicationData, ".local", "share") ?? "";
        _single = new Mutex(true, @"Global\DD2CoopLauncher_SingleInstance_"
            + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(user)))[..16], out var createdNew);
        if (!createdNew)
        {
            Console.WriteLine("DD2gether is already running on this machine.");
            return 3;
        }

        // Both properties must be set before Avalonia starts, because App reads them during
        // framework initialization.
        InitialArg = ParseInitialArg(args);
        Controller = new LauncherController();

        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Runs even if the UI loop throws, so the controller is always stopped on exit.
            Controller?.Stop();
        }
    }

    /// Accepted requests: "host" | "join CODE".
    private static string? ParseInitialArg(string[] args)
    {
        if (args.Length < 1) return null;
        var first = args[0];
        if (first.Equals("host", StringComparison.OrdinalIgnoreCase)) return "host";
        // "join" without a code falls through to null. Matching is case-insensitive: "JOIN ABC"
        // becomes "join:ABC".
        if (first.Equals("join", StringComparison.OrdinalIgnoreCase) && args.Length >= 2)
            return $"join:{args[1]}";
        return null;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
