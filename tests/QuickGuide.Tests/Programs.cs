/*
 * Locates the ChannelIt and GuideSync builds relative to the test output folder and runs them
 * under mono in a chosen working folder, returning the exit code and the combined output.
 */
using System.Diagnostics;

namespace QuickGuide.Tests;

// Starts the built programs with mono, as a user runs them.
static class Programs
{
    static readonly DirectoryInfo TestOutput = new(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    /// <summary>
    /// The folder five levels above the test output is taken as the repository root, and the output
    /// folder's parent name as the build configuration, so the tests run program builds of the same
    /// configuration.
    /// </summary>
    static readonly string Root = TestOutput.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
    static readonly string Configuration = TestOutput.Parent!.Name;

    public static string ChannelItExe =>
        Path.Combine(Root, "001_ChannelIt", "src", "ChannelIt", "ChannelIt", "bin", Configuration, "net48", "ChannelIt.exe");

    public static string GuideSyncOutput =>
        Path.Combine(Root, "002_Branches", "src", "GuideSync", "bin", Configuration, "net48");

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "quickguide-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static (int ExitCode, string Output) Run(string exe, string folder, string? windir = null)
    {
        var start = new ProcessStartInfo("mono", $"\"{exe}\"")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["TZ"] = "Europe/Berlin"; // not UTC, so that a listing's times read as local time would show
        if (windir != null)
            start.Environment["windir"] = windir;
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither redirected pipe can fill and block the child; the error text is appended after
        // the output.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}
