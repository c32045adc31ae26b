/*
 * The companion's main window; its constructor only loads the XAML-defined content.
 */
using Avalonia.Controls;

namespace Ellerel.Companion.App.Views;

internal sealed partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
