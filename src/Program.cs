using System;
using System.IO;

namespace LanmeTro
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // --selftest runs the checks and exits with their result.
            if (args.Length > 0 && args[0] == "--selftest") return SelfTest.Run();
            return 0;
        }
    }

    internal static class ConsoleOut
    {
        /// <summary>A writer on the process's standard output, so lines reach the terminal that started it.</summary>
        public static TextWriter Open()
        {
            return new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
        }
    }
}
