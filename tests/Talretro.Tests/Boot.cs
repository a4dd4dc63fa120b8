/*
 * Boots the host once into a fresh temporary config folder and lets tests search its shared log;
 * every test in the "game" collection shares that single boot, and parallel runs are off.
 */
using System;
using System.IO;
using System.Linq;
using Talretro.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talretro.Tests
{
    /// <summary>One boot for all tests: the seven plug-ins loaded through the Chainloader into a config folder of the tests' own.</summary>
    public sealed class Booted
    {
        public Booted()
        {
            var root = Path.Combine(Path.GetTempPath(), "talretro-tests-" + Environment.ProcessId);
            // Clears a leftover folder from an earlier run with the same process id.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Boot.Start(root);
        }

        public static bool Logged(string text) { lock (BepInEx.Logging.Logger.Lines) return BepInEx.Logging.Logger.Lines.Any(l => l.Contains(text)); }
        /// <summary>
        /// A test calls Mark before acting, then Since(mark) returns only the lines logged
        /// afterwards.
        /// </summary>
        public static int Mark() { lock (BepInEx.Logging.Logger.Lines) return BepInEx.Logging.Logger.Lines.Count; }
        public static string[] Since(int mark) { lock (BepInEx.Logging.Logger.Lines) return BepInEx.Logging.Logger.Lines.Skip(mark).ToArray(); }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Booted> { }
}
