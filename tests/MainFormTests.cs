/*
 * Exercises MainForm end to end through its menus, dialogs and message boxes, using a settings
 * file per test, a local Controller that serves status, and TCP listeners that either never answer
 * or refuse connections. Reads run in the background, so tests pump the message loop until a
 * condition holds instead of asserting at once. A polling pass counts as running while Refresh is
 * disabled after the Menu popup, and tests that start reads wait for that to clear or close the
 * form before their listeners go away.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;
using static PelvoLia.Tests.Support;

namespace PelvoLia.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Each list item's Tag holds its ControllerInstance, so the index follows the order of the
        /// tank list.
        /// </summary>
        static ControllerInstance Tank(MainForm form, int index)
        {
            return (ControllerInstance)Find<ListView>(form, "listViewControllers").Items[index].Tag;
        }

        /// <summary>
        /// A failed read leaves UpdateTime at DateTime.MinValue, so this becomes true only after a
        /// good read.
        /// </summary>
        static bool Read(MainForm form, int index)
        {
            return Tank(form, index).LastStatus.UpdateTime != DateTime.MinValue;
        }

        /// <summary>
        /// Waits until no polling pass runs, which the Menu popup shows by enabling Refresh.
        /// </summary>
        static void WaitForPass(MainForm form)
        {
            PumpUntil(() => { Popup(form, "Menu"); return Menu(form, "Refresh").Enabled; });
        }

        [Fact]
        public void PollingQuestionOnFirstRunAndForAnUnsetInterval()
        {
            // With no settings file the form asks about polling while it is being built; Yes, then
            // OK on the untitled box, stores 15 minutes and an empty tank list, even though the
            // form is only disposed and never shown.
            string file = SettingsFile(null);
            Press("Question", "Yes");
            Press("", "OK");
            new MainForm().Dispose();
            Assert.Equal(15, Saved(file).PollInterval);
            Assert.Empty(Saved(file).Controllers);

            // A saved interval of -1 counts as unset and asks again; No stores 0, while both tanks
            // keep their order through the save on Close.
            file = SettingsFile(Settings(-1, "Reef=", "Lagoon="));
            Press("Question", "No");
            Press("", "OK");
            MainForm form = new MainForm();
            form.Show();
            form.Close();
            Assert.Equal(0, Saved(file).PollInterval);
            Assert.Equal(new[] { "Reef", "Lagoon" }, Saved(file).Controllers.Select(c => c.TankName));
        }

        [Fact]
        public void SavedTanksComeBackSelectedAndRead()
        {
            using (Controller controller = new Controller())
            {
                // Both tanks point at the same Controller with polling off, so the only reads here
                // are the ones started together with the form.
                MainForm form = Start(Settings(0, "Reef=" + controller.Address, "Lagoon=" + controller.Address));
                try
                {
                    ListView tanks = Find<ListView>(form, "listViewControllers");
                    Assert.Equal(new[] { "Reef", "Lagoon" }, tanks.Items.Cast<ListViewItem>().Select(i => i.Text));
                    Assert.True(tanks.Items[0].Selected);
                    PumpUntil(() => Read(form, 0) && Read(form, 1));
                }
                finally
                {
                    form.Close();
                }
            }
        }

        [Fact]
        public void RefreshReadsEveryTankAndTheStatusPanelFollows()
        {
            using (Controller controller = new Controller())
            {
                MainForm form = Start(Settings(0, "Reef=" + controller.Address, "Lagoon=" + controller.Address));
                try
                {
                    // The pass started with the form must end before the served status changes;
                    // otherwise its reads could pick up the new probe, and Refresh would find a
                    // pass still running.
                    WaitForPass(form);
                    controller.State("\"Temp\": 80.5");
                    Menu(form, "Refresh").PerformClick();
                    Popup(form, "Menu");
                    // Checked right after the click, a disabled Refresh shows that the click
                    // started a pass that is still running.
                    Assert.False(Menu(form, "Refresh").Enabled);

                    PumpUntil(() => Tank(form, 0).LastStatus.ProbeReadings.Count == 1 && Tank(form, 1).LastStatus.ProbeReadings.Count == 1);
                    ListView status = Find<ListView>(form, "listViewStatus");
                    // The status panel follows the selected first tank and fills in only after
                    // that read lands, so it needs its own pump.
                    PumpUntil(() => status.Items.Count == 1);
                    Assert.Equal("Temp", status.Items[0].Text);
                    // Compared through ToString so the test holds in any current culture, matching
                    // how the form formats the value.
                    Assert.Equal(80.5.ToString(), status.Items[0].SubItems[1].Text);
                    Assert.EndsWith(Tank(form, 0).LastStatus.UpdateTime.ToShortTimeString(), Find<Label>(form, "labelLastUpdateTime").Text);
                    WaitForPass(form);
                }
                finally
                {
                    form.Close();
                }
            }
        }

        [Fact]
        public void PollingRepeatsEveryIntervalAndZeroReadsOnce()
        {
            // TimerBase is private and static, so reflection is the only way to reach it, and the
            // finally below must put it back for the tests that follow.
            System.Reflection.FieldInfo timerBase = typeof(MainForm).GetField("TimerBase", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            timerBase.SetValue(null, 1); // one minute becomes 60 ms
            try
            {
                using (Controller controller = new Controller())
                {
                    foreach (int interval in new[] { 1, 0 })
                    {
                        MainForm form = Start(Settings(interval, "Reef=" + controller.Address));
                        int reads = 0;
                        // Subscribed after Start, so the count covers only reads from this point
                        // on; StatusChangedEvent fires on good and failed reads alike.
                        Tank(form, 0).StatusChangedEvent += (sender, e) => reads++;
                        PumpUntil(() => Read(form, 0));
                        WaitForPass(form);
                        if (interval > 0)
                        {
                            // Reaching three reads needs the timer to fire again after the startup
                            // pass.
                            PumpUntil(() => reads >= 3);
                            // Polling turned off once the list is empty leaves no tick behind to fail.
                            Press("Delete Confirmation", "Yes");
                            Menu(form, "Delete").PerformClick();
                            Answer(f => f is ProgramOptions, f =>
                            {
                                Find<NumericUpDown>(f, "numericUpDownPollInterval").Value = 0;
                                Menu(f, "OK").PerformClick();
                            });
                            Menu(form, "Options").PerformClick();
                            // 300 ms spans several ticks, long enough for a leftover tick to run
                            // against the empty list and fail the test.
                            DateTime until = DateTime.Now.AddMilliseconds(300);
                            PumpUntil(() => DateTime.Now > until);
                        }
                        else
                        {
                            // With the interval at 0 the startup pass is the only read, so the
                            // count taken after it must stay the same for 500 ms.
                            int after = reads;
                            DateTime until = DateTime.Now.AddMilliseconds(500);
                            PumpUntil(() => DateTime.Now > until);
                            Assert.Equal(after, reads);
                        }
                        form.Close();
                    }
                }
            }
            finally
            {
                timerBase.SetValue(null, 1000);
            }
        }

        [Fact]
        public void NewTankIsAddedAtTheEndSavedAndReadCancelAddsNothing()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start(); // accepts connections and never answers, so a pass waits on it
            using (Controller controller = new Controller())
            {
                string file = SettingsFile(Settings(0, "Slow=localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port));
                MainForm form = new MainForm();
                form.Show();
                try
                {
                    int slowReads = 0;
                    // Counts Slow's status events; more than one would mean that a second pass
                    // read it.
                    Tank(form, 0).StatusChangedEvent += (sender, e) => slowReads++;
                    foreach (string name in new[] { "Reef", "Lagoon" })
                    {
                        // The answer is armed before New is clicked, because the dialog is modal
                        // and the click returns only after the dialog closes.
                        Answer(f => f is EditController, f =>
                        {
                            Find<TextBox>(f, "textBoxTankName").Text = name;
                            Find<TextBox>(f, "textBoxAddress").Text = controller.Address;
                            Menu(f, "OK").PerformClick();
                        });
                        Menu(form, "New").PerformClick();
                        // Reef comes while the first pass waits on Slow; that pass reads it after Slow.
                        // Lagoon comes when no pass runs and is read at once.
                        if (name == "Reef")
                        {
                            // Waiting for the pass to end before adding the next name lets the
                            // count show that adding Reef did not start a second pass beside the
                            // waiting one.
                            WaitForPass(form);
                            Assert.Equal(1, slowReads);
                        }
                    }

                    ListView tanks = Find<ListView>(form, "listViewControllers");
                    Assert.Equal(new[] { "Slow", "Reef", "Lagoon" }, tanks.Items.Cast<ListViewItem>().Select(i => i.Text));
                    // The new tank ends up selected at the end of the list, and the file already
                    // holds all three tanks in that order, with the typed address.
                    Assert.True(tanks.Items[2].Selected);
                    Assert.Equal(new[] { "Slow", "Reef", "Lagoon" }, Saved(file).Controllers.Select(c => c.TankName));
                    Assert.Equal(controller.Address, Saved(file).Controllers[2].Address);
                    // Reef was read by the first pass, so no pumping is needed for it; Lagoon's
                    // own read may still be running.
                    Assert.True(Read(form, 1));
                    PumpUntil(() => Read(form, 2));

                    // Cancel must leave both the list and the saved file at three tanks.
                    Answer(f => f is EditController, f => Menu(f, "Cancel").PerformClick());
                    Menu(form, "New").PerformClick();
                    Assert.Equal(3, tanks.Items.Count);
                    Assert.Equal(3, Saved(file).Controllers.Count);
                    WaitForPass(form);
                }
                finally
                {
                    form.Close();
                    silent.Stop();
                }
            }
        }

        [Fact]
        public void EditShowsTheTankAndOkRenamesAndSavesCancelKeepsIt()
        {
            string file = SettingsFile(Settings(0, "Reef=", "Lagoon="));
            MainForm form = new MainForm();
            form.Show();
            try
            {
                // Captured inside the dialog, so the assert proves that Load filled the box with
                // the selected tank's name before it was edited.
                string shown = null;
                Answer(f => f is EditController, f =>
                {
                    shown = Find<TextBox>(f, "textBoxTankName").Text;
                    Find<TextBox>(f, "textBoxTankName").Text = "Reef 2";
                    Menu(f, "OK").PerformClick();
                });
                // Edit acts on the selected tank, which is the first one because the form selects
                // it on start.
                Menu(form, "Edit").PerformClick();
                Assert.Equal("Reef", shown);
                Assert.Equal("Reef 2", Find<ListView>(form, "listViewControllers").Items[0].Text);
                Assert.Equal("Reef 2", Saved(file).Controllers[0].TankName);

                Answer(f => f is EditController, f =>
                {
                    Find<TextBox>(f, "textBoxTankName").Text = "Other";
                    Menu(f, "Cancel").PerformClick();
                });
                Menu(form, "Edit").PerformClick();
                // EditController writes back only on OK, so a cancelled rename leaves both the
                // instance and its list text unchanged.
                Assert.Equal("Reef 2", Tank(form, 0).TankName);
                Assert.Equal("Reef 2", Find<ListView>(form, "listViewControllers").Items[0].Text);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void DeleteRemovesAndSavesOnlyWhenConfirmed()
        {
            string file = SettingsFile(Settings(0, "Reef=", "Lagoon="));
            MainForm form = new MainForm();
            form.Show();
            try
            {
                // No must keep both tanks; Yes then removes the selected first tank and saves only
                // Lagoon.
                Press("Delete Confirmation", "No");
                Menu(form, "Delete").PerformClick();
                Assert.Equal(2, Find<ListView>(form, "listViewControllers").Items.Count);

                Press("Delete Confirmation", "Yes");
                Menu(form, "Delete").PerformClick();
                Assert.Equal("Lagoon", Find<ListView>(form, "listViewControllers").Items.Cast<ListViewItem>().Single().Text);
                Assert.Equal("Lagoon", Saved(file).Controllers.Single().TankName);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ConnectOpensTheReportOrSaysWhyItFailed()
        {
            // Starting and then stopping the listener yields a local port that nothing listens on,
            // so a connection there is refused quickly rather than hanging.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            using (Controller controller = new Controller())
            {
                MainForm form = Start(Settings(0, "Reef=" + controller.Address, "Dead=localhost:" + ((IPEndPoint)closed.LocalEndpoint).Port));
                try
                {
                    Menu(form, "Connect").PerformClick();
                    ListView tanks = Find<ListView>(form, "listViewControllers");
                    tanks.Items[0].Selected = false; // cleared while the read runs, the report still comes
                    // StatusReport takes its title from the tank name, so this finds Reef's
                    // report.
                    PumpUntil(() => Application.OpenForms.OfType<StatusReport>().Any(r => r.Text == "Reef"));
                    Application.OpenForms.OfType<StatusReport>().Single().Close();

                    tanks.Items[1].Selected = true;
                    bool failed = false;
                    // The failure box appears as a form titled Connection Failed; closing it also
                    // records that it appeared.
                    Answer(f => f.Text == "Connection Failed", f => { failed = true; f.Close(); });
                    Menu(form, "Connect").PerformClick();
                    PumpUntil(() => failed);
                    Assert.False(Tank(form, 1).LastStatus.Connected);
                    WaitForPass(form);
                }
                finally
                {
                    form.Close();
                }
            }
        }

        [Fact]
        public void OptionsShowsAndSavesBothValuesAndStartsAPass()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start(); // accepts connections and never answers, so a pass waits on it
            using (Controller controller = new Controller())
            {
                string file = SettingsFile(Settings(0, "Slow=localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port, "Reef=" + controller.Address));
                MainForm form = new MainForm();
                form.Show();
                try
                {
                    int slowReads = 0;
                    Tank(form, 0).StatusChangedEvent += (sender, e) => slowReads++;
                    // The spinner cannot hold -1, so the assert on shown proves that the dialog
                    // showed the saved time-out.
                    decimal shown = -1;
                    Action ok = () => Answer(f => f is ProgramOptions, f =>
                    {
                        shown = Find<NumericUpDown>(f, "numericUpDownWebTimeout").Value;
                        Find<NumericUpDown>(f, "numericUpDownPollInterval").Value = 7;
                        // Takes effect for requests built after OK, since ReadStatus reads
                        // MainForm.WebTimeout each time it creates a request.
                        Find<NumericUpDown>(f, "numericUpDownWebTimeout").Value = 1;
                        Menu(f, "OK").PerformClick();
                    });

                    // OK while the first pass waits on Slow: that pass goes on, and none starts beside it.
                    ok();
                    Menu(form, "Options").PerformClick();
                    Assert.Equal(3, shown);
                    Assert.Equal(7, Saved(file).PollInterval);
                    Assert.Equal(1, Saved(file).WebTimeout);
                    WaitForPass(form);
                    Assert.Equal(1, slowReads);

                    // OK when no pass runs starts one.
                    ok();
                    Menu(form, "Options").PerformClick();
                    Popup(form, "Menu");
                    Assert.False(Menu(form, "Refresh").Enabled);
                    WaitForPass(form);
                    // The second pass read Slow once more, and its wait was bounded by the
                    // 1-second time-out set above.
                    Assert.Equal(2, slowReads);

                    Answer(f => f is ProgramOptions, f =>
                    {
                        Find<NumericUpDown>(f, "numericUpDownPollInterval").Value = 1;
                        Menu(f, "Cancel").PerformClick();
                    });
                    Menu(form, "Options").PerformClick();
                    // Cancel keeps the earlier value, both in MainForm.PollInterval and in the
                    // file, even though the spinner was changed.
                    Assert.Equal(7, MainForm.PollInterval);
                    Assert.Equal(7, Saved(file).PollInterval);
                }
                finally
                {
                    form.Close();
                    silent.Stop();
                }
            }
        }

        [Fact]
        public void PendingStatusColumnsFollowTheWidthAndClosingWaitsForARunningRead()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start(); // accepts connections and never answers
            try
            {
                MainForm form = Start(Settings(0, "Reef=localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port));
                ControllerInstance tank = Tank(form, 0);
                Assert.Equal("Update pending...", Find<Label>(form, "labelLastUpdateTime").Text);
                // Widening the form resizes the status list, and its columns follow: the first
                // gets 60 percent and the second the rest less 4, so a 300-pixel list gives 180
                // and 116.
                form.Width += 100;
                ListView status = Find<ListView>(form, "listViewStatus");
                Assert.Equal((int)(status.Width * 0.6), status.Columns[0].Width);
                Assert.Equal(status.Width - status.Columns[0].Width - 4, status.Columns[1].Width);

                // Close returns only after the read waiting on the silent listener has ended, so
                // by then that read has failed and set Result.
                form.Close();
                Assert.NotNull(tank.LastStatus.Result);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
