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
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DD2CoopLauncher.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void Main_window_builds_from_its_xaml_with_the_view_model_and_shows_the_five_tabs()
    {
        var vm = new MainWindowViewModel(new LauncherController(), null);
        var window = new MainWindow { DataContext = vm };
        window.Show();

        var tabs = window.GetLogicalDescendants().OfType<TabControl>().First();
        Assert.Equal(new[] { "Play", "Lobbies", "Files", "Diagnostics", "Save Management" },
            tabs.Items.Cast<TabItem>().Select(tab => tab.Header as string));
        vm.SelectedTabIndex = MainWindowViewModel.SaveManagementTabIndexValue;
        Assert.Equal(4, tabs.SelectedIndex);
        // The window gave the view model its dialogs.
        Assert.NotNull(vm.PickFolderAsync);
        Assert.NotNull(vm.ConfirmDeleteCampaignAsync);
        window.Close();
    }
}
