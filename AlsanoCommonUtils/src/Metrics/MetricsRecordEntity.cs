/*
 * Holds one metrics sample identified by time, name, machine, process and tags, with named decimal
 * counters that add up over repeated calls. AddMetric accumulates into the Metrics dictionary
 * under a lock on the instance, and GenerateId builds a dotted string key from the identifying
 * fields.
 */
using System;
using System.Collections.Generic;
using Alsano.CommonUtils.BaseEntities;

namespace Alsano.CommonUtils.Metrics
{
    public class MetricsRecordEntity : IEntityRefId<string>
    {
        public string Id { get; set; }
        public DateTime Time { get; set; }
        public string Partition { get; set; }
        public string Name { get; set; }
        public string Machine { get; set; }
        public string Process { get; set; }
        public List<string> Tags { get; set; }
        public Dictionary<string, decimal> Metrics { get; set; }

        /// <summary>
        /// Adds value to any existing total for name. TryGetValue leaves found at 0 when the name
        /// is absent, so the first call stores value itself; AddMetric("hits", 2) followed by
        /// AddMetric("hits", 3) leaves 5.
        /// </summary>
        public void AddMetric(string name, decimal value)
        {
            lock (this)
            {
                if (Metrics == null)
                {
                    Metrics = new Dictionary<string, decimal>();
                }

                decimal found;
                Metrics.TryGetValue(name, out found);

                Metrics[name] = value + found;
            }
        }

        public string GenerateId()
        {
          return  GenerateId(Time, Name, Machine, Process, Tags);
        }

        public static string GenerateId(DateTime time, string name, string machine, string process, List<string> tags)
        {
          // Time is written to whole seconds and tags are joined with '-', so tags [a, b] end the
          // id with ".a-b". Tags must not be null, because String.Join throws on a null list.
          return  $"{time:yyyy-MM-dd-HH:mm:ss}.{name}.{machine}.{process}.{String.Join("-", tags)}";
        }

    }
}
