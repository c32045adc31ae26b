using Avalonia.Controls;

namespace Ellerel.Companion.App.Views;

/// <summary>
/// One rendered page with its overlay. Pointer positions on it are in the overlay's space: dips
/// from the page's top-left corner.
/// </summary>
internal sealed partial class PageView : UserControl
{
    public PageView() => InitializeComponent();
}
