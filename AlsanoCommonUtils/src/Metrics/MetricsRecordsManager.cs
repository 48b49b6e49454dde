/*
 * Collects metric values into buckets by UTC minute, then by partition, then by a record id, and
 * hands each finished minute to a callback. AddMetric writes into the current minute's bucket
 * under a lock on the shared map. A timer fires a few seconds after each minute boundary. It
 * removes the previous minute's bucket under the same lock and passes it to the callback outside
 * the lock. Errors from adding or flushing go to the optional error handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;

namespace Alsano.CommonUtils.Metrics
{
	public class MetricsRecordsManager
	{
		public delegate void OnMetricsMinuteEventFunc(DateTime minute, Dictionary<string, Dictionary<string, MetricsRecordEntity>> metricsMap);
		private string _machine;
		private string _process;

		/// <summary>
		/// Maps minute to partition to record id to record. Entries are removed only when a tick
		/// flushes their minute.
		/// </summary>
		Dictionary<DateTime, Dictionary<string, Dictionary<string, MetricsRecordEntity>>> MetricsMap = new Dictionary<DateTime, Dictionary<string, Dictionary<string, MetricsRecordEntity>>>();

		System.Timers.Timer _timer = new System.Timers.Timer();
		private readonly OnMetricsMinuteEventFunc _onMetricsMinuteEventFunc;
		private readonly Action<Exception, string> _onError;

		public MetricsRecordsManager(OnMetricsMinuteEventFunc onMetricsMinuteEventFunc, Action<Exception, string> onError = null)
		{
			_onMetricsMinuteEventFunc = onMetricsMinuteEventFunc;
			_onError = onError;
			_machine = Environment.MachineName;
			_process = Process.GetCurrentProcess().ProcessName;
			_timer.Elapsed += Timer_Elapsed;
			StartTimer();
		}

		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				StartTimer();

				DateTime dt = DateTime.UtcNow;
				// Truncates to the minute and steps back one, so a tick at 10:05:03 flushes the
				// 10:04 bucket, which AddMetric no longer writes to.
				DateTime minute = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0).AddMinutes(-1);
				Dictionary<string, Dictionary<string, MetricsRecordEntity>> metricsMap = null;
				lock (MetricsMap)
				{
					MetricsMap.TryGetValue(minute, out metricsMap);
					MetricsMap.Remove(minute);
				}
				// The callback runs only for minutes that received at least one metric, and
				// outside the lock, so it doesn't block AddMetric.
				if (metricsMap != null)
				{
					_onMetricsMinuteEventFunc?.Invoke(minute, metricsMap);
				}
			}
			catch (Exception ex)
			{
				_onError?.Invoke(ex, $"Exception in {nameof(MetricsRecordsManager)}.{nameof(Timer_Elapsed)}");
			}
		}
		private void StartTimer()
		{
			// At second 17, n = 43 + 3 = 46, so the next tick lands at second 3 of the next
			// minute.
			var n = 60 - DateTime.UtcNow.Second;
			n += 3; // 3 extra seconds before processing, so we will have some scattered entries due to slow network
			_timer.Interval = n * 1000; // 3 extra seconds before processing
			_timer.Start();
		}

		public void AddMetric(string name, List<string> tags, string partiation, string metric, decimal value)
		{
			try
			{
				lock (MetricsMap)
				{
					DateTime dt = DateTime.UtcNow;
					DateTime minute = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);
					Dictionary<string, Dictionary<string, MetricsRecordEntity>> metricsMap;
					if (!MetricsMap.TryGetValue(minute, out metricsMap))
					{
						// create
						metricsMap = new Dictionary<string, Dictionary<string, MetricsRecordEntity>>();
						MetricsMap[minute] = metricsMap;
					}
					Dictionary<string, MetricsRecordEntity> partitionMap;
					if (!metricsMap.TryGetValue(partiation, out partitionMap))
					{
						// create
						partitionMap = new Dictionary<string, MetricsRecordEntity>();
						metricsMap[partiation] = partitionMap;
					}

					// Records within a partition are shared by the id GenerateId returns for these
					// values, so matching calls add into one record.
					string id = MetricsRecordEntity.GenerateId(minute, name, _machine, _process, tags);

					MetricsRecordEntity metricsRec;
					if (!partitionMap.TryGetValue(id, out metricsRec))
					{
						// create
						metricsRec = new MetricsRecordEntity()
						{
							Time = minute,
							Machine = _machine,
							Process = _process,
							Tags = tags,
							Partition = partiation,
							Name = name,
							Metrics = new Dictionary<string, decimal>(),
						};
						partitionMap[id] = metricsRec;
					}
					metricsRec.AddMetric(metric, value);
				}
			}
			catch (Exception ex)
			{
				_onError?.Invoke(ex, $"Exception in {nameof(MetricsRecordsManager)}.{nameof(AddMetric)} (1) ({name}.{partiation}.{metric})");
			}
		}

		public void AddMetric(string name, string partiation, string metric, decimal value)
		{
			var tags = new List<string>();
			try
			{
				// Builds tags from caller frames 1 to 4, skipping this method's frame 0, in the
				// form [stack i:Type.Method]. "_" marks a missing type or method, and "null" marks
				// a lookup that threw.
				var stack = new StackTrace().GetFrames();
				for (var i = 1; i < 5; i++)
				{
					if (stack != null && stack.Length > i)
					{
						var stackMethodName = "null";
						try
						{
						stackMethodName = (stack[i]?.GetMethod()?.DeclaringType?.Name ?? "_") + "." + (stack[i]?.GetMethod()?.Name ?? "_");
						}
						catch
						{
						}
						tags.Add($"[stack {i}:{stackMethodName}]");
					}
				}
			}
			catch (Exception ex)
			{
				_onError?.Invoke(ex, $"Exception in {nameof(MetricsRecordsManager)}.{nameof(AddMetric)} (2) ({name}.{partiation}.{metric})");
			}
			// This runs even if stack capture failed, using whatever tags were gathered.
			AddMetric(name, tags, partiation, metric, value);
		}
	}
}
