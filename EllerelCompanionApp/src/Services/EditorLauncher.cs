/*
 * Opens a source file at a given line in an external editor and reports success as a bool plus a
 * user-facing message. TryOpen resolves AUTO by probing for Rider, then VS Code, then Visual
 * Studio on Windows, and hands off to a per-editor opener. Each opener looks for a launcher on
 * PATH, in fixed install folders or through vswhere, then starts it with that editor's arguments
 * through TryStart, which returns false instead of throwing. Failures go through Fail, so the out
 * message is always set.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ellerel.Companion.App.Services;

internal static class EditorLauncher
{
    public static bool TryOpen(EditorKind editor, string file, int line, out string message)
    {
        // Detection runs only for AUTO. An editor picked explicitly is used even if it is not
        // installed, and its opener then reports it missing.
        var resolved = editor == EditorKind.AUTO ? Detect() : editor;

        // The default arm handles AUTO when Detect found nothing, and any other enum value.
        return resolved switch
        {
            EditorKind.RIDER => TryOpenRider(file, line, out message),
            EditorKind.VS_CODE => TryOpenVsCode(file, line, out message),
            EditorKind.VISUAL_STUDIO => TryOpenVisualStudio(file, out message),
            _ => Fail("No supported editor found - select one in the toolbar.", out message),
        };
    }

    private static EditorKind Detect()
    {
        // The order sets preference: Rider wins when both Rider and VS Code are present. The
        // opener later calls FindRider again, so the disk is probed twice.
        if (FindRider() is not null)
        {
            return EditorKind.RIDER;
        }

        if (FindVsCode() is not null)
        {
            return EditorKind.VS_CODE;
        }

        // Returning AUTO here means nothing was found, and TryOpen's default arm turns it into the
        // failure message. On Windows, Visual Studio is chosen without checking that it exists.
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? EditorKind.VISUAL_STUDIO : EditorKind.AUTO;
    }

    private static bool TryOpenRider(string file, int line, out string message)
    {
        var rider = FindRider();
        // Arguments go through ArgumentList, so a path with spaces stays one argument. The line is
        // formatted with the invariant culture so its digits do not depend on the user's locale.
        if (rider is not null && TryStart(rider, ["--line", line.ToString(CultureInfo.InvariantCulture), file]))
        {
            message = $"Opened {Path.GetFileName(file)}:{line} in Rider.";
            return true;
        }

        // This is the macOS fallback when no launcher script was found: `open -na Rider.app`
        // starts the app bundle and passes everything after --args to Rider.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            && TryStart("open", ["-na", "Rider.app", "--args", "--line", line.ToString(CultureInfo.InvariantCulture), file]))
        {
            message = $"Opened {Path.GetFileName(file)}:{line} in Rider.";
            return true;
        }

        return Fail("Rider was not found (no 'rider' launcher on PATH or in JetBrains Toolbox).", out message);
    }

    private static bool TryOpenVsCode(string file, int line, out string message)
    {
        var code = FindVsCode();
        // VS Code takes the file and line as one value after --goto, for example "/src/App.cs:42".
        if (code is not null && TryStart(code, ["--goto", $"{file}:{line}"]))
        {
            message = $"Opened {Path.GetFileName(file)}:{line} in VS Code.";
            return true;
        }

        return Fail("VS Code was not found (no 'code' launcher on PATH).", out message);
    }

    private static bool TryOpenVisualStudio(string file, out string message)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Fail("Visual Studio is only available on Windows.", out message);
        }

        var visualStudio = FindVisualStudio();
        // /Edit carries no line argument, so the line is dropped and the success message says so.
        if (visualStudio is not null && TryStart(visualStudio, ["/Edit", file]))
        {
            message = $"Opened {Path.GetFileName(file)} in Visual Studio (line navigation is not supported).";
            return true;
        }

        return Fail("Visual Studio was not found via vswhere.", out message);
    }

    private static string? FindRider()
    {
        // The Windows launchers are .cmd scripts, so the name must include the extension for
        // File.Exists to match.
        var onPath = FindOnPath(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "rider.cmd" : "rider");
        if (onPath is not null)
        {
            return onPath;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The fallback is the JetBrains Toolbox scripts folder, with one fixed path per OS; Linux
        // and any other OS use ~/.local/share.
        var candidates = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? new[] { Path.Combine(home, "Library/Application Support/JetBrains/Toolbox/scripts/rider") }
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? new[]
                {
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "JetBrains/Toolbox/scripts/rider.cmd"),
                }
                : new[] { Path.Combine(home, ".local/share/JetBrains/Toolbox/scripts/rider") };

        return candidates.FirstOrDefault(File.Exists);
    }

    private static string? FindVsCode()
    {
        var onPath = FindOnPath(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "code.cmd" : "code");
        if (onPath is not null)
        {
            return onPath;
        }

        // Only macOS gets fixed fallback folders. Elsewhere the empty array makes this return
        // null.
        return (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? new[] { "/usr/local/bin/code", "/opt/homebrew/bin/code" }
                : Array.Empty<string>()).FirstOrDefault(File.Exists);
    }

    private static string? FindVisualStudio()
    {
        var vsWhere = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Microsoft Visual Studio/Installer/vswhere.exe");
        if (!File.Exists(vsWhere))
        {
            return null;
        }

        try
        {
            // vswhere is asked for the executable path of the newest install. Redirecting its
            // output requires UseShellExecute to be false.
            using var process = Process.Start(new ProcessStartInfo(vsWhere, "-latest -property productPath")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });

            // The output is read to the end before waiting, so a full pipe cannot stall the child;
            // the wait itself is capped at 5000 ms.
            var productPath = process!.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(5000);
            // Empty output, meaning no install, or a path that no longer exists both give null.
            return productPath.Length > 0 && File.Exists(productPath) ? productPath : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    private static string? FindOnPath(string executable)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (path is null)
        {
            return null;
        }

        // Empty segments are dropped. The first PATH directory that contains the file wins, the
        // same order a shell uses.
        var directories = path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return directories.Select(directory => Path.Combine(directory, executable)).FirstOrDefault(File.Exists);
    }

    private static bool TryStart(string executable, string[] arguments)
    {
        try
        {
            var info = new ProcessStartInfo(executable) { UseShellExecute = false };
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }

            // The handle is disposed at once while the editor keeps running. True means only that
            // a process started, not that the file opened.
            using var process = Process.Start(info);
            return process is not null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sets the message and returns false, so a caller can fail in one return expression.
    /// </summary>
    private static bool Fail(string reason, out string message)
    {
        message = reason;
        return false;
    }
}
