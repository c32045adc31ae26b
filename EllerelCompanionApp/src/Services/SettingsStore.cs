/*
 * Keeps the editor choice and the snap flag as indented JSON in a per-user app-data file. Load
 * gives defaults when the file is missing, unreadable, malformed or deserializes to null. Save
 * creates the folder and overwrites the file, ignoring IO and permission errors.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ellerel.Companion.App.Services;

/// <summary>
/// Defaults are AUTO editor detection with snapping off; new CompanionSettings() with no arguments
/// yields them.
/// </summary>
internal sealed record CompanionSettings(EditorKind Editor = EditorKind.AUTO, bool SnapToElements = false);

/// <summary>
/// Persists companion settings across launches in the app data folder.
/// </summary>
internal static class SettingsStore
{
    /// <summary>
    /// The string converter stores Editor by name, for example "RIDER" rather than a number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static CompanionSettings Load()
    {
        try
        {
            var path = SettingsPath;
            if (File.Exists(path))
            {
                // A file holding only "null" deserializes to null, so ?? still returns a usable
                // object.
                return JsonSerializer.Deserialize<CompanionSettings>(File.ReadAllText(path), JsonOptions)
                       ?? new CompanionSettings();
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Fall back to defaults below.
        }

        return new CompanionSettings();
    }

    public static void Save(CompanionSettings settings)
    {
        try
        {
            var path = SettingsPath;
            // The folder may not exist on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Settings are best-effort; not being able to persist them is not fatal.
        }
    }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "EllerelCompanion",
        "settings.json");
}
