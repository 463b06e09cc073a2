// The start's entry point: options, then frames about 30 a second, taking input lines from the
// terminal or a piped file between frames, until the input ends; then it leaves the session.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(args, Console.Out) { RealTime = true };
            host.Start();
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                try
                {
                    for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
                    lines.CompleteAdding();
                }
                catch (InvalidOperationException) { } // Ctrl+C ended the input first
            }) { IsBackground = true }.Start();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; lines.CompleteAdding(); };
            try
            {
                while (!lines.IsCompleted)
                {
                    if (lines.TryTake(out var line)) host.Line(line);
                    else host.Frame();
                }
            }
            finally { host.Leave(); }
        }
    }
}
