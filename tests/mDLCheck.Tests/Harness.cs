using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MMM.Readers.FullPage;

namespace mDLCheck.Tests
{
    /// <summary>A reader folder for the MMM.Readers stand-in and the main window started on it.</summary>
    internal sealed class Harness : IDisposable
    {
        public const string Engagement = "mdoc:owBjMS4wAYIB2BhYS6QBAiABIVggAQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRobHB0eHyAiWCAhIiMkJSYnKCkqKywtLi8wMTIzNDU2Nzg5Ojs8PT4_QAKCgwIBowD1AfQKUEXv73QrLEg3qaOw4dBaaReDAQGiABj_ARkBAA";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mdlcheck-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Statuses = new List<string>();
        public Form1 Form;

        public Harness(bool reader = true, bool keepSettings = false)
        {
            Directory.CreateDirectory(Dir);
            if (reader) File.WriteAllText(Path.Combine(Dir, "reader.txt"), "SerialNumber=T-1\nPartNumber=FW00272\nMdlFirmware=1.0\n");
            Environment.SetEnvironmentVariable("MMM_READER_DIR", Dir);
            if (!keepSettings) Properties.Settings.Default.Reset();
        }

        /// <summary>Shows the main window and waits until the reader is set up and waiting for a document.</summary>
        public Harness Start(bool waitForReader = true)
        {
            Form = new Form1();
            Get<Label>("labelStatus").TextChanged += (s, e) => Statuses.Add(((Label)s).Text);
            Form.Show();
            if (waitForReader) Until(() => Statuses.Any(s => s.StartsWith("Attempting to Read")));
            return this;
        }

        /// <summary>Places a document (file name, then text or bytes) on the reader and waits until it is removed.</summary>
        public Harness Place(params object[] files)
        {
            var document = Path.Combine(Dir, "document");
            Directory.CreateDirectory(document);
            for (var i = 0; i < files.Length; i += 2)
            {
                var path = Path.Combine(document, (string)files[i]);
                if (files[i + 1] is byte[] bytes) File.WriteAllBytes(path, bytes);
                else File.WriteAllText(path, (string)files[i + 1]);
            }
            // DOC_REMOVED, the last event of a document, starts the display timeout.
            Until(() => Get<Timer>("timerDisplayTimeout").Enabled);
            return this;
        }

        public T Get<T>(string field) => (T)Form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public string Text(string label) => Get<Control>(label).Text;

        public string Cell(string list, int row, int column) => Get<ListView>(list).Items[row].SubItems[column].Text;

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public).Invoke(target, args);

        /// <summary>Runs the action on the first open form that matches, once a modal loop shows it.</summary>
        public static void WhenShown(Func<Form, bool> match, Action<Form> action)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (form == null) return;
                timer.Stop();
                action(form);
            };
            timer.Start();
        }

        public static void Until(Func<bool> condition, int milliseconds = 8000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        public static void Wait(int milliseconds) => Until(() => false, milliseconds);

        public void Dispose()
        {
            Form?.Close();
            Form?.Dispose();
            Reader.Shutdown();
            Directory.Delete(Dir, true);
        }
    }
}
