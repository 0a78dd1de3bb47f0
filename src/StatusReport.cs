/*
 * Form opened for one tank that lists the probe and outlet values its StatusReader last stored,
 * and sends Auto, On or Off for the selected outlet. Each command posts through the reader on the
 * UI thread and blocks until the reply comes. On success the lists are rebuilt from the new
 * status; on failure the reader's Result appears in a message box and the old rows stay. Opening
 * the form starts no read of its own.
 */
using System;
using System.Windows.Forms;

namespace PelvoLia
{
    /// <summary>
    /// Shows one tank's probes and outlets and sets the selected outlet to Auto, On or Off.
    /// </summary>
    public class StatusReport : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItemOutlet;
        private System.Windows.Forms.MenuItem menuItemAuto;
        private System.Windows.Forms.MenuItem menuItemOn;
        private System.Windows.Forms.MenuItem menuItemOff;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labelLastUpdateTime;
        private System.Windows.Forms.ListView listViewProbes;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ListView listViewOutlets;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemOutlet = new System.Windows.Forms.MenuItem();
            this.menuItemAuto = new System.Windows.Forms.MenuItem();
            this.menuItemOn = new System.Windows.Forms.MenuItem();
            this.menuItemOff = new System.Windows.Forms.MenuItem();
            this.label2 = new System.Windows.Forms.Label();
            this.labelLastUpdateTime = new System.Windows.Forms.Label();
            this.listViewProbes = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.listViewOutlets = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemOutlet);
            // 
            // menuItemOutlet
            // 
            this.menuItemOutlet.MenuItems.Add(this.menuItemAuto);
            this.menuItemOutlet.MenuItems.Add(this.menuItemOn);
            this.menuItemOutlet.MenuItems.Add(this.menuItemOff);
            this.menuItemOutlet.Text = "Outlet";
            this.menuItemOutlet.Popup += new System.EventHandler(this.menuItemOutlet_Popup);
            // 
            // menuItemAuto
            // 
            this.menuItemAuto.Text = "Auto";
            this.menuItemAuto.Click += new System.EventHandler(this.menuItemAuto_Click);
            // 
            // menuItemOn
            // 
            this.menuItemOn.Text = "On";
            this.menuItemOn.Click += new System.EventHandler(this.menuItemOn_Click);
            // 
            // menuItemOff
            // 
            this.menuItemOff.Text = "Off";
            this.menuItemOff.Click += new System.EventHandler(this.menuItemOff_Click);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(2, 4);
            this.label2.Size = new System.Drawing.Size(85, 20);
            this.label2.Text = "Last Status:";
            // 
            // labelLastUpdateTime
            // 
            this.labelLastUpdateTime.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelLastUpdateTime.Location = new System.Drawing.Point(83, 4);
            this.labelLastUpdateTime.Size = new System.Drawing.Size(154, 20);
            // 
            // listViewProbes
            // 
            this.listViewProbes.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewProbes.Columns.Add(this.columnHeader1);
            this.listViewProbes.Columns.Add(this.columnHeader2);
            this.listViewProbes.FullRowSelect = true;
            this.listViewProbes.Location = new System.Drawing.Point(2, 26);
            this.listViewProbes.Name = "listViewProbes";
            this.listViewProbes.Size = new System.Drawing.Size(235, 115);
            this.listViewProbes.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Probe";
            this.columnHeader1.Width = 141;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Value";
            this.columnHeader2.Width = 90;
            // 
            // listViewOutlets
            // 
            this.listViewOutlets.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewOutlets.Columns.Add(this.columnHeader3);
            this.listViewOutlets.Columns.Add(this.columnHeader4);
            this.listViewOutlets.FullRowSelect = true;
            this.listViewOutlets.HideSelection = false;
            this.listViewOutlets.Location = new System.Drawing.Point(2, 145);
            this.listViewOutlets.MultiSelect = false;
            this.listViewOutlets.Name = "listViewOutlets";
            this.listViewOutlets.Size = new System.Drawing.Size(235, 121);
            this.listViewOutlets.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Outlet";
            this.columnHeader3.Width = 141;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "State";
            this.columnHeader4.Width = 90;
            // 
            // StatusReport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.labelLastUpdateTime);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.listViewProbes);
            this.Controls.Add(this.listViewOutlets);
            this.Menu = this.mainMenu1;
            this.Name = "StatusReport";
            this.ResumeLayout(false);
        }

        private ControllerInstance controller;

        /// <summary>
        /// The title is taken from the tank name once, here, so a later rename does not change a
        /// report that is already open.
        /// </summary>
        public StatusReport(ControllerInstance controller)
        {
            this.InitializeComponent();
            this.controller = controller;
            this.Text = controller.TankName;
            this.ShowStatus();
        }

        /// <summary>
        /// Shows the tank's last read probes and outlets.
        /// </summary>
        private void ShowStatus()
        {
            // Until the first good read, UpdateTime is DateTime.MinValue, so the label then shows
            // that date rather than a blank.
            labelLastUpdateTime.Text = this.controller.LastStatus.UpdateTime.ToShortDateString() + " " + this.controller.LastStatus.UpdateTime.ToShortTimeString();

            // Clearing first lets this method run again after a command without doubling the rows.
            listViewProbes.Items.Clear();
            foreach (StatusReader.ValueHistoryInstance readingInstance in this.controller.LastStatus.ProbeReadings)
            {
                ListViewItem item = new ListViewItem(readingInstance.ProbeName);
                // Formatted in the current culture, while the reader parses the controller's
                // numbers with the invariant one.
                item.SubItems.Add(readingInstance.Recording.ToString());
                listViewProbes.Items.Add(item);
            }

            listViewOutlets.Items.Clear();
            foreach (StatusReader.OutletInstance outlet in this.controller.LastStatus.Outlets)
            {
                ListViewItem item = new ListViewItem(outlet.OutletName);
                item.SubItems.Add(outlet.State);
                listViewOutlets.Items.Add(item);
            }
        }

        /// <summary>
        /// Enables the outlet commands only while an outlet is selected.
        /// </summary>
        private void menuItemOutlet_Popup(object sender, EventArgs e)
        {
            // MultiSelect is off, so at most one outlet is ever selected.
            bool selected = listViewOutlets.SelectedIndices.Count > 0;
            menuItemAuto.Enabled = selected;
            menuItemOn.Enabled = selected;
            menuItemOff.Enabled = selected;
        }

        private void menuItemAuto_Click(object sender, EventArgs e)
        {
            // The word goes into the post body verbatim, after the outlet name and "_state=".
            this.SetOutletState("AUTO");
        }

        private void menuItemOn_Click(object sender, EventArgs e)
        {
            this.SetOutletState("ON");
        }

        private void menuItemOff_Click(object sender, EventArgs e)
        {
            this.SetOutletState("OFF");
        }

        /// <summary>
        /// Sets the selected outlet on the controller and shows the states that it answers.
        /// </summary>
        private void SetOutletState(string state)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // SelectedItems[0] relies on the Popup handler having disabled these items when
                // nothing is selected; the call blocks until the controller answers or the request
                // times out.
                this.controller.LastStatus.SetOutletState(listViewOutlets.SelectedItems[0].Text, state);
            }
            catch (System.UriFormatException)
            {
                // Result already names the bad address
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

            // ReadStatus clears Connected before trying and sets it only after a full parse, so a
            // caught UriFormatException and every failure the reader absorbs all end up here.
            if (!this.controller.LastStatus.Connected)
            {
                MessageBox.Show(string.Format("Connection attempt failed with the following reason: {0}", this.controller.LastStatus.Result), "Connection Failed");
                return;
            }

            this.ShowStatus();
        }
    }
}
