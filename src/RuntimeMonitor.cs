/*
 * Watches another .NET process's runtime counters and hands them out in time windows. Start opens
 * an EventPipe session and runs its event loop on a background task. OnEvent runs on that task and
 * files each counter report into a per-name slot in the shared registry. Each TakeSnapshot call
 * closes the window that began at _windowStart, empties every slot into a per-category list and
 * adds one summary string per category. Start must run before the first TakeSnapshot, since
 * _windowStart is set only there and a default start would make the first window's length huge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Diagnostics.NETCore.Client;
using Microsoft.Diagnostics.Tracing;

namespace RuntimeMonitoring
{
   /// <summary>
   /// Reads a .NET process's System.Runtime counters over EventPipe into a MetricRegistry and turns each
   /// window into a FullSnapshot.
   /// </summary>
   public class RuntimeMonitor
   {
      /// <summary>
      /// Written by OnEvent on the event-loop task and read by TakeSnapshot on the caller's thread.
      /// </summary>
      private readonly MetricRegistry _registry = new MetricRegistry();
      /// <summary>
      /// Each snapshot ends at the next one's start, so consecutive windows meet with no gap.
      /// </summary>
      private DateTime _windowStart;

      /// <summary>
      /// Returns the task that reads the events; it completes when the watched process exits.
      /// </summary>
      public Task Start(int processId)
      {
         // Asks the runtime to publish every System.Runtime counter once a second, so a 5-second
         // window gets about five records per counter.
         var provider = new EventPipeProvider("System.Runtime", EventLevel.Informational, 0,
            new Dictionary<string, string> { ["EventCounterIntervalSec"] = "1" });
         // The second argument turns off rundown events, which counters do not need.
         var session = new DiagnosticsClient(processId).StartEventPipeSession(provider, false);
         var source = new EventPipeEventSource(session.EventStream);
         // The handler is attached before Process starts, so no event is read without it.
         source.Dynamic.All += OnEvent;
         _windowStart = DateTime.UtcNow;
         // Process blocks until the event stream ends, so the returned task completes when the
         // session's stream closes.
         return Task.Run(() => source.Process());
      }

      private void OnEvent(TraceEvent e)
      {
         if (e.EventName != "EventCounters") return;
         // Field 0 is a dictionary whose "Payload" entry holds the counter's Name, CounterType,
         // DisplayUnits, Mean and Increment.
         var payload = (IDictionary<string, object>)((IDictionary<string, object>)e.PayloadValue(0))["Payload"];
         var name = (string)payload["Name"];
         var kind = Enum.Parse<CounterKind>((string)payload["CounterType"]);
         // A Sum counter reports what was added since its last report, a Mean counter its sampled value.
         var value = Convert.ToDouble(payload[kind == CounterKind.Sum ? "Increment" : "Mean"]);
         // Tags are null, so each counter name maps to exactly one slot.
         var index = _registry.GetOrCreateIndex(name, null, (string)payload["DisplayUnits"], CategoryOf(name), kind);
         _registry.GetSlot(index).Record(value);
      }

      private static string CategoryOf(string name)
      {
         // The checks run in order, and any name they miss lands in Memory; for example
         // "methods-jitted-count" gives JIT and "gc-heap-size" gives Memory.
         if (name.StartsWith("threadpool-")) return "ThreadPool";
         if (name.Contains("jit")) return "JIT";
         switch (name)
         {
            case "exception-count": return "Exception";
            case "monitor-lock-contention-count":
            case "active-timer-count": return "Thread";
            case "cpu-usage":
            case "working-set":
            case "assembly-count": return "Process";
            default: return "Memory";
         }
      }

      public FullSnapshot TakeSnapshot()
      {
         var now = DateTime.UtcNow;
         // TakeWindow uses this length for rates; for example, a Sum of 10 over 5 seconds gives 2
         // per second.
         var seconds = (now - _windowStart).TotalSeconds;
         var snapshot = new FullSnapshot { WindowStart = _windowStart, WindowEnd = now };
         _windowStart = now;
         foreach (var (_, slot) in _registry.EnumerateSlots())
         {
            if (!snapshot.Categories.TryGetValue(slot.Category, out var metrics))
            {
               metrics = new List<MetricOutput>();
               snapshot.Categories[slot.Category] = metrics;
            }
            // Slots persist across windows, so a counter that has reported once appears in every
            // later snapshot, even with an empty window.
            metrics.Add(new MetricOutput { Name = slot.Name, Tags = slot.Tags, Category = slot.Category, Aggregation = slot.TakeWindow(seconds) });
         }
         snapshot.ThreadPoolAvgString = Summary(snapshot, "ThreadPool");
         snapshot.JITMonitoringString = Summary(snapshot, "JIT");
         snapshot.MemoryMonitoringString = Summary(snapshot, "Memory");
         snapshot.ProcessMonitoringString = Summary(snapshot, "Process");
         snapshot.ExceptionMonitoringString = Summary(snapshot, "Exception");
         snapshot.ThreadMonitoringString = Summary(snapshot, "Thread");
         return snapshot;
      }

      private static string Summary(FullSnapshot snapshot, string category)
      {
         // A category with no slots gives an empty string.
         if (!snapshot.Categories.TryGetValue(category, out var metrics)) return "";
         // Sum counters show their rate and Mean counters their average, for example
         // "exception-count=2/s" or "cpu-usage=12.5%".
         return string.Join(", ", metrics.Select(m => m.Aggregation.RatePerSecond.HasValue
            ? $"{m.Name}={m.Aggregation.RatePerSecond}{m.Aggregation.Unit}/s"
            : $"{m.Name}={m.Aggregation.Avg}{m.Aggregation.Unit}"));
      }
   }
}
