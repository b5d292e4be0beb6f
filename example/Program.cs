// The host's part: plays the Unity player's role for the game assembly.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };

            StandInPlayer.Paced = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            reader.Start();

            double waitUntil = 0;
            StandInPlayer.Run(() =>
            {
                if (Time.realtimeSinceStartupAsDouble < waitUntil) return true;
                while (lines.TryTake(out var line))
                {
                    var parts = line.Trim().Split(new[] { ' ' }, 2);
                    switch (parts[0])
                    {
                        case "": break;
                        case "quit": return false;
                        case "wait":
                            if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
                            {
                                waitUntil = Time.realtimeSinceStartupAsDouble + s;
                                return true;
                            }
                            Console.WriteLine("usage: wait <seconds>");
                            break;
                        default: Console.WriteLine($"unknown command: {parts[0]}"); break;
                    }
                }
                return !lines.IsCompleted;
            });
            Application.Quit(StandInPlayer.ExitCode);
            return StandInPlayer.ExitCode;
        }
    }
}
