/*
 * Checks three behaviours: how the metric registry assigns indices, how a slot closes one window
 * and starts the next, and that AtomicDouble keeps additions made from two threads at once. The
 * concurrency checks use RunOnTwoThreads, which holds both threads at a barrier so their work
 * overlaps as much as possible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace RuntimeMonitoring
{
   public class MetricsTests
   {
      // Own threads, started together, as the test host's busy pool would run a parallel loop on
      // one thread.
      private static void RunOnTwoThreads(Action<int> work)
      {
         // Neither thread passes SignalAndWait until both have reached it.
         var start = new Barrier(2);
         // t is 0 or 1 and is passed to the work so the two threads can split it.
         var threads = Enumerable.Range(0, 2).Select(t => new Thread(() =>
         {
            start.SignalAndWait();
            work(t);
         })).ToList();
         threads.ForEach(t => t.Start());
         threads.ForEach(t => t.Join());
      }

      [Fact]
      public void RegistryKeysByNameAndTagSetAndStaysReachablePastItsFirstArray()
      {
         var registry = new MetricRegistry();
         var ab = registry.GetOrCreateIndex("m", new Dictionary<string, object> { ["a"] = 1, ["b"] = 2 }, "B", "Memory", CounterKind.Mean);
         // The same tags inserted in a different order must give the same index.
         Assert.Equal(ab, registry.GetOrCreateIndex("m", new Dictionary<string, object> { ["b"] = 2, ["a"] = 1 }, "B", "Memory", CounterKind.Mean));
         Assert.NotEqual(ab, registry.GetOrCreateIndex("m", new Dictionary<string, object> { ["a"] = 2 }, "B", "Memory", CounterKind.Mean));
         var untagged = registry.GetOrCreateIndex("m", null, "B", "Memory", CounterKind.Mean);
         // Null tags and an empty tag set share one slot.
         Assert.Equal(untagged, registry.GetOrCreateIndex("m", new Dictionary<string, object>(), "B", "Memory", CounterKind.Mean));

         var indices = Enumerable.Range(0, 300).Select(i => registry.GetOrCreateIndex("n" + i, null, "", "", CounterKind.Sum)).ToList();
         Assert.All(Enumerable.Range(0, 300), i => Assert.Equal("n" + i, registry.GetSlot(indices[i]).Name));
         // Three "m" slots ({a,b}, {a=2} and untagged) plus the 300 "n" names make 303.
         Assert.Equal(303, registry.EnumerateSlots().Count());

         // Threads that register while another grows the array lose no slot.
         for (var round = 0; round < 5000; round++)
         {
            // A fresh registry each round, with 5000 rounds, gives many chances for registration
            // to interleave with growth.
            var shared = new MetricRegistry();
            RunOnTwoThreads(t =>
            {
               // Thread 0 takes even numbers and thread 1 odd ones, so no name is registered twice
               // and all 300 must be present.
               for (var i = t; i < 300; i += 2) shared.GetOrCreateIndex("n" + i, null, "", "", CounterKind.Sum);
            });
            Assert.Equal(300, shared.EnumerateSlots().Count());
         }
      }

      [Fact]
      public void SlotTakesEachWindowAndStartsTheNextEmpty()
      {
         var registry = new MetricRegistry();
         var sum = registry.GetSlot(registry.GetOrCreateIndex("exception-count", null, "", "Exception", CounterKind.Sum));
         var mean = registry.GetSlot(registry.GetOrCreateIndex("cpu-usage", null, "%", "Process", CounterKind.Mean));
         sum.Record(4);
         sum.Record(2);
         mean.Record(1);

         // Sum 4+2=6 and rate 6/2=3; Last is the latest record (2) and Prev is 0 because there is
         // no earlier window.
         var first = sum.TakeWindow(2);
         Assert.Equal((6.0, 6.0, 0.0, 2L, 2.0, 4.0, 3.0, 2.0, 3.0), (first.Sum, first.TotalSum, first.Prev, first.Count, first.Min, first.Max, first.Avg, first.Last, first.RatePerSecond.Value));
         // A Mean counter gets no rate.
         Assert.Null(mean.TakeWindow(2).RatePerSecond);

         sum.Record(5);
         // Prev 2 is the previous window's Last, and TotalSum carries over as 6+5=11.
         var second = sum.TakeWindow(1);
         Assert.Equal((5.0, 11.0, 2.0, 1L, 5.0, 5.0, 5.0), (second.Sum, second.TotalSum, second.Prev, second.Count, second.Min, second.Max, second.Last));
         // An empty window keeps TotalSum and Prev, and leaves Min, Max and Avg as NaN.
         var empty = sum.TakeWindow(1);
         Assert.Equal((0.0, 0L, 11.0, 5.0), (empty.Sum, empty.Count, empty.TotalSum, empty.Prev));
         Assert.True(double.IsNaN(empty.Min) && double.IsNaN(empty.Max) && double.IsNaN(empty.Avg));
      }

      [Fact]
      public void AtomicAddFromTwoThreadsLosesNoAddition()
      {
         long bits = 0;
         RunOnTwoThreads(_ =>
         {
            for (var i = 0; i < 400_000; i++) AtomicDouble.Add(ref bits, 1);
         });
         // A lost update would leave the total below 2 × 400,000.
         Assert.Equal(800_000.0, AtomicDouble.Read(ref bits));
      }
   }
}
