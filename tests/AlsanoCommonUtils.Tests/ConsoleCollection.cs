namespace Alsano.CommonUtils.Tests;

/// <summary>
/// Tests that swap Console.In/Out or NLog's global configuration run here, one at a time and
/// after the parallel ones.
/// </summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection
{
    public static string Run(string input, Action action)
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        }
        return output.ToString();
    }
}
