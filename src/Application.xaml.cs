/*
 * Runs the app in one of two modes picked at startup: with command-line arguments it batch-adjusts
 * audio files to a target loudness, and without arguments it shows the main window. ConsoleExecute
 * parses the source, destination and switches, initializes BassManager, calls ProcessFile for each
 * file, prints a success rate and then frees BassManager. ProcessFile measures a file's loudness
 * with WaveManager, turns the difference from the target into a gain factor, has BassManager
 * encode with that factor, and measures the output. In window mode, if another process with the
 * same name is running, that process's window is brought forward and this instance exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using FrameworkLibrary.Components;
using Volt.Components;

namespace Volt
{
    public partial class App : Application
    {
        #region Private Method...

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Any argument at all selects console mode. The window is never created, and the app
            // shuts down once ConsoleExecute returns.
            if (e.Args.Length != 0)
            {
                this.ConsoleExecute(e.Args);
                this.Shutdown();
            }
            else
            {
                Process current = Process.GetCurrentProcess();
                // Matching is by process name, so any other running process with the same
                // executable name counts as the existing instance.
                Process[] processesByName = Process.GetProcessesByName(current.ProcessName);
                foreach (Process process in processesByName)
                {
                    if (process.Id != current.Id)
                    {
                        // The value 1 is the Win32 SW_SHOWNORMAL command, which restores the
                        // window if it is minimized before it is focused.
                        ShowWindow(process.MainWindowHandle, 1);
                        SetForegroundWindow(process.MainWindowHandle);
                        // The return keeps this second instance from creating its own MainWindow.
                        this.Shutdown();
                        return;
                    }
                }
                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
            }
        }

        private void ConsoleExecute(string[] args)
        {
            #region Helper...

            // The args[0] access below needs at least one argument.
            if (args.Length == 0)
            {
                return;
            }
            // Contains compares whole arguments, so "-h" or "?" in any position, including the
            // source slot, prints usage and stops.
            if (args.Contains("-h") || args.Contains("?"))
            {
                Utility.WriteConsole("Usage: volt SOURCE [DESTINATION] [/S] [/P:PATTERN(String)] [/L:LOUDNESS(Float)]");
                Utility.WriteConsole("");
                Utility.WriteConsole("    SOURCE       Source file/directory.");
                Utility.WriteConsole("    DESTINATION  Output directory.                  DEFAULT: nothing(overwrite source file)");
                Utility.WriteConsole("    /S           Search include sub directories.    DEFAULT: false");
                Utility.WriteConsole("    /P           Search pattern for file filtering. DEFAULT: *.*");
                Utility.WriteConsole("    /L           Target Loudness(LUFS).             DEFAULT: -23 LUFS");
                return;
            }

            #endregion

            // Arguments
            string source = Path.GetFullPath(args[0]);
            // An existing file takes precedence over a directory. A path that is neither returns
            // before BassManager is initialized, so no Free call is needed.
            bool isDirectory = true;
            if (File.Exists(source))
            {
                isDirectory = false;
            }
            else if (!Directory.Exists(source))
            {
                Utility.WriteConsole("Cannot find source file/directory.");
                return;
            }

            string destination = string.Empty;
            // The first argument after the source that does not start with "/" becomes the
            // destination. For example, with "volt in out /S" the destination is "out", and any
            // later bare arguments are ignored.
            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("/"))
                {
                    destination = Path.GetFullPath(args[i]);
                    break;
                }
            }
            SearchOption searchOption = SearchOption.TopDirectoryOnly;
            for (int i = 1; i < args.Length; i++)
            {
                // Switches are matched case-insensitively, and in each loop the first matching
                // switch wins.
                if (args[i].ToLower() == "/s")
                {
                    searchOption = SearchOption.AllDirectories;
                    break;
                }
            }
            string pattern = "*.*";
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].ToLower().StartsWith("/p:"))
                {
                    // The pattern is cut from the original argument, so its casing is kept even
                    // though the prefix test was lowercased.
                    pattern = args[i].Substring("/p:".Length);
                    break;
                }
            }
            float targetLoudness = -23.0f;
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].ToLower().StartsWith("/l:"))
                {
                    // An unparsable /L: value leaves the default.
                    float loudness;
                    if (float.TryParse(args[i].Substring("/l:".Length), out loudness))
                    {
                        targetLoudness = loudness;
                    }
                    break;
                }
            }

            // Initialize
            BassManager.Initialize(-1, 44100);

            // Summary
            Utility.WriteConsole("-----------------");
            Utility.WriteConsole("[Source]:" + Path.Combine(source, pattern));
            if (destination != string.Empty)
            {
                Utility.WriteConsole("[Destination]:" + destination);
            }
            else
            {
                Utility.WriteConsole("[Destination]:(overwrite source file)");
            }
            Utility.WriteConsole("[Target Loudness]:" + targetLoudness.ToString() + " LUFS");
            Utility.WriteConsole("-----------------");

            // Process
            Utility.WriteConsole("Process start...");
            int total = 0;
            int result = 0;
            // A single-file source ignores the /S and /P switches.
            if (!isDirectory)
            {
                if (this.ProcessFile(1, source, destination, targetLoudness))
                {
                    result++;
                }
                total++;
            }
            else
            {
                foreach (string item in Directory.GetFiles(source, pattern, searchOption))
                {
                    // Because total counts the files already handled, total + 1 gives a 1-based
                    // index for the progress line.
                    if (this.ProcessFile(total + 1, item, destination, targetLoudness))
                    {
                        result++;
                    }
                    total++;
                }
            }
            Utility.WriteConsole("Process finished.");
            Utility.WriteConsole("-----------------");
            if (total != 0)
            {
                // For example, 3 successes out of 4 files prints "75.0% (3 / 4)".
                Utility.WriteConsole("[Success Rate]:" + ((float)result / total * 100.0f).ToString("0.0") + "% (" + result + " / " + total + ")");
            }
            else
            {
                Utility.WriteConsole("[Success Rate]:No source found.");
            }
            Utility.WriteConsole("-----------------");

            // Finalize
            BassManager.Free();
        }

        private bool ProcessFile(int index, string source, string destination, float targetLoudness)
        {
            Utility.WriteConsole(index.ToString() + ": " + source + " ...", false);

            float sourceLoudness = WaveManager.GetLoudness(source);
            // GetLoudness returns float.MinValue to signal that measurement failed.
            if (sourceLoudness == float.MinValue)
            {
                Utility.WriteConsole("Failure");
                return false;
            }

            // The gain is the difference in loudness units. A target of -23 and a source of -18
            // give -5, which makes the file quieter.
            float gain = targetLoudness - sourceLoudness;
            float factor = 0.0f;
            // Differences below -96 skip GetGain and use a factor of 0 directly.
            if (gain < -96.0f)
            {
                factor = 0.0f;
            }
            else
            {
                factor = Utility.GetGain(gain);
            }
            // Only this local parameter changes. An empty destination means the output is written
            // beside the source under the same name, replacing it.
            if (destination == string.Empty)
            {
                destination = Path.GetDirectoryName(source);
            }

            if (BassManager.Encode(source, destination, factor))
            {
                // The output path is rebuilt from the destination folder and the source file name,
                // which matches where Encode was given to write.
                float resultLoudness = WaveManager.GetLoudness(Path.Combine(destination, Path.GetFileName(source)));
                Utility.WriteConsole("Success (" + sourceLoudness.ToString("0.00") + " -> " + resultLoudness.ToString("0.00") + " LUFS)");
                return true;
            }
            else
            {
                Utility.WriteConsole("Failure");
                return false;
            }
        }

        #endregion
    }
}
