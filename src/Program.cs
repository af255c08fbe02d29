using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RuntimeMonitoring
{
   public static class Program
   {
      /// <summary>
      /// RuntimeMonitoring &lt;pid&gt; [windowSeconds]: prints a snapshot of the process as a JSON line per window.
      /// </summary>
      public static int Main(string[] args)
      {
         if (args.Length == 0 || !int.TryParse(args[0], out var processId))
         {
            Console.Error.WriteLine("usage: RuntimeMonitoring <pid> [windowSeconds]");
            return 1;
         }
         var windowSeconds = args.Length > 1 ? int.Parse(args[1]) : 5;
         // An empty window's Min, Max and Avg are NaN, which JSON has no number for.
         var options = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
         var monitor = new RuntimeMonitor();
         var watching = monitor.Start(processId);
         while (true)
         {
            var ended = watching.Wait(TimeSpan.FromSeconds(windowSeconds));
            Console.WriteLine(JsonSerializer.Serialize(monitor.TakeSnapshot(), options));
            if (ended) return 0;
         }
      }
   }
}
