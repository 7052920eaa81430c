// The shared start for the tests: the example's own Host.Boot, with a fresh config folder a test.
using System;
using System.IO;
using System.Linq;
using QuameNix.Example;
using Xunit;

// The engine stand-in is static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuameNix.Tests
{
    public static class Boot
    {
        /// <summary>Boots the plugin afresh (the map given, or none) and returns its config folder.</summary>
        public static string Fresh(string map = "quamenix")
        {
            var dir = Path.Combine(Path.GetTempPath(), "quamenix-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Host.Boot(dir, map);
            return dir;
        }

        /// <summary>True when some output line since the boot contains the text.</summary>
        public static bool Said(string text)
        {
            lock (Host.Lines) return Host.Lines.Any(l => l.Contains(text));
        }

        public static string All()
        {
            lock (Host.Lines) return string.Join("\n", Host.Lines);
        }
    }
}
