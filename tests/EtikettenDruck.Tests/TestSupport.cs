using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Windows Forms and the environment variables are shared by all tests, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EtikettenDruck.Tests
{
    internal static class TestSupport
    {
        /// <summary>A fresh data folder for the settings, and no portal unless a test sets one.</summary>
        public static string NewDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "etiketten-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("ETIKETTENDRUCK_DATEN", folder);
            Environment.SetEnvironmentVariable("ETIKETTENDRUCK_PORTAL", null);
            return folder;
        }

        /// <summary>
        /// Starts EtikettenDruck.exe as a process of its own, as its users do (under Mono through mono),
        /// with this process's environment, and fails when it does not end within a minute.
        /// </summary>
        public static void RunProgram(params string[] args)
        {
            string exe = new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath;   // the build folder, not a shadow copy
            bool mono = Type.GetType("Mono.Runtime") != null;
            string arguments = string.Join(" ", (mono ? new[] { exe } : new string[0]).Concat(args).Select(a => "\"" + a + "\""));
            using (Process program = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, arguments) { UseShellExecute = false }))
            {
                if (program.WaitForExit(60000)) return;
                program.Kill();
                Assert.Fail("The program (" + arguments + ") did not end within a minute.");
            }
        }

        /// <summary>A private field of the main window, as the window itself uses it.</summary>
        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>A click on a column header, as the grid raises it.</summary>
        public static void ClickHeader(DataGridView grid, int column)
        {
            Call(grid, "OnColumnHeaderMouseClick",
                 new DataGridViewCellMouseEventArgs(column, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
        }
    }
}
