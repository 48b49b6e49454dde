/*
 * Covers the small helpers: collection and string extensions, Split chunking, property-wise
 * Compare, CSV write and parse round trips, DictionaryWithDuplicatesKeys, folder creation, enum
 * descriptions, the app-data folder, and the dictionary TryGet and ParserEx fallbacks. Each
 * assertion pins a boundary: null, empty, missing key, unparseable text or an undefined enum
 * value.
 */
using System.ComponentModel;
using Alsano.CommonUtils.Extensions;
using Alsano.CommonUtils.Misc;

namespace Alsano.CommonUtils.Tests;

public class MiscTests
{
    /// <summary>
    /// Free carries a Description and Paid does not, so both the attribute path and the name
    /// fallback are hit.
    /// </summary>
    public enum Plan
    {
        [Description("Free of charge")] Free,
        Paid,
    }

    /// <summary>
    /// Mixes string, int, DateTime and nullable DateTime to cover each CSV encoding and the Compare
    /// rules.
    /// </summary>
    public class Row
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public DateTime When { get; set; }
        public string Note { get; set; }
        public DateTime? Due { get; set; }
    }

    [Fact]
    public void ExtensionsContainsAnyInAndLimitString()
    {
        Assert.True(new List<int> { 1, 2, 3 }.ContainsAny(5, 3));
        Assert.False(new List<int> { 1, 2 }.ContainsAny(5));
        Assert.True("b".In("a", "b"));
        Assert.False(4.In(1, 2));
        // LimitString cuts to the limit, leaves shorter strings as they are, and passes null
        // through.
        Assert.Equal("abc", "abcdef".LimitString(3));
        Assert.Equal("ab", "ab".LimitString(3));
        Assert.Null(((string)null).LimitString(3));
    }

    [Fact]
    public void SplitMakesChunksOfTheGivenSize()
    {
        // "abcde" in chunks of 2 gives ab, cd and a shorter last chunk e.
        Assert.Equal(new[] { "ab", "cd", "e" }, CollectionsUtils.Split("abcde", 2).Select(chunk => string.Concat(chunk)));
        // Empty input still yields one chunk, an empty one, not zero chunks.
        Assert.Empty(Assert.Single(CollectionsUtils.Split(Array.Empty<int>(), 2)));
    }

    [Fact]
    public void CompareListsTheDifferingProperties()
    {
        var variances = new Row { Name = "a", Count = 1 }.Compare(new Row { Name = "a", Count = 2, Note = "x" });

        // Differences come in property order. Note null vs "x" counts, while the default When and
        // Due match on both sides and are left out.
        Assert.Equal(new[] { "Count", "Note" }, variances.Select(variance => variance.PropertyName));
        // valA comes from the receiver and valB from the argument.
        Assert.Equal((1, 2), ((int)variances[0].valA, (int)variances[0].valB));
    }

    [Fact]
    public void CsvLineParsesBackWithQuotesCommasAndDates()
    {
        // The comma, the embedded quotes and the newline force CSV quoting and escaping.
        var row = new Row { Name = "Smith, \"Jo\"", Count = 3, When = new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc), Note = "first\nsecond" };
        row.Due = row.When.AddDays(1);

        var headline = CsvFormatter.ObjectPropertiesToCsvHeadline(row);
        var line = CsvFormatter.ObjectContentToCsvLine(row);
        var parsed = new Row();
        CsvFormatter.ObjectFromCsvLine(line, parsed, CsvFormatter.PrepareParseCsvByCsvHeader(headline));

        Assert.Equal("Name,Count,When,Note,Due", headline);
        // The quoted field doubles its inner quotes. The newline stays inside quotes. DateTime and
        // DateTime? values are written as Ticks.
        Assert.Equal($"\"Smith, \"\"Jo\"\"\",3,{row.When.Ticks},\"first\nsecond\",{row.Due.Value.Ticks}", line);
        Assert.Equivalent(row, parsed);
        // A line with fewer columns sets only the first two properties. Note keeps its earlier
        // value.
        CsvFormatter.ObjectFromCsvLine("b,4", parsed, CsvFormatter.PrepareParseCsvByCsvHeader(headline));
        Assert.Equal(("b", 4, "first\nsecond"), (parsed.Name, parsed.Count, parsed.Note));
    }

    [Fact]
    public void DictionaryWithDuplicatesKeysKeepsTheLastValueAndTheDuplicates()
    {
        var dictionary = new DictionaryWithDuplicatesKeys<string, int> { ["a"] = 1, ["b"] = 2 };
        // Assigning an existing key overwrites its value and records the key in DuplicateKeys.
        // Count stays 2 and enumeration keeps insertion order.
        dictionary["a"] = 3;

        Assert.Equal(new[] { "a" }, dictionary.DuplicateKeys);
        Assert.Equal(3, dictionary["a"]);
        Assert.Equal(2, dictionary.Count);
        Assert.True(dictionary.TryGetValue("b", out var b) && b == 2);
        Assert.Equal(new[] { "a:3", "b:2" }, dictionary.Select(pair => $"{pair.Key}:{pair.Value}"));
    }

    [Fact]
    public void CreateFolderIfNotExistsMakesNestedFoldersOnce()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "a", "b");

        DirectoryUtils.CreateFolderIfNotExists(folder);
        // The second call on an existing path must not throw.
        DirectoryUtils.CreateFolderIfNotExists(folder);

        Assert.True(Directory.Exists(folder));
        // Two levels up from b is the GUID folder, so the whole tree is removed.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(folder)), true);
    }

    [Fact]
    public void EnumDescriptionAndAppDataFolder()
    {
        Assert.Equal("Free of charge", EnumUtils.GetDescriptionAttr(Plan.Free));
        Assert.Equal("Paid", EnumUtils.GetDescriptionAttr(Plan.Paid));
        // The undefined value 5 falls back to its numeric text.
        Assert.Equal("5", EnumUtils.GetDescriptionAttr((Plan)5));
        // This changes the process environment for any later code reading LOCALAPPDATA.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", "/tmp/app-data");
        Assert.Equal("/tmp/app-data", EnvironmentUtils.AppDataFolder());
    }

    [Fact]
    public void TryGetReadsValuesOrFallsBackToTheDefault()
    {
        var map = new Dictionary<string, object> { ["n"] = 12, ["d"] = "1.5", ["t"] = "2024-02-03", ["none"] = null, ["bad"] = "x" };

        // TryGet returns the value as a string. A key holding null returns null, because the
        // default applies only to a missing key.
        Assert.Equal("12", map.TryGet("n"));
        Assert.Null(map.TryGet("none", "default"));
        Assert.Equal("default", map.TryGet("missing", "default"));
        Assert.Equal(12, map.TryGetInt("n"));
        Assert.Equal(7, map.TryGetInt("missing", 7));
        // An unparseable value gives 0, not the default 7, which is used only for a missing key.
        Assert.Equal(0, map.TryGetInt("bad", 7));
        Assert.Equal(1.5m, map.TryGetDecimal("d"));
        Assert.Equal(new DateTime(2024, 2, 3), map.TryGetDateTime("t"));
        Assert.Equal(default, map.TryGetDateTime("missing"));
    }

    [Fact]
    public void ParserExGivesZeroForWhatDoesNotParse()
    {
        // Every ParserEx method returns zero or default(DateTime) on bad, null or empty input
        // instead of throwing.
        Assert.Equal((12, 0), (ParserEx.ParseInt("12"), ParserEx.ParseInt("x")));
        Assert.Equal((2.5m, 0m), (ParserEx.ParseDecimal("2.5"), ParserEx.ParseDecimal(null)));
        Assert.Equal((0.25, 0.0), (ParserEx.ParseDouble("0.25"), ParserEx.ParseDouble("")));
        Assert.Equal((new DateTime(2024, 1, 2), default(DateTime)), (ParserEx.ParseDateTime("2024-01-02"), ParserEx.ParseDateTime("no")));
    }

    [Fact]
    public void StringUtilsCleanMaskAndShorten()
    {
        // Letters, digits, underscore and dot stay, while the hyphen and ! are dropped.
        Assert.Equal("ab_c.1", "a-b_c.1!".RemoveSpecialCharacters());
        // The scheme and the trailing slash are removed and Site is lowered.
        Assert.Equal("site.com/path", "HTTPS://Site.com/path/".GetCleanUrl());
        Assert.Null(((string)null).GetCleanUrl());
        // The mask is always ten asterisks, so the 7-character password's length is not revealed.
        Assert.Equal("user=**********", "user=hunter2".MaskPassword("hunter2"));
        // Cut text gets a marker giving the kept length and the original length, 3 of 6. Text
        // already at the limit is unchanged.
        Assert.Equal("abc ... (3 out of max 6)", "abcdef".MaxLength(3));
        Assert.Equal("abc", "abc".MaxLength(3));
        // Runs of capitals stay together as one word, so XML stays whole.
        Assert.Equal("XML Parser Tool", "XMLParserTool".CamelCaseToWords());
    }

    [Fact]
    public void TemplateUtilsLoadsFromTheHtmlTemplatesFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // LoadTemplate reads from an HtmlTemplates subfolder of the given base and returns the
        // text unchanged, placeholders included.
        Directory.CreateDirectory(Path.Combine(folder, "HtmlTemplates"));
        File.WriteAllText(Path.Combine(folder, "HtmlTemplates", "mail.html"), "<p>%name%</p>");

        Assert.Equal("<p>%name%</p>", TemplateUtils.LoadTemplate(folder, "mail.html"));
        Directory.Delete(folder, true);
    }
}
