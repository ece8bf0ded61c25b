using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FrameworkLibrary.Components
{
    /// <summary>
    /// Helpers shared by the program: console output, gain math, buffers, files and the shell.
    /// </summary>
    public static class Utility
    {
        #region Console

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        private const int ATTACH_PARENT_PROCESS = -1;

        private static bool _consoleAttached = false;

        public static void WriteConsole(string text)
        {
            WriteConsole(text, true);
        }

        /// <summary>
        /// Writes to the console of the process that started this one. A WinExe has no console of
        /// its own, so on Windows it attaches to the parent's first.
        /// </summary>
        public static void WriteConsole(string text, bool newLine)
        {
            if (!_consoleAttached)
            {
                _consoleAttached = true;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    AttachConsole(ATTACH_PARENT_PROCESS);
            }

            if (newLine)
                Console.WriteLine(text);
            else
                Console.Write(text);
        }

        #endregion

        #region Gain

        /// <summary>
        /// Linear gain of a decibel value.
        /// </summary>
        public static float GetGain(double decibel)
        {
            return (float)Math.Pow(10, decibel / 20);
        }

        /// <summary>
        /// Decibel value of a linear gain.
        /// </summary>
        public static float GetDecibel(double gain)
        {
            return (float)(20 * Math.Log10(gain));
        }

        public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
                return min;

            if (value.CompareTo(max) > 0)
                return max;

            return value;
        }

        #endregion

        #region Buffer

        public static byte[] FloatToByte(float[] values)
        {
            byte[] bytes = new byte[values.Length * sizeof(float)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static float[] ByteToFloat(byte[] bytes)
        {
            float[] values = new float[bytes.Length / sizeof(float)];
            Buffer.BlockCopy(bytes, 0, values, 0, values.Length * sizeof(float));
            return values;
        }

        #endregion

        #region File

        /// <summary>
        /// MD5 of the file as lower-case hex, or string.Empty when it cannot be read.
        /// </summary>
        public static string GetMD5(string filename)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream stream = File.OpenRead(filename))
                {
                    StringBuilder builder = new StringBuilder();
                    foreach (byte b in md5.ComputeHash(stream))
                        builder.Append(b.ToString("x2"));

                    return builder.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Every folder below path, at any depth.
        /// </summary>
        public static List<string> GetAllDirectories(string path)
        {
            return Directory.GetDirectories(path, "*", SearchOption.AllDirectories).ToList();
        }

        /// <summary>
        /// Time as h:mm:ss, with milliseconds when asked.
        /// </summary>
        public static string GetTimeString(double seconds, bool withMilliseconds)
        {
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            string text = ((int)time.TotalHours).ToString() + ":" + time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00");

            if (withMilliseconds)
                text += "." + time.Milliseconds.ToString("000");

            return text;
        }

        #endregion

        #region WPF

        /// <summary>
        /// Index of the nearest colour in BitmapPalettes.Halftone256.
        /// </summary>
        public static byte GetColor256Index(Color color)
        {
            IList<Color> colors = BitmapPalettes.Halftone256.Colors;
            int index = 0;
            int nearest = int.MaxValue;

            for (int i = 0; i < colors.Count; i++)
            {
                int r = colors[i].R - color.R;
                int g = colors[i].G - color.G;
                int b = colors[i].B - color.B;
                int distance = r * r + g * g + b * b;

                if (distance < nearest)
                {
                    nearest = distance;
                    index = i;
                }
            }

            return (byte)index;
        }

        /// <summary>
        /// Lets the dispatcher handle everything that is pending.
        /// </summary>
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// The first descendant of the given type, or null.
        /// </summary>
        public static DependencyObject GetChildDependencyObject(DependencyObject parent, Type type)
        {
            if (parent == null)
                return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (type.IsInstanceOfType(child))
                    return child;

                DependencyObject found = GetChildDependencyObject(child, type);
                if (found != null)
                    return found;
            }

            return null;
        }

        #endregion

        #region Shell

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb;
            public string lpFile;
            public string lpParameters;
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO info);

        private const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;

        /// <summary>
        /// Opens Explorer with the file selected.
        /// </summary>
        public static void ShowInExplorer(string filename)
        {
            Process.Start("explorer.exe", "/select,\"" + filename + "\"");
        }

        /// <summary>
        /// Shows the shell's Properties dialog of the file.
        /// </summary>
        public static void ShowPropertyWindow(string filename)
        {
            SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
            info.cbSize = Marshal.SizeOf(info);
            info.fMask = SEE_MASK_INVOKEIDLIST;
            info.lpVerb = "properties";
            info.lpFile = filename;
            info.nShow = 5;
            ShellExecuteEx(ref info);
        }

        public static void ShowPropertyWindow(List<string> filenames)
        {
            foreach (string filename in filenames)
                ShowPropertyWindow(filename);
        }

        /// <summary>
        /// Opens the file in exe, or in its default program when exe is empty.
        /// </summary>
        public static void FileOpen(string filename, string exe)
        {
            FileOpen(new List<string>() { filename }, exe);
        }

        public static void FileOpen(List<string> filenames, string exe)
        {
            if (string.IsNullOrEmpty(exe))
            {
                foreach (string filename in filenames)
                    Process.Start(filename);
            }
            else
                Process.Start(exe, string.Join(" ", filenames.Select(x => "\"" + x + "\"")));
        }

        #endregion
    }
}
