/*
 * Shows a console menu whose one action prints a cached apple price and how many times GetPrice
 * really ran.
 */
using Alsano.CommonUtils.AOP;
using Alsano.CommonUtils.Misc;

// Run with: dotnet run --project example -- --menu 1,1,0
var prices = new PriceList();
ConsoleUtils.CreateAndShowMenuInLoop(new ConsoleUtils.UserActionList(
    "Show the price of apples", () => Console.WriteLine($"apples cost {prices.GetPrice("apples")}, looked up {prices.Lookups} time(s)")), args);

public class PriceList
{
    public int Lookups { get; private set; }

    [Cache(Name = "example-prices", ExpirySeconds = 60)]
    public decimal GetPrice(string item)
    {
        Lookups++;
        // Lookups rises only on a real run, and "apples" gives 6 × 1.5 = 9.0.
        return item.Length * 1.5m;
    }
}
