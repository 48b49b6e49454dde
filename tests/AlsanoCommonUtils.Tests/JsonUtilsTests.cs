/*
 * Checks JsonUtils by round trip: entities are exported one JSON object per line under a set of
 * converters, and the raw lines are compared character for character. Nested JSON is flattened
 * into underscore-joined key paths, including the collision case. CompareJsons is shown to return
 * only the changed, removed or added parts. Each fixture value is picked so that one converter or
 * rule is visible in the expected output.
 */
using System.Net;
using Alsano.CommonUtils.Misc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alsano.CommonUtils.Tests;

public class JsonUtilsTests
{
    /// <summary>
    /// Each property exercises one export rule: Password is excluded, Code is moved first, and the
    /// dictionary, set, decimal and IPAddress each pass through their own converter.
    /// </summary>
    public class Account
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Password { get; set; }
        public decimal Balance { get; set; }
        public Dictionary<int, string> ByRank { get; set; }
        public HashSet<string> Tags { get; set; }
        public IPAddress Address { get; set; }
    }

    [Fact]
    public void ExportEntitiesWritesOneJsonLineEachAndReadsBack()
    {
        var file = Path.GetTempFileName();
        var accounts = new List<Account>
        {
            new() { Name = "a", Code = "A1", Password = "p", Balance = 1.500m, ByRank = new() { [10] = "x", [2] = "y", [5] = null }, Tags = new() { "b", "a" }, Address = IPAddress.Parse("127.0.0.1") },
            new() { Name = "", Code = "B2", Balance = 100m, Address = IPAddress.Loopback },
        };

        JsonUtils.ExportEntities(accounts, new JsonUtils.ExportSettings
        {
            FullPathFileName = file, ExcludeFields = new() { "Password" }, FirstFieldName = "Code",
            JsonConverters = new List<JsonConverter>
            {
                new JsonUtils.SortDictionaryConverter<int, string>(), new JsonUtils.SortHashSetConverter<string>(),
                new JsonUtils.DecimalConverter(), new JsonUtils.IPAddressConverter(), new JsonUtils.EmptyStringToNullConverter(),
            },
        });

        var lines = File.ReadAllLines(file);
        // Code comes first and Password is gone. 1.500m is written as the string "1.5". ByRank
        // keys are sorted numerically (2, 5, 10, not as text), and the null value stays. Tags are
        // sorted as a, b.
        Assert.Equal("{\"Code\":\"A1\",\"Name\":\"a\",\"Balance\":\"1.5\",\"ByRank\":{\"2\":\"y\",\"5\":null,\"10\":\"x\"},\"Tags\":[\"a\",\"b\"],\"Address\":\"127.0.0.1\"}", lines[0]);
        // The empty Name becomes null through EmptyStringToNullConverter. Unset collections are
        // written as null. IPAddress.Loopback is written as 127.0.0.1.
        Assert.Equal("{\"Code\":\"B2\",\"Name\":null,\"Balance\":\"100\",\"ByRank\":null,\"Tags\":null,\"Address\":\"127.0.0.1\"}", lines[1]);
        // ReadFromFile on this multi-line file yields an object whose Code is A1, the first record
        // written.
        Assert.Equal("A1", (string)JsonUtils.ReadFromFile<JObject>(file)["Code"]);
        File.Delete(file);
        // A JSON null address reads back as null through the converter instead of failing to
        // parse.
        Assert.Null(JsonConvert.DeserializeObject<Account>("{\"Address\":null}", new JsonUtils.IPAddressConverter()).Address);
    }

    [Fact]
    public void FlattensNestedJsonIntoKeyPaths()
    {
        // Path segments are joined by underscores, and even a lone object gets the prefix 0. Array
        // items are keyed by index, so [true,null] gives 0_c_0 and 0_c_1. Numbers come back as
        // long.
        var single = JsonUtils.DeserializeAndFlattenToSingleDictionary("{\"a\":{\"b\":1},\"c\":[true,null]}");
        var list = JsonUtils.DeserializeAndFlattenToListOfDictionaries("[{\"Id\":1},{\"Id\":2,\"x\":{}}]");

        Assert.Equal(new Dictionary<string, object> { ["0_a_b"] = 1L, ["0_c_0"] = true, ["0_c_1"] = null }, single);
        // For a top-level array each element takes its own index as prefix, so the second Id
        // becomes 1_Id.
        Assert.Equal(new[] { "1_Id" }, JsonUtils.DeserializeAndFlattenToSingleDictionary("[{\"Id\":1},{\"Id\":2}]").Keys.Skip(1));
        // The list variant gives one dictionary per element, and the empty object x adds no key.
        Assert.Equal(new object[] { 1L, 2L }, list.Select(row => Assert.Single(row)).Select(pair => pair.Value));
        // "a_b" and the nested a.b both flatten to 0_a_b, and that duplicate key throws.
        Assert.Throws<ArgumentException>(() => JsonUtils.DeserializeAndFlattenToSingleDictionary("{\"a_b\":1,\"a\":{\"b\":2}}"));
    }

    [Fact]
    public void CompareJsonsGivesOnlyTheDifferences()
    {
        // The result keeps only changed values taken from the second JSON, adds properties it
        // alone has, and marks removed ones as null. Equal property a is left out.
        Assert.Equal("{\"b\":{\"c\":5},\"d\":null,\"e\":4}", JsonUtils.CompareJsons("{\"a\":1,\"b\":{\"c\":2},\"d\":3}", "{\"a\":1,\"b\":{\"c\":5},\"e\":4}").ToString(Formatting.None));
        // Arrays compare by index: 2 became 5, and index 2 is missing, so it gives null.
        Assert.Equal("[5,null]", JsonUtils.CompareJsons("[1,2,3]", "[1,5]").ToString(Formatting.None));
        // When the two roots differ in kind, the whole second JSON is returned.
        Assert.Equal("[7]", JsonUtils.CompareJsons("{\"a\":1}", "[7]").ToString(Formatting.None));
        Assert.Null(JsonUtils.CompareJsons("{\"a\":[1]}", "{\"a\":[1]}"));
        Assert.Null(JsonUtils.CompareJsons(null, "{}"));
    }
}
