/*
 * Builds a temporary windir tree, optionally with an xmltv.xml listing, runs ChannelIt.exe against
 * it and checks the ChannelInfo.xml it leaves in the QuickGuide folder and its console messages.
 * Windir, ChannelInfo and Run are internal so GuideSyncTests can produce a real ChannelIt lineup
 * to feed GuideSync.
 */
using System.Xml.Linq;
using Xunit;

namespace QuickGuide.Tests;

public class ChannelItTests
{
    // A windir folder holding ehome\BladeRunnerPro\GuideData and QuickGuide.
    internal static string Windir(string? listing, bool quickGuideFolder = true)
    {
        var windir = Programs.NewFolder();
        var repository = Path.Combine(windir, "ehome", "BladeRunnerPro");
        // GuideData is always created and QuickGuide only on request, so a test can make writing
        // ChannelInfo.xml fail; a null listing leaves xmltv.xml absent.
        Directory.CreateDirectory(Path.Combine(repository, "GuideData"));
        if (quickGuideFolder)
            Directory.CreateDirectory(Path.Combine(repository, "QuickGuide"));
        if (listing != null)
            File.WriteAllText(Path.Combine(repository, "GuideData", "xmltv.xml"), listing);
        return windir;
    }

    internal static string ChannelInfo(string windir) => Path.Combine(windir, "ehome", "BladeRunnerPro", "QuickGuide", "ChannelInfo.xml");

    /// <summary>
    /// One folder serves as both the working directory and the windir environment variable.
    /// </summary>
    internal static (int ExitCode, string Output) Run(string windir) => Programs.Run(Programs.ChannelItExe, windir, windir);

    [Fact]
    public void WritesOneChannelForEachDisplayName()
    {
        var windir = Windir("""
            <tv>
              <channel id="a"><display-name> Alpha </display-name><display-name>Alpha HD</display-name></channel>
              <channel id="b"><display-name>Beta</display-name></channel>
              <programme start="20261211060000" stop="20261211070000" channel="Beta"><title>x</title></programme>
            </tv>
            """);

        var (exitCode, output) = Run(windir);

        Assert.Equal(0, exitCode);
        // Two channel elements are counted, yet three lineup entries are expected below, one for
        // each display-name.
        Assert.Contains("Found 2 channels.", output);
        Assert.Contains("Process complete...", output);
        var channels = XDocument.Load(ChannelInfo(windir)).Root!.Elements("channel")
            .Select(c => (string)c.Element("name")! + "|" + (string)c.Element("channelID")! + "|" + (string)c.Element("virtualchannel")!);
        // Names are trimmed (" Alpha " becomes Alpha), channelID repeats the name, and virtual
        // channels run 1, 2, 3 in document order across both channels.
        Assert.Equal(new[] { "Alpha|Alpha|1", "Alpha HD|Alpha HD|2", "Beta|Beta|3" }, channels);
    }

    [Fact]
    public void SkipsWhenChannelInfoExistsOrThereIsNothingToRead()
    {
        var existing = Windir("<tv><channel id=\"a\"><display-name>A</display-name></channel></tv>");
        // A ChannelInfo.xml that is already there must be left exactly as written.
        File.WriteAllText(ChannelInfo(existing), "<monster />");
        var output = Run(existing).Output;
        Assert.Contains("ChannelInfo.xml already exists.", output);
        Assert.Contains("Skipping process...", output);
        Assert.Equal("<monster />", File.ReadAllText(ChannelInfo(existing)));

        // A listing with no channels must not produce a file.
        var empty = Windir("<tv />");
        output = Run(empty).Output;
        Assert.Contains("Found 0 channels.", output);
        Assert.Contains("Skipping process...", output);
        Assert.False(File.Exists(ChannelInfo(empty)));

        var noListing = Windir(null);
        output = Run(noListing).Output;
        Assert.Contains("Could not find file", output);
        Assert.Contains("xmltv.xml", output);
        Assert.Contains("Skipping process...", output);

        // Without the QuickGuide folder the write fails; the error text is printed, the process is
        // skipped and no unhandled exception escapes.
        var noFolder = Windir("<tv><channel id=\"a\"><display-name>A</display-name></channel></tv>", quickGuideFolder: false);
        output = Run(noFolder).Output;
        Assert.Contains("Could not find a part of the path", output);
        Assert.Contains("Skipping process...", output);
        Assert.DoesNotContain("Unhandled", output);
    }
}
