// The player's entry point: starts the client, runs frames at about 60 a second and the commands read on
// standard input between frames, until quit or the end of the input.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Peltedex.Player
{
    public static class Program
    {
        /// <summary>
        /// One frame's budget, about 16.7 ms; the loop sleeps out what the frame and its commands
        /// leave of it.
        /// </summary>
        const double FrameSeconds = 1.0 / 60.0;

        public static int Main()
        {
            BlockingCollection<string> input = new BlockingCollection<string>();
            // ReadLine blocks, so a background thread queues lines for the loop to poll;
            // CompleteAdding lets IsCompleted turn true once the queue is empty.
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null)
                {
                    input.Add(line);
                }
                input.CompleteAdding();
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();

            string[] args = System.Environment.GetCommandLineArgs();
            int scene = System.Array.IndexOf(args, "-scene");
            // A missing -scene, or one given last with no value, passes null.
            Startup.Run(scene >= 0 && scene + 1 < args.Length ? args[scene + 1] : null);
            Stopwatch clock = Stopwatch.StartNew();
            double waitUntil = 0;
            bool running = true;
            while (running)
            {
                double frameStart = clock.Elapsed.TotalSeconds;
                PlayerLoop.RunFrame();
                // A command's wait holds later lines queued for that many seconds while frames go
                // on; a false result stops the loop.
                while (running && clock.Elapsed.TotalSeconds >= waitUntil && input.TryTake(out string line))
                {
                    running = Commands.Run(line, out double wait);
                    waitUntil = clock.Elapsed.TotalSeconds + wait;
                }
                // End of input quits only once every line is taken and the last wait has run out.
                if (input.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil)
                {
                    running = false;
                }
                // For example, a 5 ms frame sleeps about 11.7 ms; an overrun does not sleep.
                double rest = frameStart + FrameSeconds - clock.Elapsed.TotalSeconds;
                if (running && rest > 0)
                {
                    Thread.Sleep(System.TimeSpan.FromSeconds(rest));
                }
            }
            PlayerLoop.Quit();
            return 0;
        }
    }
}
