/*
 * Exercises status reading against a live controller process: each test starts a Controller,
 * points a ControllerInstance at its Address with credentials, and calls LastStatus.ReadHtmlStatus
 * to pull probe and outlet data. StatusChangedEvent firings are counted to check that each read
 * attempt, good or failed, raises one notification. The last test drives the StatusReport form's
 * outlet menu through Support helpers and checks that the change reaches the controller's state
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;
using static PelvoLia.Tests.Support;

namespace PelvoLia.Tests
{
    public class StatusTests
    {
        [Fact]
        public void ReadHtmlStatusReadsProbesWithTheTanksCredentials()
        {
            using (Controller controller = new Controller(user: "reef", password: "s3cret"))
            {
                // These credentials match the ones the controller was started with, so the read
                // passes authentication.
                ControllerInstance tank = new ControllerInstance { Address = controller.Address, UserName = "reef", Password = "s3cret" };
                int changes = 0;
                tank.StatusChangedEvent += (sender, e) => changes++;

                tank.LastStatus.ReadHtmlStatus();

                Assert.True(tank.LastStatus.Connected);
                Assert.NotEqual(DateTime.MinValue, tank.LastStatus.UpdateTime);
                // Names and values come in the order of the Controller constructor's default
                // probes, "Temp": 78.4 then "pH": 8.21.
                Assert.Equal(new[] { "Temp", "pH" }, tank.LastStatus.ProbeReadings.Select(r => r.ProbeName));
                Assert.Equal(new[] { 78.4, 8.21 }, tank.LastStatus.ProbeReadings.Select(r => r.Recording));
                Assert.Equal(1, changes);
            }
        }

        [Fact]
        public void FailedReadsSayWhyAndKeepTheLastReadings()
        {
            // Binding port 0 and stopping at once yields a known port number with nothing
            // listening on it, so a later read there is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            using (Controller controller = new Controller(user: "reef", password: "s3cret"))
            {
                ControllerInstance tank = new ControllerInstance { Address = controller.Address, UserName = "reef", Password = "s3cret" };
                int changes = 0;
                tank.StatusChangedEvent += (sender, e) => changes++;
                // A first good read fills ProbeReadings, so the failing reads below can show that
                // the readings are kept.
                tank.LastStatus.ReadHtmlStatus();

                tank.Password = "wrong";
                tank.LastStatus.ReadHtmlStatus();
                Assert.False(tank.LastStatus.Connected);
                // The controller rejects the wrong password, Result carries the 401 status, and
                // both earlier readings remain.
                Assert.Contains("401", tank.LastStatus.Result);
                Assert.Equal(2, tank.LastStatus.ProbeReadings.Count);

                // Switching to the closed port gives a connection-level failure rather than an
                // HTTP one.
                tank.Address = "localhost:" + ((IPEndPoint)closed.LocalEndpoint).Port;
                tank.LastStatus.ReadHtmlStatus();
                Assert.False(tank.LastStatus.Connected);
                Assert.False(string.IsNullOrEmpty(tank.LastStatus.Result));

                // An address with a space cannot form a URI, so ReadHtmlStatus throws, yet the
                // status is still left disconnected with the address named in Result.
                tank.Address = "reef tank";
                Assert.Throws<UriFormatException>(() => tank.LastStatus.ReadHtmlStatus());
                Assert.False(tank.LastStatus.Connected);
                Assert.Contains("reef tank", tank.LastStatus.Result);
                // Four read attempts, one good and three failed including the one that threw, give
                // four notifications.
                Assert.Equal(4, changes);
            }
        }

        [Fact]
        public void StatusReportSetsTheSelectedOutletOnTheController()
        {
            // An outlet name with a plus sign, spaces and a non-ASCII letter checks that the name
            // survives the request to the controller and lands intact in its state file.
            using (Controller controller = new Controller(outlets: "\"Heater\": \"AUTO\", \"UV+Skimmer Pumpe Süd\": \"AUTO\"", user: "reef", password: "s3cret"))
            {
                ControllerInstance tank = new ControllerInstance { TankName = "Reef", Address = controller.Address, UserName = "reef", Password = "s3cret" };
                tank.LastStatus.ReadHtmlStatus();
                StatusReport report = new StatusReport(tank);
                report.Show();
                try
                {
                    ListView outlets = Find<ListView>(report, "listViewOutlets");
                    // With no row selected, running the Outlet menu's popup handler leaves Off
                    // disabled.
                    Popup(report, "Outlet");
                    Assert.False(Menu(report, "Off").Enabled);

                    // Selecting the second row picks "UV+Skimmer Pumpe Süd", and the popup handler
                    // is rerun so the menu items follow the selection.
                    outlets.Items[1].Selected = true;
                    Popup(report, "Outlet");
                    Menu(report, "Off").PerformClick();
                    // The change is checked in three places: the controller's state file, the
                    // in-memory outlet list and the list view row.
                    Assert.Contains("\"UV+Skimmer Pumpe Süd\": \"OFF\"", File.ReadAllText(controller.StateFile));
                    Assert.Equal("OFF", tank.LastStatus.Outlets.Single(o => o.OutletName == "UV+Skimmer Pumpe Süd").State);
                    Assert.Equal("OFF", outlets.Items[1].SubItems[1].Text);

                    tank.Password = "wrong";
                    outlets.Items[1].Selected = true;
                    bool failed = false;
                    // Answer is set up before the click because the dialog appears during it; its
                    // timer closes the dialog once open.
                    Answer(f => f.Text == "Connection Failed", f => { failed = true; f.Close(); });
                    Menu(report, "On").PerformClick();
                    Assert.True(failed);
                    Assert.False(tank.LastStatus.Connected);
                    // The rejected request leaves the outlet OFF in the state file.
                    Assert.Contains("\"UV+Skimmer Pumpe Süd\": \"OFF\"", File.ReadAllText(controller.StateFile));
                }
                finally
                {
                    // Closing in finally keeps a failed assertion from leaving the form open for
                    // later tests.
                    report.Close();
                }
            }
        }
    }
}
