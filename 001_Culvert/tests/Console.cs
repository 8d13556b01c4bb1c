using System;
using System.IO;
using Xunit;

// The editor writes to the console, which the tests capture: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Culvert.Acad.Tests
{
    internal static class ConsoleOutput
    {
        public static string Capture(Action action)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { action(); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }
    }
}
