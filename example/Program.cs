// The start: dotnet run --project example [-- [--config DIR] [MAP]]. Lines typed on standard input go to the
// game's console; every log line goes to standard output; end of input quits (the save is flushed).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace QuameNix.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = null, map = "quamenix";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
                else map = args[i];
            }

            int printed = 0;
            void Print()
            {
                lock (Host.Lines)
                    for (; printed < Host.Lines.Count; printed++) Console.WriteLine(Host.Lines[printed]);
            }

            // Standard input is read on its own thread so the frames never wait for it.
            var typed = new ConcurrentQueue<string>();
            var ended = false;
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; ended = true; };
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) typed.Enqueue(line);
                ended = true;
            }) { IsBackground = true }.Start();

            Host.Boot(config, map);
            Print();

            const double Frame = 1 / 60.0;
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                var done = ended;
                while (typed.TryDequeue(out var line))
                {
                    try { Host.Type(line); }
                    catch (Exception e) { Console.WriteLine("'" + line + "' failed: " + e.Message); }
                }
                double now = clock.Elapsed.TotalSeconds;
                Host.Frames(1, (float)Math.Min(now - last, 0.1));
                last = now;
                Print();
                if (done && typed.IsEmpty) break;
                var wait = Frame - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Host.Quit();
            Print();
            return 0;
        }
    }
}
