/*
 * Builds and caches one Serilog logger per settings name, each writing under its own directory
 * tree. GetLogger creates four subdirectories below the settings' log directory, then builds a
 * configuration with one main file that takes every event passing the minimum level, plus three
 * filtered sub-loggers that split warning, information and error/fatal events into their own
 * files. The minimum level comes from the settings' log level, and the finished logger is stored
 * so later calls for the same name reuse it.
 */
using System;
using System.Collections.Generic;

namespace Logging
{
	using Devices;

	using System.Diagnostics;
	using System.IO;
	using System.Runtime.CompilerServices;
	using ResourceCrypto;

	using Ralvelix.RenraTec;

	using Serilog;
	using Serilog.Core;
	using Serilog.Configuration;
	using Serilog.Events;
	using Serilog.Filters;

	sealed class LoggerManager
	{
		/// <summary>
		/// Keyed by settings name; once a name is stored, later settings with that name, even with
		/// a different level or directory, get the first logger.
		/// </summary>
		private Dictionary<string, Logger> loggers;

		/// <summary>
		/// Lazy creates the single instance on first access, with thread-safe initialization by
		/// default.
		/// </summary>
		static readonly Lazy<LoggerManager> instance = new Lazy<LoggerManager>(() => new LoggerManager());
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static LoggerManager GetInstance() => instance.Value;

		[MethodImpl(MethodImplOptions.NoInlining)]
		private LoggerManager()
		{
			loggers = new Dictionary<string, Logger>();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Logger GetLogger(LogSettings settings)
		{
			//4: error, 3: warning, 2: information, 1: debug, 0: verbose
			string sLogDir;
			string sErrorLogDir;
			string sInformationLogDir;
			string sWarningLogDir;
			string sMessageLogDir;
			// Cache hit returns before any directory is touched or any configuration is built.
			if (loggers.ContainsKey(settings.Name)) return loggers[settings.Name];

			// Each name gets its own folder under the configured directory, so two names never
			// share files.
			sLogDir = Path.Combine(settings.GetLogDirectory(), settings.Name);
			if (!Directory.Exists(sLogDir)) Directory.CreateDirectory(sLogDir);
			sMessageLogDir = Path.Combine(sLogDir, ResourceDecryptor.GetResourceString(20068));
			if (!Directory.Exists(sMessageLogDir)) Directory.CreateDirectory(sMessageLogDir);
			sErrorLogDir = Path.Combine(sLogDir, ResourceDecryptor.GetResourceString(20082));
			if (!Directory.Exists(sErrorLogDir)) Directory.CreateDirectory(sErrorLogDir);
			sInformationLogDir = Path.Combine(sLogDir, ResourceDecryptor.GetResourceString(20096));
			if (!Directory.Exists(sInformationLogDir)) Directory.CreateDirectory(sInformationLogDir);
			sWarningLogDir = Path.Combine(sLogDir, ResourceDecryptor.GetResourceString(20110));
			if (!Directory.Exists(sWarningLogDir)) Directory.CreateDirectory(sWarningLogDir);

			// Main file: rolls daily and also when it reaches 52428800 bytes (50 MiB), with the
			// retained-file limit left null, so old files are not deleted.
			var config = new LoggerConfiguration()
				  .WriteTo.File(
					 Path.Combine(sMessageLogDir, ResourceDecryptor.GetResourceString(20126)),
					 LogEventLevel.Verbose,
					 ResourceDecryptor.GetResourceString(20150),
					 null,
					 52428800L,
					 null,
					 false,
					 false,
					 null,
					 RollingInterval.Day,
					 true,
					 null,
					 null)
				  .WriteTo.Logger(sinkConfig =>
				  {
					  // Sub-loggers only see events that pass the root minimum level, and this
					  // filter keeps exactly Warning, so Error is not copied here.
					  sinkConfig.Filter.ByIncludingOnly(e => e.Level == LogEventLevel.Warning)
					  .WriteTo.File(
						 Path.Combine(sWarningLogDir, ResourceDecryptor.GetResourceString(22832)),
						 LogEventLevel.Verbose,
						 ResourceDecryptor.GetResourceString(20150),
						 null,
						 31457280L,
						 null,
						 false,
						 false,
						 null,
						 RollingInterval.Day,
						 true,
						 null,
						 null);
				  }, LogEventLevel.Verbose)
				  .WriteTo.Logger(sinkConfig =>
				  {
					  sinkConfig.Filter.ByIncludingOnly(e => e.Level == LogEventLevel.Information)
					  .WriteTo.File(
						Path.Combine(sInformationLogDir, ResourceDecryptor.GetResourceString(22858)),
						LogEventLevel.Verbose,
						ResourceDecryptor.GetResourceString(20150),
						null,
						31457280L,
						null,
						false,
						false,
						null,
						RollingInterval.Day,
						true,
						null,
						null);
				  }, LogEventLevel.Verbose)
				  .WriteTo.Logger(sinkConfig =>
				  {
					  // Error and Fatal share one file, capped like the other filtered files at
					  // 31457280 bytes (30 MiB) per roll.
					  sinkConfig.Filter.ByIncludingOnly(e => e.Level == LogEventLevel.Error || e.Level == LogEventLevel.Fatal)
					  .WriteTo.File(
						Path.Combine(sErrorLogDir, ResourceDecryptor.GetResourceString(22882)),
						LogEventLevel.Verbose,
						ResourceDecryptor.GetResourceString(20150),
						null,
						31457280L,
						null,
						false,
						false,
						null,
						RollingInterval.Day,
						true,
						null,
						null);
				  }, LogEventLevel.Verbose);

			// The root minimum applies to every sink. For example, SECSI sets Information, so
			// Debug events reach no file, while an Information event lands in both the main and
			// the information files.
			switch (settings.GetLogLevel())
			{
				case eLOG_LEVEL.SECSII:
					loggers.Add(settings.Name, config.MinimumLevel.Warning().CreateLogger());
					break;
				case eLOG_LEVEL.SECSI:
					loggers.Add(settings.Name, config.MinimumLevel.Information().CreateLogger());
					break;
				case eLOG_LEVEL.ERROR:
					loggers.Add(settings.Name,config.MinimumLevel.Error().CreateLogger());
					break;
				// Any other level uses Debug, so only Verbose events are dropped.
				default:
					loggers.Add(settings.Name, config.MinimumLevel.Debug().CreateLogger());
					break;
			}
			return loggers[settings.Name];
		}
	}
}
