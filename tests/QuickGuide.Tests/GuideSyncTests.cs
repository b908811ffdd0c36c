/*
 * Each test copies GuideSync's build output into a fresh folder, writes an xmltv listing and a
 * ChannelInfo.xml lineup beside it, edits the chosen appSettings keys in GuideSync.exe.config,
 * runs the program under mono and loads the guide.xml it writes. Listing, Programme and Lineup
 * build the inputs as strings. Program, Airings and Attributes read back the MSEPG guide, where s
 * elements list channels, p elements hold programs with a No Data entry first, and ses and se
 * elements hold each channel's airings, which point to programs through p.
 */
using System.Xml.Linq;
using Xunit;

namespace QuickGuide.Tests;

public class GuideSyncTests
{
    /// <summary>
    /// These are left out of the copy so that a listing, lineup or guide already in the build
    /// output cannot stand in for the test's own files.
    /// </summary>
    static readonly string[] UserFiles = { "xmltv.xml", "ChannelInfo.xml", "guide.xml" };

    // Starts GuideSync in a new folder holding its build output, the listing and ChannelInfo.xml,
    // with the given settings changed in GuideSync.exe.config.
    static (int ExitCode, string Output, XDocument? Guide) Run(string? listing, string channelInfo, params (string Key, string Value)[] settings)
    {
        var folder = Programs.NewFolder();
        foreach (var file in Directory.GetFiles(Programs.GuideSyncOutput).Where(f => !UserFiles.Contains(Path.GetFileName(f))))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        if (listing != null)
            File.WriteAllText(Path.Combine(folder, "xmltv.xml"), listing);
        File.WriteAllText(Path.Combine(folder, "ChannelInfo.xml"), channelInfo);
        var config = Path.Combine(folder, "GuideSync.exe.config");
        var document = XDocument.Load(config);
        // Single throws when a key is missing or repeated, so a misspelt setting fails the test
        // instead of being silently ignored.
        foreach (var (key, value) in settings)
            document.Descendants("add").Single(a => (string?)a.Attribute("key") == key).SetAttributeValue("value", value);
        document.Save(config);

        var (exitCode, output) = Programs.Run(Path.Combine(folder, "GuideSync.exe"), folder);
        var guide = Path.Combine(folder, "guide.xml");
        // Guide is null when the run wrote no guide.xml, as happens when the listing is missing.
        return (exitCode, output, File.Exists(guide) ? XDocument.Load(guide) : null);
    }

    static string Listing(params string[] elements) => "<tv>" + string.Concat(elements) + "</tv>";

    static string Programme(string channel, string start, string stop, string inner) =>
        $"<programme start=\"{start}\" stop=\"{stop}\" channel=\"{channel}\">{inner}</programme>";

    /// <summary>
    /// Each channel's name doubles as its channelID, the same shape ChannelIt writes.
    /// </summary>
    static string Lineup(params (string Name, int VirtualChannel)[] channels) =>
        "<monster>" + string.Concat(channels.Select(c =>
            $"<channel><name>{c.Name}</name><channelID>{c.Name}</channelID><virtualchannel>{c.VirtualChannel}</virtualchannel></channel>")) + "</monster>";

    /// <summary>
    /// Single means titles must be unique within one guide; the lookup goes by the t attribute.
    /// </summary>
    static XElement Program(XDocument guide, string title) => guide.Descendants("p").Single(p => (string?)p.Attribute("t") == title);

    static IEnumerable<XElement> Airings(XDocument guide, string channel) =>
        guide.Descendants("ses").Single(s => (string?)s.Attribute("name") == channel).Elements("se");

    /// <summary>
    /// Missing attributes join as empty strings, so "1  1 8" records an absent c2.
    /// </summary>
    static string Attributes(XElement element, params string[] names) =>
        string.Join(" ", names.Select(n => (string?)element.Attribute(n)));

    [Fact]
    public void WritesTheGuideFromChannelItsLineup()
    {
        // B's display name has an ampersand and quotes, escaped in both the channel and the
        // programme's channel attribute; the assertions expect it unescaped in the s and ses
        // names.
        var listing = Listing(
            "<channel id=\"A\"><display-name>A</display-name></channel><channel id=\"B\"><display-name>B &amp; \"Co\"</display-name></channel>",
            "<channel id=\"C\"><display-name>C</display-name></channel>",
            Programme("A", "20261211060000", "20261211070000", "<title>Early</title>"),
            Programme("A", "20261211070000", "20261211080000", "<title>Late</title>"),
            Programme("B &amp; &quot;Co&quot;", "20261211060000", "20261211080000", "<title>Long</title>"),
            Programme("C", "20261211060000", "20261211070000", "<title>Hidden</title>"));
        var windir = ChannelItTests.Windir(listing);
        ChannelItTests.Run(windir);
        // ChannelIt numbers A, B and C as 1, 2 and 3. Setting C to 0 keeps C in the lineup with
        // virtual channel 0, and the guide is expected to drop C and its Hidden programme.
        var lineup = File.ReadAllText(ChannelItTests.ChannelInfo(windir)).Replace("<virtualchannel>3<", "<virtualchannel>0<");

        var (exitCode, _, guide) = Run(listing, lineup);

        Assert.Equal(0, exitCode);
        Assert.NotNull(guide);
        Assert.Equal("MSEPG", guide.Root!.Name.LocalName);
        // The guide bounds are the earliest start and latest stop of the kept channels: 06:00 from
        // A and B, and 08:00 from Late and Long.
        Assert.Equal("2026-12-11T06:00:00 2026-12-11T08:00:00", Attributes(guide.Root, "start", "stop"));
        Assert.Equal(new[] { "A 1", "B & \"Co\" 2" }, guide.Descendants("s").Select(s => Attributes(s, "name", "virtualchannelnumber")));
        var programs = guide.Descendants("p").ToList();
        Assert.Equal(new[] { "No Data", "Early", "Late", "Long" }, programs.Select(p => (string?)p.Attribute("t")));
        // Program 0 is the No Data placeholder with i 100000. Real programs follow from index 1,
        // each with se equal to i.
        Assert.Equal("100000 0", Attributes(programs[0], "i", "index"));
        Assert.All(programs.Skip(1), p => Assert.Equal((string?)p.Attribute("i"), (string?)p.Attribute("se")));
        // p is the program index, progr repeats the title and d is the duration in seconds, so one
        // hour gives 3600.
        Assert.Equal(new[] { "1 Early 3600", "2 Late 3600" }, Airings(guide, "A").Select(se => Attributes(se, "p", "progr", "d")));
        Assert.Equal(new[] { "3 Long 7200" }, Airings(guide, "B & \"Co\"").Select(se => Attributes(se, "p", "progr", "d")));
        Assert.Equal("2026-12-11T06:00:00", (string?)guide.Descendants("ses").First().Attribute("start"));
    }

    [Fact]
    public void ReadsEachXmltvDateFormAndFillsGapsWithNoData()
    {
        // With TZ set to Berlin, 06:00 +0100 reads as 05:00 and the twelve-digit stop 202612110600
        // as 06:00, so One lasts 3600. Times without an offset are expected as UTC; otherwise
        // every value would shift by an hour.
        var listing = Listing(
            Programme("A", "20261211060000 +0100", "202612110600", "<title>One</title>"),
            Programme("A", "20261211063000 UTC", "20261211070000", "<title>Two</title>"),
            Programme("A", "20261211065000", "20261211070000", "<title>Three</title>"));

        var guide = Run(listing, Lineup(("A", 1))).Guide!;

        Assert.Equal("2026-12-11T05:00:00 2026-12-11T07:00:00", Attributes(guide.Root!, "start", "stop"));
        Assert.Equal("2026-12-11T05:00:00", (string?)guide.Descendants("ses").Single().Attribute("start"));
        // The 06:00 to 06:30 gap becomes a 1800-second No Data airing. Two is cut at Three's 06:50
        // start, giving 1200 rather than 1800. Three runs from 06:50 to 07:00, giving 600.
        Assert.Equal(new[] { "1 One 3600", "0 No Data 1800", "2 Two 1200", "3 Three 600" }, Airings(guide, "A").Select(se => Attributes(se, "p", "progr", "d")));
    }

    [Fact]
    public void MarksMoviesAttributesAndRatings()
    {
        // The Movie: prefix is expected to be stripped from the title, which is why the lookup
        // below uses Big Film.
        var listing = Listing(
            Programme("A", "20261211060000", "20261211070000", "<title>Movie: Big Film</title><category>Comedy</category>"),
            Programme("A", "20261211070000", "20261211100000", "<title>Epic</title><rating system=\"MPAA\"><value>R</value></rating>"),
            Programme("A", "20261211100000", "20261211103000", "<title>Rerun</title><previously-shown /><video><aspect>16:9</aspect><quality>HDTV</quality></video>"
                + "<subtitles type=\"teletext\" /><rating system=\"VCHIP\"><value>TV-PG</value></rating>"));

        var guide = Run(listing, Lineup(("A", 1))).Guide!;

        // Movies are the second top category (1); Comedy the second under it (1 << 8 | 1).
        Assert.Equal("1 257 1 0", Attributes(Program(guide, "Big Film"), "c1", "c2", "a", "rt"));
        // Epic has no category element yet is expected with c1 1; the a and rt numbers are
        // compared exactly as GuideSync writes them.
        Assert.Equal("1  1 8", Attributes(Program(guide, "Epic"), "c1", "c2", "a", "rt"));
        Assert.Equal("  14 2", Attributes(Program(guide, "Rerun"), "c1", "c2", "a", "rt"));
        // Airing-level a values are checked separately from the program-level ones above.
        Assert.Equal(new[] { "1", "1", "30" }, Airings(guide, "A").Select(se => (string?)se.Attribute("a")));
    }

    [Fact]
    public void ReportsUnknownCategoriesAndVirtualChannelsDefinedTwice()
    {
        var listing = Listing(Programme("A", "20261211060000", "20261211070000", "<title>T</title><category>News</category><category>Cooking</category>"));

        // Two lineup entries share virtual channel 1; this must be reported while the run still
        // exits with 0.
        var (exitCode, output, _) = Run(listing, Lineup(("A", 1), ("B", 1)));

        Assert.Equal(0, exitCode);
        // Lines are trimmed so a carriage return before each newline does not affect the matches.
        var lines = output.Split('\n').Select(l => l.Trim()).ToList();
        Assert.Contains("Virtual Channel 1 is already defined in your ChannelInfo file.  Virtual Channels can only be defined once.", lines);
        var report = lines.IndexOf("The following Categories were not found in Categories.txt");
        Assert.True(report >= 0, output);
        // News is a known category, so only Cooking is expected under the report heading.
        Assert.Equal(new[] { "Cooking" }, lines.Skip(report + 1).Where(l => l.Length > 0));
    }

    [Theory]
    [InlineData("episode", "1 1 2 3 4")]
    [InlineData("sub-title", "1 2 1 3 4")]
    [InlineData("descriptiononly", "1 2 3 4 4")]
    public void FindsDupesByEachMatch(string dupeMatch, string airedPrograms)
    {
        // Airings 1 and 2 share episode-num 1.2., airings 1 and 3 share the sub-title Pilot, and
        // airings 4 and 5 share the description G. Each DupeMatch therefore merges exactly one
        // pair and leaves the rest separate.
        var listing = Listing(
            Programme("A", "20261211060000", "20261211070000", "<title>Show</title><sub-title>Pilot</sub-title><desc>D</desc><episode-num system=\"xmltv_ns\">1.2.</episode-num>"),
            Programme("A", "20261211070000", "20261211080000", "<title>Show</title><sub-title>Other</sub-title><desc>E</desc><episode-num system=\"xmltv_ns\">1.2.</episode-num>"),
            Programme("A", "20261211080000", "20261211090000", "<title>Show</title><sub-title>Pilot</sub-title><desc>F</desc><episode-num system=\"xmltv_ns\">1.3.</episode-num>"),
            Programme("A", "20261211090000", "20261211100000", "<title>Talk</title><desc>G</desc>"),
            Programme("A", "20261211100000", "20261211110000", "<title>Talk</title><desc>G</desc>"));

        var guide = Run(listing, Lineup(("A", 1)), ("FindDupes", "true"), ("DupeMatch", dupeMatch)).Guide!;

        Assert.Equal(airedPrograms, string.Join(" ", Airings(guide, "A").Select(se => (string?)se.Attribute("p"))));
        // Every match mode gives five p elements: No Data plus four distinct programs.
        Assert.Equal(5, guide.Descendants("p").Count());
    }

    [Fact]
    public void MissingListingFailsWithItsMessage()
    {
        var (exitCode, output, guide) = Run(null, Lineup(("A", 1)));

        // A missing listing ends with exit code 1 and no guide.xml at all.
        Assert.Equal(1, exitCode);
        Assert.Contains("Could not find file", output);
        Assert.Contains("xmltv.xml", output);
        Assert.Null(guide);
    }
}
