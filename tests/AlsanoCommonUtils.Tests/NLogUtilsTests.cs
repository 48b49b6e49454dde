/*
 * Checks NLogUtils file logging against a temp folder. It covers split error, warn and general
 * files with hourly naming, per-tenant folders chosen from a scope property, and postfix loggers
 * with their own files. The Console collection keeps these tests off other tests that touch global
 * state. Dispose clears LogManager.Configuration so each InitConfig starts fresh.
 */
using Alsano.CommonUtils.Misc;
using NLog;

namespace Alsano.CommonUtils.Tests;

[Collection("Console")]
public sealed class NLogUtilsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        LogManager.Configuration = null;
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Flushing first ensures buffered entries are on disk. Assert.Single requires exactly one file
    /// to match the pattern.
    /// </summary>
    private string Read(string pattern, string subFolder = "")
    {
        LogManager.Flush();
        return File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_folder, subFolder), pattern)));
    }

    [Fact]
    public void InitConfigWritesErrorWarnAndGeneralFiles()
    {
        // Hourly rolling adds an hour field to the date prefix, hence the four ? groups.
        NLogUtils.InitConfig(_folder, fileEx: "app", useSingleLineFormat: true, rollingHourly: true);
        var logger = LogManager.GetLogger("orders");

        logger.Error(new InvalidOperationException("boom"), "failed");
        logger.Warn("careful");
        logger.Info("hello");

        // The error file holds only errors, with the exception text. Warnings go only to the warn
        // file, and the general file holds every level.
        var error = Read("????_??_??_??_error_app_file.txt");
        Assert.Contains("|ERROR|orders\tfailed", error);
        Assert.Contains("System.InvalidOperationException: boom", error);
        Assert.DoesNotContain("careful", error);
        Assert.DoesNotContain("hello", Read("*_warn_app_file.txt"));
        Assert.Contains("|WARN|orders\tcareful", Read("*_warn_app_file.txt"));
        // The two characters before _app must follow an underscore, so the error and warn files do
        // not match this pattern.
        var general = Read("*_??_app_file.txt");
        Assert.Contains("failed", general);
        Assert.Contains("careful", general);
        Assert.Contains("|INFO|orders\thello", general);
    }

    [Fact]
    public void TenantOverloadWritesUnderTheTenantsFolder()
    {
        // A tenant name containing a path separator is rejected.
        Assert.Throws<ArgumentException>(() => NLogUtils.InitConfig(_folder, "a/b"));
        NLogUtils.InitConfig(_folder, "shared");
        var logger = LogManager.GetLogger("tenants");

        // The tenant pushed into the scope routes the entry into a folder named after it. Entries
        // without one go to the folder named by the second argument, and this format puts the
        // message on the line after the header.
        using (ScopeContext.PushProperty(NLogUtils.TenantScopeProperty, "acme"))
            logger.Info("for acme");
        logger.Info("for nobody");

        Assert.Contains("|tenants|acme" + Environment.NewLine + "for acme", Read("*_??_file.txt", "acme"));
        Assert.DoesNotContain("for acme", Read("*_??_file.txt", "shared"));
        Assert.Contains("for nobody", Read("*_??_file.txt", "shared"));
    }

    [Fact]
    public void PostfixLoggerWritesToItsOwnFileOnly()
    {
        NLogUtils.InitConfig(_folder, useSingleLineFormat: true);
        var audit = NLogUtils.GetPostfixLogger("audit", true, false);
        // Postfix loggers are cached by name, so a second call returns the same instance.
        Assert.Same(audit, NLogUtils.GetPostfixLogger("audit", true));
        NLogUtils.AddTargets(new List<NLogUtils.TargetConfig> { new() { Pattern = "billing", LogLevel = LogLevel.Debug, FileNamePostfix = "billing" } }, true);

        audit.Info("audited");
        NLogUtils.LogCollection(LogManager.GetLogger("billing"), "Items", Enumerable.Range(1, 12).Select(i => i.ToString()).ToList());

        Assert.Contains("audited", Read("*_audit_file.txt"));
        // LogCollection writes the title and then the items comma-terminated, ten per line: 12
        // items give 1..10 and 11,12. The text after the first tab is the message.
        Assert.Equal("Items" + Environment.NewLine + "1,2,3,4,5,6,7,8,9,10," + Environment.NewLine + "11,12,",
            Read("*_billing_file.txt").Split('\t')[1].TrimEnd());
        // The audit entry stays out of the general file, while the billing entries still reach it.
        Assert.DoesNotContain("audited", Read("????_??_??_file.txt"));
        Assert.Contains("11,12,", Read("????_??_??_file.txt"));
    }
}
