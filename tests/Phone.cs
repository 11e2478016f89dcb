using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// CONFIG, the current directory and the stand-ins' state files are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LumosTests
{
    /// <summary>
    /// A phone in a folder: a copy of the programs and the stand-ins as the build lays them out,
    /// with the stand-ins' state files, and the means to run the programs and answer their dialogs.
    /// </summary>
    static class Phone
    {
        static readonly List<string> folders = new List<string>();

        /// <summary>
        /// A new folder holding the programs and the given files (name, text, name, text ...); it
        /// becomes the current directory, where the stand-ins keep their state.
        /// </summary>
        public static string Folder(params string[] files)
        {
            string programs = Path.GetDirectoryName(typeof(Phone).Assembly.Location);
            string folder = Path.Combine(Path.GetTempPath(), "lumos-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            folders.Add(folder);
            foreach (string file in Directory.GetFiles(programs))
                if (file.EndsWith(".exe") || file.EndsWith(".dll") || file.EndsWith(".so"))
                    File.Copy(file, folder + Path.GetFileName(file));
            for (int i = 0; i < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(folder + files[i]));
                File.WriteAllText(folder + files[i], files[i + 1]);
            }
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Removes the folders made so far, once the programs run in them have ended.
        /// </summary>
        public static void Clean()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            foreach (string folder in folders) Directory.Delete(folder, true);
            folders.Clear();
        }

        public static Process Run(string folder, string program)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", program);
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        /// <summary>
        /// The running process whose command line names this path, or null.
        /// </summary>
        public static Process Find(string path)
        {
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(path)) return process;
                }
                catch (IOException) { }
            }
            return null;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds) Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// Runs the action, answering every message box it shows with the result; returns their
        /// texts. Mono's message box is a Form, and a Windows Forms timer ticks in its modal loop.
        /// </summary>
        public static List<string> Answer(DialogResult result, Action action)
        {
            List<string> texts = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in new List<Form>(Application.OpenForms.Cast<Form>()))
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text == null || form.DialogResult != DialogResult.None) continue;
                    texts.Add((string)text.GetValue(form));
                    form.DialogResult = result;
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Dispose();
                // Takes the quit that an Application.Exit leaves, which would end the next dialog.
                Application.DoEvents();
            }
            return texts;
        }

        public static string Read(string folder, string file)
        {
            return File.ReadAllText(folder + file).Trim();
        }
    }
}
