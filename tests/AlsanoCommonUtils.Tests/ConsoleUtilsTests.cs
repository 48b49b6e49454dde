/*
 * Drives ConsoleUtils menus and prompts through ConsoleCollection, which feeds typed lines to
 * Console.In and captures Console.Out. Each test's input string is therefore the whole user
 * session. The class joins the Console collection because it replaces those global streams.
 */
using Alsano.CommonUtils.Misc;

namespace Alsano.CommonUtils.Tests;

[Collection("Console")]
public class ConsoleUtilsTests
{
    private static void ShowDailyReport()
    {
    }

    [Fact]
    public void UserActionDescribesItselfFromItsMethodName()
    {
        // The description splits the method name ShowDailyReport at its capitals.
        Assert.Equal("Show Daily Report", new ConsoleUtils.UserAction(ShowDailyReport).Description);
    }

    [Fact]
    public void RatMenuNeverPicksAWeightZeroEntryAndThrowsWhenAllWeightsAreZero()
    {
        var picks = new List<int>();
        ConsoleCollection.Run("", () =>
        {
            for (int i = 0; i < 200; i++)
                picks.Add(ConsoleUtils.ShowRatMenu("", true, 0, 0, 1, 0, "never", 2, 5, "always"));
        });

        // Over 200 automatic draws every pick is 2, the code of the only entry whose weight is not
        // zero. With all weights zero the call throws.
        Assert.All(picks, pick => Assert.Equal(2, pick));
        Assert.Throws<Exception>(() => ConsoleCollection.Run("", () => ConsoleUtils.ShowRatMenu("", true, 0, 0, 1, 0, "a", 2, 0, "b")));
    }

    public enum Fruit
    {
        Apple = 3,
        Pear = 7,
    }

    [Fact]
    public void MenusReAskUntilAListedCodeIsTyped()
    {
        int code = 0, positional = 0, enumCode = 0;
        string picked = null;
        Fruit fruit = default;

        // The first menu turns down bad input before taking 2, printing two input errors and
        // showing its options twice. Then 1 goes to the array menu, 2 picks "b" because list
        // entries count from 1, and 7 is taken as Pear's value. SelectEnumMenu maps 2 to Pear, the
        // second member.
        var output = ConsoleCollection.Run("x\n\n5\n?\n2\n1\n2\n7\n2\n", () =>
        {
            code = ConsoleUtils.ShowMenu("Pick", 1, "Add", 2, "Remove");
            positional = ConsoleUtils.ShowMenuForArray("Array", new[] { "zero", "one" });
            picked = ConsoleUtils.SelectFromList("List", new List<string> { "a", "b" });
            enumCode = ConsoleUtils.ShowMenu("Enum", typeof(Fruit));
            fruit = ConsoleUtils.SelectEnumMenu<Fruit>("Enum", typeof(Fruit));
        });

        Assert.Equal((2, 1, "b", 7, Fruit.Pear), (code, positional, picked, enumCode, fruit));
        Assert.Equal(2, output.Split("Input Error").Length - 1);
        Assert.Equal(2, output.Split("2) Remove").Length - 1);
        // An empty list returns null without reading input, and a type that is not an enum throws.
        Assert.Null(ConsoleUtils.SelectFromList("Empty", new List<string>()));
        Assert.Throws<Exception>(() => ConsoleUtils.ShowMenu("Not enum", typeof(string)));
    }

    [Fact]
    public void PromptsFallBackToDefaultsOrAskAgain()
    {
        var results = new List<object>();

        // Blank input returns the given default, and a non-number prints an error and asks again.
        // YES counts as yes regardless of case and n as no, and the unknown choice 5 is reported
        // before 2 is taken.
        var output = ConsoleCollection.Run("\n42\nsoon\n\nx\n9\n1.5\nmaybe\nYES\nn\n5\n2\n-1\n3\n", () =>
        {
            results.Add(ConsoleUtils.ReadInt("count", 7));
            results.Add(ConsoleUtils.ReadInt("count", 7));
            results.Add(ConsoleUtils.ReadDate("day", new DateTime(2024, 1, 1)));
            results.Add(ConsoleUtils.ReadTimeSpan("wait", TimeSpan.FromMinutes(1)));
            results.Add(ConsoleUtils.ReadLong("id"));
            results.Add(ConsoleUtils.ReadDecimal("price"));
            results.Add(ConsoleUtils.AskYesNoQuestion("Go on"));
            results.Add(ConsoleUtils.AskForUserConfirmation("delete"));
            results.Add(ConsoleUtils.AskChoicesQuestion("Which", new Dictionary<int, string> { [1] = "one", [2] = "two" }));
            results.Add(ConsoleUtils.ShowRatMenu("Rat", false, 0, 0, -1, 1, "random", 3, 1, "three"));
            ConsoleUtils.WriteLineColor("in colour", ConsoleColor.Red);
        });

        Assert.Equal(new object[] { 7, 42, new DateTime(2024, 1, 1), TimeSpan.FromMinutes(1), 9L, 1.5m, true, false, 2, 3 }, results);
        Assert.Contains("input error - need a number", output);
        Assert.Contains("are you sure you want to delete? (Y/N)", output);
        Assert.Contains("Unknown Selection", output);
        Assert.EndsWith("in colour" + Environment.NewLine, output);
    }

    [Fact]
    public void MenuLoopRunsActionsTypedOrFromArguments()
    {
        var ran = new List<string>();
        var actions = new ConsoleUtils.UserActionList("First", () => ran.Add("first"), "Second", () => ran.Add("second"));

        // Typing 2, 1 and then 0 runs Second, then First, then exits. The --menu argument replays
        // the same list without reading input.
        var output = ConsoleCollection.Run("2\n1\n0\n", () => ConsoleUtils.CreateAndShowMenuInLoop(actions));
        ConsoleCollection.Run("", () => ConsoleUtils.CreateAndShowMenuInLoop(actions, new[] { "--menu", "2,1,0" }));
        ConsoleUtils.CreateMenu(actions.UserActions, true, out var menu);

        Assert.Equal(new[] { "second", "first", "second", "first" }, ran);
        Assert.Contains("1) First", output);
        // With true, CreateMenu puts code 0, Exit, ahead of the actions, which are numbered from
        // 1.
        Assert.Equal(new object[] { 0, "Exit", 1, "First", 2, "Second" }, menu);
        // A --menu code that names no action throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => ConsoleCollection.Run("", () => ConsoleUtils.CreateAndShowMenuInLoop(actions, new[] { "--menu", "9" })));
        // After First runs once more the loop ends when the typed input runs out, which brings the
        // count to 5.
        ConsoleCollection.Run("1\n", () => ConsoleUtils.CreateAndShowMenuInLoop(actions));
        Assert.Equal(5, ran.Count);
    }
}
