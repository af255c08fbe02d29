/*
 * Attaches the monitor to the test's own process, throws three exceptions and polls for snapshots
 * until exception-count has added up to at least 3. It then checks the categories, units, rate and
 * summary strings. Separately, it checks that Main refuses to start without a process id.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace RuntimeMonitoring
{
   public class RuntimeMonitorTests
   {
      [Fact]
      public void WatchesItsOwnProcessAndSortsCountersIntoCategories()
      {
         var monitor = new RuntimeMonitor();
         // The returned task is not awaited; the session keeps running in the background.
         monitor.Start(Environment.ProcessId);
         for (var i = 0; i < 3; i++)
         {
            try
            {
               throw new InvalidOperationException("counted by the monitor");
            }
            catch (InvalidOperationException)
            {
            }
         }
         // Counters arrive once a second after the session starts, so polling gets up to 10
         // seconds.
         var clock = Stopwatch.StartNew();
         FullSnapshot snapshot;
         do
         {
            System.Threading.Thread.Sleep(500);
            snapshot = monitor.TakeSnapshot();
         }
         // TotalSum spans windows, so the loop ends even if the throws were counted in an earlier
         // window.
         while (clock.Elapsed.TotalSeconds < 10 && !(snapshot.Categories.TryGetValue("Exception", out var exceptions)
            && exceptions.Single(m => m.Name == "exception-count").Aggregation.TotalSum >= 3));

         // The ordinal sort makes the check independent of the dictionary's order.
         Assert.Equal(new[] { "Exception", "JIT", "Memory", "Process", "Thread", "ThreadPool" }, snapshot.Categories.Keys.OrderBy(k => k, StringComparer.Ordinal));
         Assert.True(snapshot.Categories["Exception"].Single().Aggregation.TotalSum >= 3);
         var cpu = snapshot.Categories["Process"].Single(m => m.Name == "cpu-usage").Aggregation;
         Assert.Equal("%", cpu.Unit);
         // cpu-usage is a Mean counter, so it has no rate.
         Assert.Null(cpu.RatePerSecond);
         Assert.Contains("threadpool-thread-count=", snapshot.ThreadPoolAvgString);
         // A Sum counter's summary is a rate ending in "/s".
         Assert.Matches("^exception-count=[0-9.E+-]+/s$", snapshot.ExceptionMonitoringString);
      }

      [Fact]
      public void StartWithoutAProcessIdIsRefused()
      {
         Assert.Equal(1, Program.Main(new string[0]));
      }
   }
}
