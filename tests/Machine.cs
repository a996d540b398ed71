using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using invalidDBFixer;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace invalidDBFixer.Tests
{
    // One machine laid out and served by stubs/sqlserver.py, and the program's window on it.
    sealed class Machine : IDisposable
    {
        static readonly string Work = Path.Combine(Path.GetTempPath(), "invalidDBFixer-tests");
        public readonly string Root = Path.Combine(Work, "machine");
        readonly Process server;
        public Form1 Form;

        static Machine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Work, "registry"));
            // as under a debugger on Windows: a control touched from any thread but the window's throws
            Control.CheckForIllegalCrossThreadCalls = true;
        }

        // description: the stand-in's JSON with ' for ", without "root"
        public Machine(string description)
        {
            Directory.CreateDirectory(Work);
            string file = Path.Combine(Work, "machine.json");
            File.WriteAllText(file, "{\"root\": \"" + Root + "\", " + description.Replace('\'', '"').Trim().Substring(1));
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "sqlserver.py")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "stubs", "sqlserver.py") + "\" \"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.Equal("ready", server.StandardOutput.ReadLine());
            Form = new Form1();
            Form.Show();
            Pump(() => Get<Button>("bFix").Enabled);
        }

        public T Get<T>(string field)
        {
            return (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string Text(string label)
        {
            return Get<Control>(label).Text;
        }

        public string[] Items(string comboBox)
        {
            return Get<ComboBox>(comboBox).Items.Cast<string>().ToArray();
        }

        public string Report
        {
            get { return Text("rtbOut"); }
        }

        // a user picks an item in a drop-down
        public void Pick(string comboBox, string item)
        {
            ComboBox box = Get<ComboBox>(comboBox);
            box.Focus();
            Pump(() => box.Focused);
            box.SelectedIndex = box.Items.IndexOf(item);
        }

        // a user clicks "Fix it now!" and waits for the fix to end
        public void Fix(bool all)
        {
            Get<CheckBox>("checkBAll").Checked = all;
            Button fix = Get<Button>("bFix");
            fix.Focus();
            fix.PerformClick();
            Pump(() => fix.Enabled);
        }

        static void Pump(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddMinutes(3);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "the window did not finish in time");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Form.Dispose();
            server.Kill();
            server.WaitForExit();
            // Mono keeps each registry key it read: the next machine lays the same keys out anew
            Type handler = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler");
            foreach (string cache in new[] { "key_to_handler", "dir_to_handler" })
            {
                ((Hashtable)handler.GetField(cache, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            }
        }
    }
}
