using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Ellerel.Companion.App.Services;
using Ellerel.Companion.App.ViewModels;
using Ellerel.Companion.App.Views;
using Ellerel.CompanionProtocol;

namespace Ellerel.Companion.App;

internal sealed partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new MainWindowViewModel();
            var window = new MainWindow { DataContext = viewModel };
            // Both are copied into each tab when it is created, so they are set before any
            // document can arrive.
            viewModel.RenderScaling = window.RenderScaling;
            viewModel.CopyToClipboard = text => window.Clipboard?.SetTextAsync(text);
            desktop.MainWindow = window;

            // The server calls back on pool threads; tabs are made on the UI thread.
            var server = new DocumentServer(CompanionProtocolInfo.DEFAULT_PORT,
                envelope => Dispatcher.UIThread.Post(() => viewModel.LoadDocument(envelope)));
            server.Start();
            viewModel.Status = $"Listening on 127.0.0.1:{CompanionProtocolInfo.DEFAULT_PORT} - waiting for documents.";
            desktop.Exit += (_, _) => server.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
