using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PF520USBApp.Tests
{
    /// <summary>
    /// Runs stubs/drive/drive.py on a copy of its example state, and opens it as the program does.
    /// </summary>
    public sealed class DriveStandIn : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        private readonly Process process;

        /// <param name="answers">How many reports the drive answers before it stops answering.</param>
        /// <param name="editState">A change to the example state, or null.</param>
        public DriveStandIn(int answers = -1, Func<string, string> editState = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "pf520-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string state = File.ReadAllText(Path.Combine(Root, "stubs/drive/state.json"));
            File.WriteAllText(Path.Combine(Folder, "state.json"), editState == null ? state : editState(state));
            string socket = Path.Combine(Folder, "drive.sock");
            Environment.SetEnvironmentVariable("DRIVE_SOCKET", socket);
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Format(
                "\"{0}/stubs/drive/drive.py\" \"{1}/state.json\" --socket \"{2}\" --log \"{1}/drive.log\" --image \"{1}/flashed.bin\" --answers {3}",
                Root, Folder, socket, answers)) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(socket); i++)
            {
                Thread.Sleep(50);
            }

            DriveMessages.InitHidClass(0x1234, 0x5678);
        }

        public string Folder { get; private set; }

        public string ImagePath { get { return Path.Combine(Folder, "flashed.bin"); } }

        public string Log { get { return File.ReadAllText(Path.Combine(Folder, "drive.log")); } }

        /// <summary>
        /// Runs the operation of a progress control that a shown window holds, and returns the
        /// texts of the message boxes it showed.
        /// </summary>
        public static string Run(Progress progress)
        {
            bool done = false;
            progress.OperationComplete += (sender, e) => done = true;
            progress.StartOperation();
            return Pump(() => done);
        }

        /// <summary>
        /// Shows a window that holds the control.
        /// </summary>
        public static Form Host(Control control)
        {
            var form = new Form();
            form.Controls.Add(control);
            form.Show();
            return form;
        }

        /// <summary>
        /// Pumps the window messages until done holds, closing each message box that opens and
        /// returning the texts they showed.
        /// </summary>
        public static string Pump(Func<bool> done)
        {
            string shown = string.Empty;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        shown += form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form) + "\n";
                        form.Close();
                        break;
                    }
                }
            };
            timer.Start();
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

            timer.Dispose();
            return shown;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }

            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
