/*
 * Supplies the fixtures the status and UI tests share: Controller runs a Python controller script
 * on a free loopback port with its own temp state file, and Support builds settings files, starts
 * the main form, finds controls and menu items, and answers dialogs by polling open forms on a
 * Windows Forms timer. Tests run one at a time assembly-wide, which matters because SettingsFile
 * changes a process-wide environment variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvoLia.Tests
{
    /// <summary>
    /// The stand-in controller (stubs/tank_controller.py) on a free port, with a state file of its own.
    /// </summary>
    sealed class Controller : IDisposable
    {
        /// <summary>
        /// The script's process; only Dispose kills it, so each Controller must be disposed to stop
        /// the server.
        /// </summary>
        readonly Process process;

        public Controller(string probes = "\"Temp\": 78.4, \"pH\": 8.21", string outlets = "\"Heater\": \"AUTO\"", string user = null, string password = null)
        {
            // Port 0 lets the OS pick a free port, and the listener is stopped so the script can
            // bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Each Controller gets its own temp file, filled by State before the script starts so
            // its first response already has the probes and outlets.
            StateFile = Path.GetTempFileName();
            State(probes, outlets);
            string stub = Path.Combine(Support.Root, "stubs", "tank_controller.py");
            // Without a user, no credential flags are passed.
            string credentials = user == null ? "" : string.Format("--user {0} --password {1} ", user, password);
            // Standard output is redirected so the constructor can read the script's ready line;
            // the state file path goes last, quoted in case the temp path has spaces.
            process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1} {2}\"{3}\"", stub, port, credentials, StateFile)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginErrorReadLine(); // drops the request log
            // Blocks until that line arrives, so Address is set only once the port accepts
            // requests.
            process.StandardOutput.ReadLine(); // the stand-in prints one line once it listens
            Address = "localhost:" + port;
        }

        public string Address { get; private set; }

        public string StateFile { get; private set; }

        public void State(string probes, string outlets = "")
        {
            // Callers pass fragments without outer braces; the defaults give {"probes": {"Temp":
            // 78.4, "pH": 8.21}, "outlets": {"Heater": "AUTO"}}.
            File.WriteAllText(StateFile, "{\"probes\": {" + probes + "}, \"outlets\": {" + outlets + "}}");
        }

        public void Dispose()
        {
            process.Kill();
            // Waiting for exit makes sure the process is gone before the next test starts.
            process.WaitForExit();
        }
    }

    static class Support
    {
        public static string Root
        {
            get
            {
                // Walks up from the test binaries' folder until one contains stubs; past the
                // filesystem root GetDirectoryName returns null and Path.Combine throws.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>
        /// Points the application data folder at a new temp folder and returns the settings file's
        /// path there, written with the given XML unless it is null (a first run).
        /// </summary>
        public static string SettingsFile(string xml)
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // On Unix, .NET derives ApplicationData from XDG_CONFIG_HOME, so each call gets a
            // fresh, empty settings folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValvadorSystems\\TankManager", "SavedSettings.xml");
            if (xml != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, xml);
            }
            return file;
        }

        // Each tank is "name=address".
        public static string Settings(int pollInterval, params string[] tanks)
        {
            // Settings(5, "Reef=localhost:8080") yields PollInterval 5, WebTimeout 3 and one
            // ControllerInstance named Reef at localhost:8080; an entry without '=' makes
            // Split('=')[1] throw.
            return string.Format("<SavedSettings><Version>1</Version><PollInterval>{0}</PollInterval><WebTimeout>3</WebTimeout><Controllers>{1}</Controllers></SavedSettings>", pollInterval,
                string.Concat(tanks.Select(t => string.Format("<ControllerInstance><TankName>{0}</TankName><Address>{1}</Address></ControllerInstance>", t.Split('=')[0], t.Split('=')[1]))));
        }

        public static SavedSettings Saved(string file)
        {
            // Deserialises the settings file back into SavedSettings so tests can inspect what the
            // application wrote.
            using (StreamReader reader = new StreamReader(file))
                return (SavedSettings)new XmlSerializer(typeof(SavedSettings)).Deserialize(reader);
        }

        public static MainForm Start(string xml)
        {
            // SettingsFile runs first so the redirected folder is in place before the form is
            // built.
            SettingsFile(xml);
            MainForm form = new MainForm();
            form.Show();
            return form;
        }

        public static T Find<T>(Control form, string name) where T : Control
        {
            // Searches all descendants; with no match, indexing [0] throws.
            return (T)form.Controls.Find(name, true)[0];
        }

        public static MenuItem Menu(Form form, string text)
        {
            // Only top-level menus and their direct children are searched, by exact text; First
            // throws when nothing matches.
            return form.Menu.MenuItems.Cast<MenuItem>().SelectMany(m => new[] { m }.Concat(m.MenuItems.Cast<MenuItem>())).First(m => m.Text == text);
        }

        /// <summary>
        /// Runs the menu's popup handler, as opening the menu does.
        /// </summary>
        public static void Popup(Form form, string text)
        {
            // OnPopup is not public, so reflection calls it to run the handlers that enable or
            // disable items for the current selection.
            typeof(MenuItem).GetMethod("OnPopup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Menu(form, text), new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Answers the next dialog that matches, as a user would, once it is open.
        /// </summary>
        public static void Answer(Func<Form, bool> match, Action<Form> answer)
        {
            // A Windows Forms timer ticks on the UI thread, so it keeps firing while a modal
            // dialog pumps messages and can answer a dialog the test is blocked on.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (dialog == null)
                    return;
                // Disposing before answering stops the timer from firing again for the same
                // dialog.
                timer.Dispose();
                answer(dialog);
            };
            timer.Start();
        }

        public static void Press(string caption, string button)
        {
            // Matches a dialog by caption that has buttons, then clicks the one with the given
            // text; First throws if none has it.
            Answer(f => f.Text == caption && f.Controls.OfType<Button>().Any(), f => f.Controls.OfType<Button>().First(b => b.Text == button).PerformClick());
        }

        public static void PumpUntil(Func<bool> done)
        {
            // Gives up after 20 seconds, and the final assert fails the test if done is still
            // false.
            DateTime limit = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < limit)
            {
                // DoEvents handles pending messages so timers and form events run while waiting.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }
    }
}
