/*
 * Collects metric values into keyed slots and turns each slot's current window into serializable
 * snapshots. MetricRegistry maps a name plus sorted tags to a fixed array index and publishes a
 * MetricSlot there. Writers call MetricSlot.Record while a reader calls TakeWindow, which resets
 * the per-window fields and keeps the running total. Slot fields are doubles stored as long bits,
 * so AtomicDouble can update them with Interlocked compare-and-swap loops. MetricOutput and
 * FullSnapshot group these snapshots by category, along with the window bounds and text summaries.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Diagnostics.NETCore.Client;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;

namespace RuntimeMonitoring
{
   public class MetricAggregationSnapshot
   {
      /// <summary>
      /// Sum covers only the window just taken, because TakeWindow swaps it back to zero.
      /// </summary>
      public double Sum { get; set; }
      /// <summary>
      /// TotalSum is never reset, so it accumulates every value recorded since the slot was
      /// created.
      /// </summary>
      public double TotalSum { get; set; }
      /// <summary>
      /// Prev is the Last value as it stood at the previous TakeWindow, or 0 before the first one.
      /// </summary>
      public double Prev { get; set; }
      public long Count { get; set; }
      /// <summary>
      /// Min and Max are NaN when no value was recorded in the window.
      /// </summary>
      public double Min { get; set; }
      public double Max { get; set; }
      public double Avg { get; set; }
      public double Last { get; set; }
      /// <summary>
      /// RatePerSecond is null for Mean counters, so the serializer leaves it out.
      /// </summary>
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
      public double? RatePerSecond { get; set; }   // optional
      public string Unit { get; set; } = "";
   }

   public class MetricOutput
   {
      public string Name { get; set; } = "";
      public IDictionary<string, object> Tags { get; set; } = new Dictionary<string, object>();
      public MetricAggregationSnapshot Aggregation { get; set; } = new MetricAggregationSnapshot();
      public string Category { get; set; } = "";
   }

   public class FullSnapshot
   {
      public DateTime WindowStart { get; set; }
      public DateTime WindowEnd { get; set; }
      public IDictionary<string, List<MetricOutput>> Categories { get; set; } = new Dictionary<string, List<MetricOutput>>();
      public string ThreadPoolAvgString { get; set; } = "";
      public string JITMonitoringString { get; set; } = "";
      public string MemoryMonitoringString { get; set; } = "";
      public string ProcessMonitoringString { get; set; } = "";
      public string ExceptionMonitoringString { get; set; } = "";
      public string ThreadMonitoringString { get; set; } = "";
   }

   /// <summary>
   /// Lock-free 64-bit atomic helpers.
   /// </summary>
   internal static class AtomicDouble
   {
      public static long DoubleToLongBits(double v) => BitConverter.DoubleToInt64Bits(v);
      public static double LongBitsToDouble(long bits) => BitConverter.Int64BitsToDouble(bits);

      public static double Read(ref long bitsRef)
      {
         var bits = Interlocked.Read(ref bitsRef);
         return LongBitsToDouble(bits);
      }

      public static void Write(ref long bitsRef, double value)
      {
         Interlocked.Exchange(ref bitsRef, DoubleToLongBits(value));
      }

      /// <summary>
      /// The loop rereads and retries whenever another thread changed the bits between the read and
      /// the swap. It returns the value this call actually stored.
      /// </summary>
      public static double Add(ref long bitsRef, double delta)
      {
         while (true)
         {
            var originalBits = Interlocked.Read(ref bitsRef);
            var originalValue = LongBitsToDouble(originalBits);
            var updatedValue = originalValue + delta;
            var updatedBits = DoubleToLongBits(updatedValue);
            var witness = Interlocked.CompareExchange(ref bitsRef, updatedBits, originalBits);
            if (witness == originalBits) return updatedValue;
         }
      }

      public static void Max(ref long bitsRef, double candidate)
      {
         while (true)
         {
            var currentBits = Interlocked.Read(ref bitsRef);
            var currentValue = LongBitsToDouble(currentBits);
            // Any comparison with NaN is false, so the first candidate always replaces the NaN
            // that a slot starts with.
            if (candidate <= currentValue) return;
            var candidateBits = DoubleToLongBits(candidate);
            if (Interlocked.CompareExchange(ref bitsRef, candidateBits, currentBits) == currentBits)
               return;
         }
      }

      public static void Min(ref long bitsRef, double candidate)
      {
         while (true)
         {
            var currentBits = Interlocked.Read(ref bitsRef);
            var currentValue = LongBitsToDouble(currentBits);
            // As in Max, a NaN current value never returns early, so the first candidate is
            // stored.
            if (candidate >= currentValue) return;
            var candidateBits = DoubleToLongBits(candidate);
            if (Interlocked.CompareExchange(ref bitsRef, candidateBits, currentBits) == currentBits)
               return;
         }
      }

      /// <summary>
      /// The old value is returned, which lets a caller read a field and reset it in one atomic
      /// step.
      /// </summary>
      public static double Exchange(ref long bitsRef, double value)
      {
         var newBits = DoubleToLongBits(value);
         var oldBits = Interlocked.Exchange(ref bitsRef, newBits);
         return LongBitsToDouble(oldBits);
      }
   }

   /// <summary>
   /// The CounterType of an EventCounter payload: a sampled value, or the increment since the last report.
   /// </summary>
   public enum CounterKind
   {
      Mean,
      Sum
   }

   /// <summary>
   /// One metric and its aggregation for the current window, kept as double bits through AtomicDouble so
   /// that one thread records while another takes the window.
   /// </summary>
   internal class MetricSlot
   {
      public string Name { get; set; }
      public IDictionary<string, object> Tags { get; set; }
      public string Unit { get; set; }
      public string Category { get; set; }
      public CounterKind Kind { get; set; }

      private long _sum;
      private long _totalSum;
      private long _prev;
      private long _last;
      private long _count;
      /// <summary>
      /// NaN marks "no value yet" for Min and Max. TakeWindow restores NaN after each window.
      /// </summary>
      private long _min = AtomicDouble.DoubleToLongBits(double.NaN);
      private long _max = AtomicDouble.DoubleToLongBits(double.NaN);

      /// <summary>
      /// Each field is updated atomically on its own, not as a group. A window taken in the middle
      /// of this method can therefore see a value in some fields and not yet in others.
      /// </summary>
      public void Record(double value)
      {
         AtomicDouble.Add(ref _sum, value);
         AtomicDouble.Add(ref _totalSum, value);
         Interlocked.Increment(ref _count);
         AtomicDouble.Min(ref _min, value);
         AtomicDouble.Max(ref _max, value);
         AtomicDouble.Write(ref _last, value);
      }

      /// <summary>
      /// Example: Sum kind, values 2 and 4, seconds 10 gives Sum 6, Count 2, Avg 3, Min 2, Max 4
      /// and RatePerSecond 0.6. With no values, Count is 0, and Avg (0/0), Min and Max are all NaN.
      /// </summary>
      public MetricAggregationSnapshot TakeWindow(double seconds)
      {
         var sum = AtomicDouble.Exchange(ref _sum, 0);
         var count = Interlocked.Exchange(ref _count, 0);
         var last = AtomicDouble.Read(ref _last);
         return new MetricAggregationSnapshot
         {
            Sum = sum,
            TotalSum = AtomicDouble.Read(ref _totalSum),
            Prev = AtomicDouble.Exchange(ref _prev, last),
            Count = count,
            Min = AtomicDouble.Exchange(ref _min, double.NaN),
            Max = AtomicDouble.Exchange(ref _max, double.NaN),
            Avg = sum / count,
            Last = last,
            RatePerSecond = Kind == CounterKind.Sum ? sum / seconds : null,
            Unit = Unit
         };
      }
   }

   /// <summary>
   /// Atomic registry for metric slots. Each unique (metricName + tagsKey) gets a stable index.
   /// </summary>
   internal class MetricRegistry
   {
      private readonly ConcurrentDictionary<string, int> _map = new ConcurrentDictionary<string, int>();
      private int _nextIndex = 0;
      private MetricSlot[] _slots = new MetricSlot[256];
      private readonly object _growLock = new object();

      /// <summary>
      /// Tags are sorted by key, so the same tags in any insertion order give the same key. For
      /// example, {b=2, a=1} becomes "a=1|b=2". Null and empty tags both give an empty key.
      /// </summary>
      public static string NormalizeTagsKey(IDictionary<string, object> tags)
      {
         if (tags == null || tags.Count == 0) return "";
         return string.Join("|", tags.OrderBy(k => k.Key).Select(k => $"{k.Key}={k.Value}"));
      }

      public int GetOrCreateIndex(string name, IDictionary<string, object> tags, string unit, string category, CounterKind kind)
      {
         var tagsKey = NormalizeTagsKey(tags);
         var fullKey = name + "||" + tagsKey;
         // This is the fast path for a key that is already registered, and it takes no lock.
         if (_map.TryGetValue(fullKey, out var idx)) return idx;

         // An index is reserved before the map is updated. If another thread adds the same key
         // first, the reserved index is left unused and its slot stays null.
         var newIndex = Interlocked.Increment(ref _nextIndex) - 1;
         EnsureCapacity(newIndex);
         // GetOrAdd picks a single winner among racing callers. Every caller then returns the
         // winner's index.
         var actualIndex = _map.GetOrAdd(fullKey, newIndex);
         if (actualIndex != newIndex)
         {
            return actualIndex;
         }

         var slot = new MetricSlot
         {
            Name = name,
            Tags = tags == null ? new Dictionary<string, object>() : new Dictionary<string, object>(tags),
            Unit = unit ?? "",
            Category = category ?? "",
            Kind = kind
         };
         // The slot is fully built before it is published, so a reader through Volatile.Read never
         // sees a half-filled slot.
         // It is written under the grow lock, so a growth that copies the array can't run between
         // the read of _slots and the write and leave the slot behind in the old array.
         lock (_growLock)
         {
            Volatile.Write(ref _slots[newIndex], slot);
         }
         return newIndex;
      }

      private void EnsureCapacity(int idx)
      {
         if (idx < _slots.Length) return;
         lock (_growLock)
         {
            if (idx < _slots.Length) return;
            // Growth normally doubles the array. For example, a length of 256 with idx 256 grows
            // to 512, and idx + 1 covers the case where an index lies further out.
            var newSize = Math.Max(_slots.Length * 2, idx + 1);
            var bigger = new MetricSlot[newSize];
            // The copy runs under the same lock as slot writes, so no write can land in the old
            // array after it has been copied.
            Array.Copy(_slots, bigger, _slots.Length);
            _slots = bigger;
         }
      }

      /// <summary>
      /// _nextIndex can run ahead of the array while another thread is still growing it, so Count
      /// is capped at the current length.
      /// </summary>
      public int Count => Math.Min(_nextIndex, _slots.Length);

      /// <summary>
      /// This returns null for an index that has been reserved but not yet written.
      /// </summary>
      public MetricSlot GetSlot(int index) => Volatile.Read(ref _slots[index]);

      public IEnumerable<(int index, MetricSlot slot)> EnumerateSlots()
      {
         var max = Count;
         for (int i = 0; i < max; i++)
         {
            var s = Volatile.Read(ref _slots[i]);
            // Null entries are skipped. These are unused or not-yet-published indices.
            if (s != null) yield return (i, s);
         }
      }
   }
}
