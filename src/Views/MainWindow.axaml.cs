/*
 * Code-behind for the main window: it lays out the mod and game card lists as horizontal wrap
 * panels and handles three browse buttons, each opening a single-folder picker and passing the
 * chosen local path to the view model. Handlers do nothing when the data context is another type
 * or no folder is picked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ModManager.ViewModels;

namespace ModManager.Views;

/// <summary>
/// Main window class
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Both lists use this factory, so cards wrap into rows rather than stacking.
        ModCards.ItemsPanel = new FuncTemplate<Panel?>(BuildItemsPanel);
        GameCards.ItemsPanel = new FuncTemplate<Panel?>(BuildItemsPanel);
    }

    /// <summary>
    /// Opens browsing dialog to select game folder path
    /// </summary>
    public async void BrowseGamePath_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select game folder",
            AllowMultiple = false
        });

        // An empty result means the picker was cancelled; a folder with no local path is passed on
        // as an empty string.
        if (result.Count > 0)
            vm.SetGamePath(result[0].TryGetLocalPath() ?? "");
    }

    /// <summary>
    /// Opens browsing dialog to select mod source path
    /// </summary>
    public async void BrowseSourcePath_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select mod source root",
            AllowMultiple = false
        });

        if (result.Count > 0)
            vm.EditModSourceRoot = result[0].TryGetLocalPath() ?? "";
    }

    /// <summary>
    /// Opens browsing dialog to select extra mod source path
    /// </summary>
    public async void BrowseExtraSourcePath_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        // The button's Tag names the extra source entry to update; without one there is nothing to
        // change.
        if (sender is not Button { Tag: ModManager.Models.SourceDirectory dir }) return;

        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select extra mod source directory",
            AllowMultiple = false
        });

        if (result.Count > 0)
            vm.SetExtraSourceRootPath(dir, result[0].TryGetLocalPath() ?? "");
    }

    /// <summary>
    /// Each call returns a new WrapPanel for the templates set in the constructor.
    /// </summary>
    private static Panel BuildItemsPanel()
    {
        return new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
    }
}
