using System;
using System.Collections.Generic;
using System.Threading;

namespace RuntimeMonitoring
{
   /// <summary>
   /// Stand-in for the .NET application that RuntimeMonitoring watches: it prints its process id, then for
   /// the given number of seconds (30 unless given) throws and catches exceptions, allocates and queues
   /// thread-pool work, so that each category has something to show.
   /// </summary>
   public static class Target
   {
      public static void Main(string[] args)
      {
         Console.WriteLine(Environment.ProcessId);
         var until = DateTime.UtcNow.AddSeconds(args.Length > 0 ? int.Parse(args[0]) : 30);
         var kept = new List<byte[]>();
         while (DateTime.UtcNow < until)
         {
            try
            {
               throw new InvalidOperationException("thrown for the monitor");
            }
            catch (InvalidOperationException)
            {
            }
            kept.Add(new byte[100_000]);
            if (kept.Count > 100) kept.Clear();
            ThreadPool.QueueUserWorkItem(_ => Thread.SpinWait(10_000));
            Thread.Sleep(10);
         }
      }
   }
}
