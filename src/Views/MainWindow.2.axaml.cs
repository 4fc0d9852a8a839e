using Avalonia.Controls;
using ModManager.Core.Interfaces;
using ModManager.Models;
using Avalonia.Platform.Storage;
using ModManager.Services;
using ModManager.Core.Functions;
using ModManager.Core.Extensions;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Tmds.DBus.Protocol;
using Avalonia.Interactivity;



namespace ModManager.Views
{
    public class MainWindow : Window
    {
        /// <summary>
        /// Returns a new panel on every call, so each items control gets its own instance rather
        /// than sharing one.
        /// </summary>
        private static Panel BuildItemsPanel()
        {
            // Horizontal orientation fills each row left to right and wraps to a new row when the
            // width runs out.
            return new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        }
    }
}
