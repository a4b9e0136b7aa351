using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DD2CoopLauncher.App.ViewModels;
using Rensania.UI;

namespace DD2CoopLauncher.App.Views;

public partial class MainWindow : Window
{
    /// <summary>A save time (a UTC file time) as the rest of the window shows it.</summary>
    public static FuncValueConverter<DateTime?, string> SaveTime { get; } = new(utc => SaveTimeLabel.Format(utc));

    /// <summary>Set once the view model has agreed to close, so the second Close goes through.</summary>
    private bool _closeAllowed;
    private bool _closeWaiting;

    public MainWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    /// <summary>Points the view model's hooks at this window's clipboard, pickers and dialogs.</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not MainWindowViewModel vm) return;
        vm.CopyToClipboard = text => Clipboard?.SetTextAsync(text);
        vm.PickFolderAsync = () => PickFolderAsync("Choose the Dragon's Dogma 2 folder (the one that contains DD2.exe)");
        vm.PickReportFolderAsync = () => PickFolderAsync("Choose where to save the bug report");
        vm.ConfirmDeleteCampaignAsync = ConfirmAsync;
        vm.ConfirmRestoreCampaignAsync = ConfirmAsync;
        vm.SaveManager.ConfirmDeleteAsync = ConfirmAsync;
    }

    /// <summary>Null when the picker is cancelled or the folder has no local path.</summary>
    private async Task<string?> PickFolderAsync(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <summary>A small yes/no dialog. Closing it any other way counts as no.</summary>
    private Task<bool> ConfirmAsync(string title, string message)
    {
        var yes = new Button { Content = "Yes" };
        var no = new Button { Content = "No" };
        var dialog = new Window
        {
            Title = title, Width = 440, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 16,
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { yes, no } }
                }
            }
        };
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        return dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// While a campaign needs a confirmed close, the close waits for the view model to finish it
    /// and goes through only when it agrees; otherwise the window stays open with its message.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_closeAllowed || DataContext is not MainWindowViewModel { CampaignCloseRequired: true } vm) return;
        e.Cancel = true;
        if (_closeWaiting) return;
        _closeWaiting = true;
        try
        {
            if (!await vm.FinishCampaignBeforeCloseAsync()) return;
            _closeAllowed = true;
            Close();
        }
        finally { _closeWaiting = false; }
    }
}
