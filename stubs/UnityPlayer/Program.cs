// Stands for the Unity player executable: runs Player (the frame loop) at about 30 frames a second, with the lines of
// standard input as its mouse and keyboard; when standard input ends and its lines are done, the game quits.
using System;
using System.Threading;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace UnityPlayer
{
    internal static class Program
    {
        const double FrameSeconds = 1.0 / 30;
        static volatile bool _inputClosed, _interrupted;

        static int Main(string[] args)
        {
            var player = new Player(Console.Out);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; _interrupted = true; };
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) player.Enqueue(line);
                _inputClosed = true;
            }) { IsBackground = true, Name = "stdin" }.Start();
            player.Start();
            Console.WriteLine("[player] " + Player.ScreenWidth + "x" + Player.ScreenHeight + " running; " + Player.Help);
            var clock = Stopwatch.StartNew();
            while (!player.QuitRequested)
            {
                double frameStart = clock.Elapsed.TotalSeconds;
                player.Frame();
                if (_interrupted || _inputClosed && player.Idle) Application.Quit();
                double rest = FrameSeconds - (clock.Elapsed.TotalSeconds - frameStart);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            player.Stop();
            Console.WriteLine("[player] quit");
            return 0;
        }
    }
}
