using System;
using System.IO;
using UnityEngine;

namespace Talretro.Host
{
    /// <summary>The start: boots the stand-in game with the plug-ins, runs a few seconds of frames, then quits.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game");
            Boot.Start(root);
            Engine.Run(3f);
            Engine.Quit();
            Console.WriteLine($"{BepInEx.Logging.Logger.Lines.Count} log lines");
            return 0;
        }
    }
}
