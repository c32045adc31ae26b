/*
 * Holds the main window's state: the open document tabs, the selected tab, the status line and the
 * chosen editor. The editor is read from SettingsStore at construction and written back on every
 * change. LoadDocument wraps each incoming envelope in a new tab, passing on the current
 * RenderScaling and CopyToClipboard, so these must be set before documents arrive to reach the
 * tabs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ellerel.Companion.App.Services;
using Ellerel.CompanionProtocol;

namespace Ellerel.Companion.App.ViewModels;

internal sealed partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty] public partial string Title { get; set; } = "Ellerel Companion";
    [ObservableProperty] public partial string Status { get; set; } = "Starting…";
    [ObservableProperty] public partial EditorKind Editor { get; set; }
    [ObservableProperty] public partial DocumentTabViewModel? SelectedTab { get; set; }
    public ObservableCollection<DocumentTabViewModel> Tabs { get; } = [];
    public double RenderScaling { get; set; } = 1;

    public MainWindowViewModel()
    {
        // If the loaded value differs from the enum default, this assignment runs OnEditorChanged
        // and saves the settings again.
        Editor = SettingsStore.Load().Editor;
    }

    public Action<string>? CopyToClipboard { get; set; }

    public void LoadDocument(DocumentEnvelope envelope)
    {
        // The clipboard delegate is copied into the tab when it is created, so assigning
        // CopyToClipboard later does not reach tabs that are already open.
        var tab = new DocumentTabViewModel(envelope, DateTimeOffset.Now, RenderScaling)
        {
            CopyToClipboard = CopyToClipboard
        };
        Tabs.Add(tab);
        SelectedTab = tab;
        Status = $"{Tabs.Count} document(s) open - Ctrl/Cmd+Click an element to jump to its source.";
    }

    [RelayCommand]
    private void CloseTab(DocumentTabViewModel tab)
    {
        var index = Tabs.IndexOf(tab);
        if (index < 0)
            return;
        Tabs.RemoveAt(index);
        tab.Dispose();
        Status = $"{Tabs.Count} document(s) open - Ctrl/Cmd+Click an element to jump to its source.";
        // The tab that slid into the closed index is selected, or the new last tab; closing index
        // 2 of 3 leaves 2 tabs and selects Tabs[Min(2, 1)], the last one.
        if (ReferenceEquals(SelectedTab, tab))
            SelectedTab = Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)];
    }

    partial void OnEditorChanged(EditorKind value)
    {
        // Every change overwrites the stored settings with the new editor and false.
        SettingsStore.Save(new CompanionSettings(value, false));
    }

    public static EditorKind[] EditorChoices { get; } =
    [
        EditorKind.AUTO,
        EditorKind.RIDER,
        EditorKind.VS_CODE,
        EditorKind.VISUAL_STUDIO
    ];
}
