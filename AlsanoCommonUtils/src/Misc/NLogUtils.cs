using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace Alsano.CommonUtils.Misc
{
    /// <summary>
    /// NLog wrapper that is very easy to init, and quick to start the logging process in 3 lines.
    /// </summary>
    public static class NLogUtils
    {
        private static readonly Dictionary<string, NLog.Logger> LoggersByName = new Dictionary<string, Logger>();
        /// <summary>
        /// Collection of configurations for additional NLog file targets.
        /// </summary>
        public static readonly List<TargetConfig> TargetConfigs = new List<TargetConfig>();

        private const string BaseDir = "${basedir}/";

        public const string TenantScopeProperty = "tenant";

        private static string _basePath = "Logs";
        private static string _fileEx = "";

        /// <summary>
        /// When true, all file targets roll hourly (..._YYYY_MM_DD_HH_file.txt) instead of daily,
        /// regardless of each target's own RollingHourly flag. Set via InitConfig(rollingHourly: true).
        /// </summary>
        private static bool _rollingHourly;

        /// <summary>
        /// When set, log files are written into a per-tenant sub folder taken from the tenant scope property,
        /// falling back to this folder name when no tenant is in scope.
        /// </summary>
        private static string _tenantLogFallbackFolder;

        public static void InitConfig(string basePath =  "${basedir}/Logs", List<TargetConfig> targetConfigs = null, string fileEx="", bool useSingleLineFormat = false, bool rollingHourly = false)
        {
            InitConfigCore(basePath, targetConfigs, fileEx, useSingleLineFormat, rollingHourly, null);
        }

        public static void InitConfig(string basePath, string tenantLogFallbackFolder, List<TargetConfig> targetConfigs = null, string fileEx = "", bool useSingleLineFormat = false, bool rollingHourly = false)
        {
            // This overload requires a fallback folder; the other overload passes null, which
            // turns per-tenant folders off.
            if (tenantLogFallbackFolder == null)
            {
                throw new ArgumentNullException(nameof(tenantLogFallbackFolder));
            }

            InitConfigCore(basePath, targetConfigs, fileEx, useSingleLineFormat, rollingHourly, tenantLogFallbackFolder);
        }

        private static void InitConfigCore(string basePath, List<TargetConfig> targetConfigs, string fileEx, bool useSingleLineFormat, bool rollingHourly, string tenantLogFallbackFolder)
        {
            // Validation runs before any static field changes, so a rejected name leaves the
            // previous settings in place.
            ValidateTenantLogFallbackFolder(tenantLogFallbackFolder);
            _rollingHourly = rollingHourly;
            _tenantLogFallbackFolder = tenantLogFallbackFolder;

            lock (TargetConfigs)
            {
                Console.WriteLine("NLogConfig.InitConfig({0})", basePath);

                if (targetConfigs != null)
                {
                    // Targets accumulate across calls, and nothing here removes earlier ones.
                    TargetConfigs.AddRange(targetConfigs);
                }

                _fileEx = fileEx;
                if (basePath != null)
                {
                    _basePath = basePath;
                }

                // A path starting with a layout renderer, such as the default "${basedir}/Logs",
                // only resolves inside NLog, so no directory is created for it here.
                if (!_basePath.StartsWith("${") && !Directory.Exists(_basePath))
                {
                    Directory.CreateDirectory(_basePath);
                }

                InitConfig(_basePath, fileEx, useSingleLineFormat);
            }
        }

        /// <summary>
        /// Adds a set of log-file targets to the LogManager configuration.
        /// </summary>
        /// <remarks>
        /// Holds the TargetConfigs lock across the InitConfig() call, not only the AddRange. The write must
        /// be atomic with the re-init, otherwise a concurrent AddTargets() registers its targets between ours and
        /// InitConfig() and wipes them.
        /// Nested locking is safe: the lock is a monitor on TargetConfigs and this thread already owns it.
        /// </remarks>
        public static void AddTargets(List<NLogUtils.TargetConfig> trargets, bool useSingleLineFormat)
        {
            lock (TargetConfigs)
            {
                TargetConfigs.AddRange(trargets);
                InitConfig(_basePath, _fileEx, useSingleLineFormat);
            }
        }

        private static void InitConfig(string basePath, string fileEx, bool useSingleLineFormat)
        {
            // The tenant folder is a layout evaluated per event: it takes the "tenant" scope
            // property, or the fallback name when that is empty. A fallback of "shared" gives
            // "${scopeproperty:tenant:whenEmpty=shared}".
            var tenantLayout = _tenantLogFallbackFolder == null ? null : "${scopeproperty:" + TenantScopeProperty + ":whenEmpty=" + _tenantLogFallbackFolder + "}";
            var tenantPart = tenantLayout == null ? "" : "|" + tenantLayout;

            var timeAndLevel = "${time:universalTime=true}|${level:uppercase=true}|${logger}" + tenantPart;

            var multiLineFormat = "${newline}------------------------------------------------------------${newline}" + timeAndLevel + "${newline}${message}";
            var singleLineFormat = timeAndLevel + "\t${message}";


            // "app" becomes "app_", giving "<date>_error_app_file.txt", while an empty value gives
            // "<date>_error_file.txt".
            fileEx = string.IsNullOrEmpty(fileEx) ? "" : fileEx + "_";

            if (tenantLayout != null)
            {
                basePath = Path.Combine(basePath, tenantLayout);
            }

            var config = new LoggingConfiguration();

            var logFormat = useSingleLineFormat
                                   ? singleLineFormat
                                   : multiLineFormat;

            var rollingFormat = _rollingHourly ? "yyyy_MM_dd_HH" : "yyyy_MM_dd";

            // Levels are minimums and these two rules are not final, so an Error event is written
            // to the error, warn and general files. Only the error file appends the exception.
            CreateLogfileTarget(config, LogLevel.Error, "*", false, Path.Combine(basePath, $"${{date:format={rollingFormat}:universalTime=true}}_error_{fileEx}file.txt"), logFormat + "${newline}${exception:format=tostring}");
            CreateLogfileTarget(config, LogLevel.Warn, "*", false, Path.Combine(basePath, $"${{date:format={rollingFormat}:universalTime=true}}_warn_{fileEx}file.txt"), logFormat);


            foreach (var targetConfig in TargetConfigs)
            {
                // FileNamePostfix is optional: <date>_<FileNamePostfix>_file.txt (postfix omitted when empty)
                var postfixSep = string.IsNullOrEmpty(targetConfig.FileNamePostfix) ? "" : "_";
                // Rolling is hourly if either the global setting or the target's own flag asks for
                // it, so a target cannot stay daily under global hourly.
                var rolling = (_rollingHourly || targetConfig.RollingHourly) ? "yyyy_MM_dd_HH" : "yyyy_MM_dd";
                CreateLogfileTarget(config, targetConfig.LogLevel, targetConfig.Pattern, targetConfig.Final,
                    Path.Combine(basePath, $"${{date:format={rolling}:universalTime=true}}_{targetConfig.FileNamePostfix}{postfixSep}{fileEx}file.txt"), logFormat,
                    targetConfig.UseAsync);

            }
            
            // The catch-all Debug file is added after every TargetConfig rule, so a rule with
            // Final set stops its events before they reach this file. The error and warn rules
            // come first and still receive them.
            CreateLogfileTarget(config, LogLevel.Debug, "*" , false, Path.Combine(basePath, $"${{date:format={rollingFormat}:universalTime=true}}_{fileEx}file.txt"), logFormat);


            // The configuration is rebuilt from scratch on each call, so every extra target must
            // come from TargetConfigs. The latest useSingleLineFormat applies to all files, error
            // and warn included.
            LogManager.Configuration = config;

            LogManager.Configuration.Reload();
        }

        private static void CreateLogfileTarget(LoggingConfiguration config, LogLevel logLevel, string pattern, bool final, string fileName, string layout, bool useAsync = true)
        {
            var fileTarget = new FileTarget();
            fileTarget.FileName = fileName;
            fileTarget.Layout = layout;

            if (_tenantLogFallbackFolder != null)
            {
                // With a tenant folder in the path, each target writes one file per tenant. The
                // larger open-file cache avoids reopening files as tenants alternate.
                fileTarget.OpenFileCacheSize = 64;
            }

            if (useAsync)
            {
                // Add an Async target
                // https://blog.scottlogic.com/2017/07/21/nlog-async-logging-001.html
                var asyncTarget = new AsyncTargetWrapper(fileTarget, 20000, AsyncTargetWrapperOverflowAction.Grow);
                asyncTarget.TimeToSleepBetweenBatches = 20;
                // Names derive from the current target count, which keeps them unique within one
                // configuration.
                config.AddTarget("logfile_" + config.ConfiguredNamedTargets.Count, asyncTarget);

                // add a rule for this logger
                var rule = new LoggingRule(pattern, logLevel, asyncTarget);
                rule.Final = final;
                config.LoggingRules.Add(rule);
            }
            else
            {
                // No Async target
                config.AddTarget("logfile_" + config.ConfiguredNamedTargets.Count, fileTarget);

                // add a rule for this logger
                var rule = new LoggingRule(pattern, logLevel, fileTarget);
                rule.Final = final;
                config.LoggingRules.Add(rule);
            }
        }

        private static void ValidateTenantLogFallbackFolder(string value)
        {
            if (value == null)
            {
                return;
            }

            // The fallback is pasted into that layout and into the path, so characters that open,
            // close or split a layout or a path segment are refused.
            if (value.Length == 0
                || value.IndexOfAny(new[] { '$', '{', '}', ':', '/', '\\', '|' }) >= 0
                || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("tenantLogFallbackFolder must be a plain folder name - it is rendered inside an NLog layout and used as a directory.", nameof(value));
            }
        }

        public class TargetConfig
        {
            public TargetConfig()
            {
                UseAsync = true;
            }

            public LogLevel LogLevel { get; set; }
            public string Pattern { get; set; }
            public bool Final { get; set; }
            public string FileNamePostfix { get; set; }
            /// <summary>
            /// When true, this target uses the async wrapper (default). Set false for targets that must be
            /// flushed synchronously before the process may die - the async queue loses whatever is still
            /// buffered on a hard exit.
            /// </summary>
            public bool UseAsync { get; set; }
            /// <summary>
            /// When true, this target rolls hourly instead of daily, independent of the global InitConfig
            /// rollingHourly setting.
            /// </summary>
            public bool RollingHourly { get; set; }

        }

        /// <summary>
        /// Dynamically creates logger with name and add file target to file named xxx_fileName.txt
        /// The logger object only get created ONCE, IF call with same name again, returns previously created one
        /// </summary>
        public static NLog.Logger GetPostfixLogger(string logName, bool useSingleLineFormat, bool async = true)
        {
            lock (LoggersByName)
            {
                // The name cache makes AddTargets run once per logger. A later call with another
                // format or async flag gets the existing logger unchanged.
                if (LoggersByName.TryGetValue(logName, out var result))
                {
                    return result;
                }

                result = LogManager.GetLogger(logName);
                LoggersByName[logName] = result;

                AddTargets(new List<TargetConfig>()
                {
                    new TargetConfig
                    {
                        // Pattern is the exact logger name, so only this logger's events go to
                        // this file, and Final keeps them out of the general Debug file.
                        FileNamePostfix = logName,
                        Pattern = logName,
                        LogLevel = LogLevel.Debug,
                        Final = true,
                        UseAsync = async
                    }
                }, useSingleLineFormat);

                return result;
            }
        }

        #region utils

        /// <summary>
        /// Logs the items comma separated, with a new line after every 10 items
        /// </summary>
        public static void LogCollection(NLog.Logger logger, string title, List<string> items)
        {
            var sb = new StringBuilder();
            sb.AppendLine(title);
            var i = 0;
            foreach (var item in items)
            {
                // A line break goes before items 10, 20 and so on, so 25 items give lines of 10,
                // 10 and 5. Every item, the last included, is followed by a comma, and an empty
                // list logs only the title.
                if (i > 0 && i % 10 == 0)
                {
                    sb.AppendLine();
                }

                i++;

                sb.Append(item + ",");
            }

            logger.Debug(sb.ToString());
        }
        #endregion
    }
}
