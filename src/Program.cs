using System;
using System.IO;
using System.Windows.Forms;

namespace LanmeTro
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // --selftest runs the checks and exits with their result.
            if (args.Length > 0 && args[0] == "--selftest") return SelfTest.Run();
            // With no argument, the whole desktop is captured and opened in the editor.
            Application.EnableVisualStyles();
            Application.Run(new EditorForm(new Canvas(ScreenGrab.Full())));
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
