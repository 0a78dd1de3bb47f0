/*
 * Dialog that starts with the given poll interval and web time-out in two spinners and lets the
 * caller read them back as whole numbers after ShowDialog. OK and Cancel only set DialogResult,
 * and the properties return the edited values either way, so the caller must check the result
 * before using them.
 */
using System;
using System.Windows.Forms;

namespace PelvoLia
{
    /// <summary>
    /// Dialog for the polling interval and the web request time-out.
    /// </summary>
    public class ProgramOptions : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItemOK;
        private System.Windows.Forms.MenuItem menuItemCancel;
        private System.Windows.Forms.Label labelPollInterval;
        private System.Windows.Forms.NumericUpDown numericUpDownPollInterval;
        private System.Windows.Forms.Label labelWebTimeout;
        private System.Windows.Forms.NumericUpDown numericUpDownWebTimeout;

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemOK = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.labelPollInterval = new System.Windows.Forms.Label();
            this.numericUpDownPollInterval = new System.Windows.Forms.NumericUpDown();
            this.labelWebTimeout = new System.Windows.Forms.Label();
            this.numericUpDownWebTimeout = new System.Windows.Forms.NumericUpDown();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemOK);
            this.mainMenu1.MenuItems.Add(this.menuItemCancel);
            // 
            // menuItemOK
            // 
            this.menuItemOK.Text = "OK";
            this.menuItemOK.Click += new System.EventHandler(this.menuItemOK_Click);
            // 
            // menuItemCancel
            // 
            this.menuItemCancel.Text = "Cancel";
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
            // 
            // labelPollInterval
            // 
            this.labelPollInterval.Location = new System.Drawing.Point(2, 4);
            this.labelPollInterval.Size = new System.Drawing.Size(235, 20);
            this.labelPollInterval.Text = "Poll interval (minutes, 0 = off)";
            // 
            // numericUpDownPollInterval
            // 
            this.numericUpDownPollInterval.Location = new System.Drawing.Point(2, 24);
            this.numericUpDownPollInterval.Maximum = 1440;
            this.numericUpDownPollInterval.Name = "numericUpDownPollInterval";
            this.numericUpDownPollInterval.Size = new System.Drawing.Size(100, 21);
            this.numericUpDownPollInterval.TabIndex = 0;
            // 
            // labelWebTimeout
            // 
            this.labelWebTimeout.Location = new System.Drawing.Point(2, 52);
            this.labelWebTimeout.Size = new System.Drawing.Size(235, 20);
            this.labelWebTimeout.Text = "Web timeout (seconds, 0 = default)";
            // 
            // numericUpDownWebTimeout
            // 
            this.numericUpDownWebTimeout.Location = new System.Drawing.Point(2, 72);
            this.numericUpDownWebTimeout.Maximum = 3600;
            this.numericUpDownWebTimeout.Name = "numericUpDownWebTimeout";
            this.numericUpDownWebTimeout.Size = new System.Drawing.Size(100, 21);
            this.numericUpDownWebTimeout.TabIndex = 1;
            // 
            // ProgramOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.labelPollInterval);
            this.Controls.Add(this.numericUpDownPollInterval);
            this.Controls.Add(this.labelWebTimeout);
            this.Controls.Add(this.numericUpDownWebTimeout);
            this.Menu = this.mainMenu1;
            this.Name = "ProgramOptions";
            this.Text = "Options";
            this.ResumeLayout(false);
        }

        public ProgramOptions(int pollInterval, int webTimeout)
        {
            this.InitializeComponent();
            // NumericUpDown keeps Value between Minimum (0 by default) and Maximum, so a poll
            // interval outside 0..1440 or a time-out outside 0..3600 throws
            // ArgumentOutOfRangeException here.
            numericUpDownPollInterval.Value = pollInterval;
            numericUpDownWebTimeout.Value = webTimeout;
        }

        /// <summary>
        /// The chosen polling interval in minutes, 0 = off.
        /// </summary>
        public int PollInterval
        {
            // Value is a decimal; the cast gives the int that the caller stores.
            get { return (int)numericUpDownPollInterval.Value; }
        }

        /// <summary>
        /// The chosen web request time-out in seconds, 0 = the default.
        /// </summary>
        public int WebTimeout
        {
            get { return (int)numericUpDownWebTimeout.Value; }
        }

        private void menuItemOK_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }
    }
}
