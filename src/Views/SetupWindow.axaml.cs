/*
 * Code-behind for the setup window: a browse button opens a single-folder picker and writes the
 * chosen folder's local path into the view model's GamePath.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ModManager.ViewModels;
using System;

namespace ModManager.Views;

public partial class SetupWindow : Window
{
    public SetupWindow() => InitializeComponent();

    private async void BrowseGamePath_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Select Game Folder", AllowMultiple = false });
        // A cancelled picker returns no folders, so nothing changes; a folder without a local path
        // stores an empty string.
        if (folders.Count > 0 && DataContext is SetupWindowViewModel vm)
            vm.GamePath = folders[0].TryGetLocalPath() ?? "";
    }
}
