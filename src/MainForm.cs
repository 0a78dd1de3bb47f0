using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PelvoLia
{
    /// <summary>
    /// Summary description for MainForm.
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItemNew;
        private System.Windows.Forms.MenuItem menuItemMenu;
        private System.Windows.Forms.MenuItem menuItemEdit;
        private System.Windows.Forms.MenuItem menuItem5;
        private System.Windows.Forms.MenuItem menuItemDelete;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItemStatus;
        private System.Windows.Forms.Timer timerStatusPoll;
        private System.Windows.Forms.MenuItem menuItem3;
        private System.Windows.Forms.MenuItem menuItemOptions;
        private System.Windows.Forms.MenuItem menuItemRefresh;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labelLastUpdateTime;
        private System.Windows.Forms.ListView listViewStatus;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ListView listViewControllers;
        private System.Windows.Forms.ColumnHeader columnHeader1;

        /// <summary>
        /// Clean up any resources being disposed used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
		
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
		{
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemNew = new System.Windows.Forms.MenuItem();
            this.menuItemMenu = new System.Windows.Forms.MenuItem();
            this.menuItemEdit = new System.Windows.Forms.MenuItem();
            this.menuItemRefresh = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuItemDelete = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItemStatus = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuItemOptions = new System.Windows.Forms.MenuItem();
            this.timerStatusPoll = new System.Windows.Forms.Timer();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelLastUpdateTime = new System.Windows.Forms.Label();
            this.listViewStatus = new System.Windows.Forms.ListView();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.label2 = new System.Windows.Forms.Label();
            this.listViewControllers = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemNew);
            this.mainMenu1.MenuItems.Add(this.menuItemMenu);
            // 
            // menuItemNew
            // 
            this.menuItemNew.Text = "New";
            this.menuItemNew.Click += new System.EventHandler(this.menuItemNew_Click);
            // 
            // menuItemMenu
            // 
            this.menuItemMenu.MenuItems.Add(this.menuItemEdit);
            this.menuItemMenu.MenuItems.Add(this.menuItemRefresh);
            this.menuItemMenu.MenuItems.Add(this.menuItem5);
            this.menuItemMenu.MenuItems.Add(this.menuItemDelete);
            this.menuItemMenu.MenuItems.Add(this.menuItem1);
            this.menuItemMenu.MenuItems.Add(this.menuItemStatus);
            this.menuItemMenu.MenuItems.Add(this.menuItem3);
            this.menuItemMenu.MenuItems.Add(this.menuItemOptions);
            this.menuItemMenu.Text = "Menu";
            this.menuItemMenu.Popup += new System.EventHandler(this.menuItemMenu_Popup);
            // 
            // menuItemEdit
            // 
            this.menuItemEdit.Text = "Edit";
            this.menuItemEdit.Click += new System.EventHandler(this.menuItemEdit_Click);
            // 
            // menuItemRefresh
            // 
            this.menuItemRefresh.Text = "Refresh";
            this.menuItemRefresh.Click += new System.EventHandler(this.menuItemRefresh_Click);
            // 
            // menuItem5
            // 
            this.menuItem5.Text = "-";
            // 
            // menuItemDelete
            // 
            this.menuItemDelete.Text = "Delete";
            this.menuItemDelete.Click += new System.EventHandler(this.menuItemDelete_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "-";
            // 
            // menuItemStatus
            // 
            this.menuItemStatus.Text = "Connect";
            this.menuItemStatus.Click += new System.EventHandler(this.menuItemStatus_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Text = "-";
            // 
            // menuItemOptions
            // 
            this.menuItemOptions.Text = "Options";
            this.menuItemOptions.Click += new System.EventHandler(this.menuItemOptions_Click);
            // 
            // timerStatusPoll
            // 
            this.timerStatusPoll.Interval = 30000;
            this.timerStatusPoll.Tick += new System.EventHandler(this.timerStatusPoll_Tick);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.labelLastUpdateTime);
            this.panel1.Controls.Add(this.listViewStatus);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.listViewControllers);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(240, 268);
            // 
            // labelLastUpdateTime
            // 
            this.labelLastUpdateTime.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelLastUpdateTime.Location = new System.Drawing.Point(83, 72);
            this.labelLastUpdateTime.Name = "labelLastUpdateTime";
            this.labelLastUpdateTime.Size = new System.Drawing.Size(154, 20);
            // 
            // listViewStatus
            // 
            this.listViewStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewStatus.Columns.Add(this.columnHeader2);
            this.listViewStatus.Columns.Add(this.columnHeader3);
            this.listViewStatus.FullRowSelect = true;
            this.listViewStatus.Location = new System.Drawing.Point(2, 95);
            this.listViewStatus.Name = "listViewStatus";
            this.listViewStatus.Size = new System.Drawing.Size(235, 171);
            this.listViewStatus.TabIndex = 6;
            this.listViewStatus.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Probe";
            this.columnHeader2.Width = 67;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Value";
            this.columnHeader3.Width = 74;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(2, 72);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(85, 20);
            this.label2.Text = "Last Status:";
            // 
            // listViewControllers
            // 
            this.listViewControllers.Columns.Add(this.columnHeader1);
            this.listViewControllers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewControllers.FullRowSelect = true;
            this.listViewControllers.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewControllers.Location = new System.Drawing.Point(0, 0);
            this.listViewControllers.Name = "listViewControllers";
            this.listViewControllers.Size = new System.Drawing.Size(240, 268);
            this.listViewControllers.TabIndex = 4;
            this.listViewControllers.View = System.Windows.Forms.View.Details;
            this.listViewControllers.SelectedIndexChanged += new System.EventHandler(this.listViewControllers_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Tanks";
            this.columnHeader1.Width = 168;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.panel1);
            this.KeyPreview = true;
            this.Menu = this.mainMenu1;
            this.Name = "MainForm";
            this.Text = "Tank Manager";
            this.Closing += new CancelEventHandler(MainForm_Closing);
            this.KeyDown += new KeyEventHandler(MainForm_KeyDown);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #region Properties
        public static int PollInterval { get; set; }

        public static int WebTimeout { get; set; }
        #endregion

        #region Constructor
        public MainForm()
        {
            this.InitializeComponent();
            this.LoadSettings();
        }
        #endregion

        #region Resize
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The subtracted 4 pixels leave room for the list border, so no horizontal scroll bar
            // appears.
            listViewControllers.Columns[0].Width = listViewControllers.Width - 4;
            // The probe name takes 60% of the width and the value takes the rest; for example, 235
            // wide gives 141 and 90.
            listViewStatus.Columns[0].Width = (int)(listViewStatus.Width * 0.6);
            listViewStatus.Columns[1].Width = listViewStatus.Width - listViewStatus.Columns[0].Width - 4;
        }
        #endregion

        #region Closing event handler
        private void MainForm_Closing(object sender, CancelEventArgs e)
        {
            // Call join on our status reader to make sure all exits gracefully before our program closes, this can take a second so don't worry about the wait
            if (this.StatusReaderThread != null)
            {
                // Join blocks until the thread ends, so the form cannot close while a worker still
                // has a callback queued for it.
                this.StatusReaderThread.Join();
                this.StatusReaderThread = null;
            }

            // Call join on our polling thread to make sure all exits gracefully before our program closes, this can take a second so don't worry about the wait
            if (this.ActivePollingThread != null)
            {
                this.ActivePollingThread.Join();
                this.ActivePollingThread = null;
            }
        }
        #endregion 
       
        #region Save Master List between
        /// <summary>
        /// Saves our master list of tank controllers out to the local user application data folder on the user's machine.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;

                // A negative interval means the user has not chosen yet, so they are asked before
                // the settings are written.
                if (PollInterval < 0)
                {
                    this.PromptForPollingEnabled();
                }

                StreamWriter settingsWriter = null;

                SavedSettings savedSettings = new SavedSettings
                {
                    Version = 1,
                    PollInterval = PollInterval,
                    WebTimeout = WebTimeout,
                    Controllers = new List<ControllerInstance>(listViewControllers.Items.Count)
                };

                foreach (ListViewItem item in listViewControllers.Items)
                {
                    // The Tag of each list item holds its ControllerInstance, so the list order is
                    // the saved order.
                    savedSettings.Controllers.Add(item.Tag as ControllerInstance);
                }

                try
                {
                    string folderPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ValvadorSystems\\TankManager");

                    if (!Directory.Exists(folderPath))
                        Directory.CreateDirectory(folderPath);

                    settingsWriter = new StreamWriter(Path.Combine(folderPath, "SavedSettings.xml"));
                    XmlSerializer serializer = new XmlSerializer(typeof(SavedSettings));

                    // Only access errors are reported to the user; other IO errors propagate to
                    // the caller.
                    serializer.Serialize(settingsWriter, savedSettings);
                }
                catch (System.UnauthorizedAccessException e)
                {
                    MessageBox.Show(e.Message, "Error");
                }
                finally
                {
                    if (settingsWriter != null)
                    {
                        settingsWriter.Flush();
                        settingsWriter.Close();
                    }
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion

        #region Load Master List
        /// <summary>
        /// Loads our master list of tank controllers from the saved file from the user's app data folder.
        /// </summary>
        private void LoadSettings()
        {
            StreamReader settingsReader = null;

            try
            {
                SavedSettings savedSettings;
                Cursor.Current = Cursors.WaitCursor;
                string folderPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ValvadorSystems\\TankManager");

                // A missing folder means this is the first run, so the user is asked about
                // polling, which also writes the first settings file.
                if (!Directory.Exists(folderPath))
                {
                    this.PromptForPollingEnabled();
                    return;
                }

                settingsReader = new StreamReader(Path.Combine(folderPath, "SavedSettings.xml"));
                XmlSerializer deserializer = new XmlSerializer(typeof(SavedSettings));
                // Unknown XML content is ignored, so a file holding extra fields still loads.
                deserializer.UnknownAttribute += (sender, e) => { return; };
                deserializer.UnknownElement += (sender, e) => { return; };
                deserializer.UnknownNode += (sender, e) => { return; };
                deserializer.UnreferencedObject += (sender, e) => { return; };
                savedSettings = (SavedSettings)deserializer.Deserialize(settingsReader);
                // The file is closed before the polling question below saves over it.
                settingsReader.Close();
                PollInterval = savedSettings.PollInterval;
                WebTimeout = savedSettings.WebTimeout;

                foreach (ControllerInstance instance in savedSettings.Controllers)
                {
                    ListViewItem item = new ListViewItem();
                    item.Text = instance.TankName;
                    item.Tag = instance;
                    listViewControllers.Items.Add(item);
                }

                // A file with version below 1 or a negative interval gets the polling question
                // again, once its values and tanks are loaded, so the answer and the tanks are saved.
                if (savedSettings.Version < 1 || savedSettings.PollInterval < 0)
                {
                    this.PromptForPollingEnabled();
                }
            }
            catch (System.IO.IOException)
            {
                // IO Exceptions thrown mean there is no Settings file available so just create a new empty list
            }
            catch (System.InvalidOperationException e)
            {
                // Invalid Operation Exception means there's an issue with visibility of member variables of the object, very bad, just inform the user
                MessageBox.Show(e.Message);
            }
            finally
            {
                // Cleanup the settings reader we had left open so someone else can access the file
                if (settingsReader != null)
                {
                    settingsReader.Close();
                }

                // Always select something in the list
                if (listViewControllers.Items.Count > 0)
                {
                    listViewControllers.Items[0].Selected = true;
                    listViewControllers.EnsureVisible(0);

                    // Loading a non-empty list always starts a first polling pass, whatever the
                    // polling setting.
                    this.PollNextController();
                }
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Asks the user whether periodic status polling should be turned on and saves the choice
        /// </summary>
        private void PromptForPollingEnabled()
        {
            DialogResult result = MessageBox.Show("Tank Manager can poll active tanks periodically for status. Would you like to turn this feature on?", "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

            if (result == DialogResult.Yes)
            {
                PollInterval = DEFAULT_POLLING_INTERVAL;
                MessageBox.Show(string.Format("Tanks status polling will be turned on, you can set the polling interval using the 'Options' menu (default = {0} minutes)", DEFAULT_POLLING_INTERVAL));
            }
            else
            {
                PollInterval = 0;
                MessageBox.Show("Tanks status polling will be turned off, you can enable this feature in the future using the 'Options' menu");
            }

            // The choice is saved right away.
            this.SaveSettings();
        }
        #endregion

        #region Key Pressed
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    // Pressing Enter acts the same as the Connect menu.
                    this.menuItemStatus_Click(sender, new EventArgs());
                    break;
            }
        }
        #endregion

        #region UI Interface Events

        /// <summary>
        /// Handles the selection change event on the controllers list, update the currently selected item and show the last known updated status from that controller
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void listViewControllers_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (this.ActiveController != null)
                {
                    // The previous controller is unsubscribed first, so that only the selected
                    // tank updates the status panel.
                    this.ActiveController.StatusChangedEvent -= new System.EventHandler(ActiveController_StatusChangedEvent);
                    this.ActiveController = null;
                }

                if (listViewControllers.SelectedIndices.Count > 0)
                {
                    // Only the first selected item drives the status panel.
                    this.ActiveController = listViewControllers.Items[listViewControllers.SelectedIndices[0]].Tag as ControllerInstance;
                    this.ActiveController.StatusChangedEvent += new System.EventHandler(ActiveController_StatusChangedEvent);
                }
            }
            finally
            {
                this.ShowLastStatus();
            }
        }

        /// <summary>
        /// Handles the status changed event of the active controller
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ActiveController_StatusChangedEvent(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                // The status event can be raised from a worker thread, so it is re-dispatched to
                // the UI thread before the list views are touched; the worker does not wait for it,
                // as closing the form waits for the worker.
                this.BeginInvoke(new ControllerInstance.StatusChanged(ActiveController_StatusChangedEvent), sender, e);
                return;
            }

            this.ShowLastStatus();
        }

        /// <summary>
        /// Shows the last status on the UI
        /// </summary>
        private void ShowLastStatus()
        {
            if (ActiveController == null)
            {
                // Just clear the UI as we have nothing to show
                listViewStatus.Items.Clear();
                labelLastUpdateTime.Text = string.Empty;
                return;
            }

            // An UpdateTime of MinValue means this controller has not been read yet.
            if (ActiveController.LastStatus.UpdateTime == DateTime.MinValue)
            {
                // Just clear the listview and set the update time text
                labelLastUpdateTime.Text = "Update pending...";
                listViewStatus.Items.Clear();
                return;
            }

            labelLastUpdateTime.Text = ActiveController.LastStatus.UpdateTime.ToShortDateString() + " " + ActiveController.LastStatus.UpdateTime.ToShortTimeString();

            // BeginUpdate and EndUpdate batch the redraw while the rows are rebuilt; the finally
            // makes sure drawing always resumes.
            listViewStatus.BeginUpdate();

            try
            {
                listViewStatus.Items.Clear();

                foreach (StatusReader.ValueHistoryInstance readingInstance in ActiveController.LastStatus.ProbeReadings)
                {
                    ListViewItem item = new ListViewItem();
                    item.Text = readingInstance.ProbeName;
                    item.SubItems.Add(readingInstance.Recording.ToString());

                    listViewStatus.Items.Add(item);
                }
            }
            finally
            {
                listViewStatus.EndUpdate();
            }
        }

        /// <summary>
        /// Handles the New button and spawns the new controller dialog and adds it to the available list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItemNew_Click(object sender, System.EventArgs e)
        {
            ControllerInstance data = new ControllerInstance();

            EditController editForm = new EditController();
            editForm.ControllerData = data;

            DialogResult result = editForm.ShowDialog();

            // If they selected cancel, cancel any action of opening up.
            if (result != DialogResult.OK)
                return;

            // Add the new item to the list
            ListViewItem item = new ListViewItem();
            item.Text = editForm.ControllerData.TankName;
            item.Tag = editForm.ControllerData;
            // Inserting at Count puts the new tank at the end of the list, matching the order in
            // which tanks are polled.
            listViewControllers.Items.Insert(listViewControllers.Items.Count, item);

            // Select the new item
            item.Selected = true;

            // Make sure the newly added item is visible on the list
            listViewControllers.EnsureVisible(listViewControllers.Items.Count - 1);

            // Save our new list out to disk
            SaveSettings();

            // A pass that is already running reads the new item when it reaches the end of the list.
            if (this.PollingItem != null)
                return;

            // Set the newly added item to be polled next
            this.PollingItem = item;
            this.PollingItemIndex = item.Index;
            this.ActivePollingThread = new Thread(new ThreadStart(this.StatusDoWork));
            this.ActivePollingThread.Start();
        }

        /// <summary>
        /// Handles the menu popup event and disables multi-selection items if only one item is selected and vice-versa of one item is selected.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItemMenu_Popup(object sender, EventArgs e)
        {
            if (listViewControllers.SelectedIndices.Count > 0)
            {
                menuItemEdit.Enabled = true;
                menuItemDelete.Enabled = true;
            }
            else
            {
                menuItemEdit.Enabled = false;
                menuItemDelete.Enabled = false;
            }

            // Only allow for explicit updates if we aren't currently polling
            if (this.PollingItem != null)
            {
                menuItemRefresh.Enabled = false;
            }
            else
            {
                menuItemRefresh.Enabled = true;
            }
        }

        /// <summary>
        /// Show the edit/update controller form and update the status.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItemEdit_Click(object sender, System.EventArgs e)
        {
            // The Edit and Delete handlers rely on the menu popup disabling them when nothing is
            // selected.
            ControllerInstance data = listViewControllers.Items[listViewControllers.SelectedIndices[0]].Tag as ControllerInstance;

            EditController editForm = new EditController();
            editForm.ControllerData = data;

            Cursor.Current = Cursors.Default;
            DialogResult result = editForm.ShowDialog();

            // If they selected cancel, cancel any action of opening up.
            if (result != DialogResult.OK)
                return;

            listViewControllers.Items[listViewControllers.SelectedIndices[0]].Text = editForm.ControllerData.TankName;

            // Calling the selection handler again redraws the status panel for the edited
            // controller.
            this.listViewControllers_SelectedIndexChanged(sender, e);

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                this.SaveSettings();
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Allows the user to delete selected tank controllers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItemDelete_Click(object sender, System.EventArgs e)
        {
            ControllerInstance data = listViewControllers.Items[listViewControllers.SelectedIndices[0]].Tag as ControllerInstance;

            // Confirm that the delete is intended.
            if (MessageBox.Show(string.Format("Are you sure you want to delete tank '{0}'", data.TankName), "Delete Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                return;

            try
            {
                Cursor.Current = Cursors.WaitCursor;

                // Removing an item does not change ActiveController or PollingItem, and either may
                // still point at the deleted controller; a running pass steps back so that it keeps
                // its place in the list.
                if (this.PollingItem != null && listViewControllers.SelectedIndices[0] <= this.PollingItemIndex)
                    this.PollingItemIndex--;
                listViewControllers.Items.RemoveAt(listViewControllers.SelectedIndices[0]);
                this.SaveSettings();
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion

        #region Tank Manual Connect/Status Read
        /// <summary>
        /// Our active controller, this is the one we have the GUI pointed at.
        /// </summary>
        private ControllerInstance ActiveController { get; set; }

        /// <summary>
        /// The controller that Connect reads, kept apart from the selection, which may change during the read.
        /// </summary>
        private ControllerInstance ConnectController { get; set; }

        /// <summary>
        /// The thread that reads a tank's status for Connect.
        /// </summary>
        private Thread StatusReaderThread { get; set; }

        /// <summary>
        /// Called when the connect button has been pushed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItemStatus_Click(object sender, System.EventArgs e)
        {
            if (listViewControllers.SelectedIndices.Count == 0)
                return;

            Cursor.Current = Cursors.WaitCursor;

            if (ConnectController != null)
                ConnectController = null;

            ConnectController = listViewControllers.Items[listViewControllers.SelectedIndices[0]].Tag as ControllerInstance;

            if (this.StatusReaderThread != null)
            {
                // Any earlier manual read is stopped first, so only the most recent Connect
                // request leads to a report.
                this.StatusReaderThread.Abort();
            }

            this.StatusReaderThread = new Thread(new ThreadStart(this.DoWork));
            this.StatusReaderThread.Start();
        }

        private void DoWork()
        {
            try
            {
                // A bad address is caught here so that ReadCompleted still runs and can show the
                // failure reason from LastStatus.
                ConnectController.LastStatus.ReadHtmlStatus();
            }
            catch (System.UriFormatException)
            {
                // this exception gets scooped up later on
            }

            ReadCompletedDelegate readCompletedDelegate = new ReadCompletedDelegate(this.ReadCompleted);
            // The report form and the cursor must be touched on the UI thread, so completion is
            // marshalled back there.
            BeginInvoke(readCompletedDelegate);
        }

        private void ReadCompleted()
        {
            this.StatusReaderThread = null;

            Cursor.Current = Cursors.Default;

            // The outcome of a failed connection comes from LastStatus, not from an exception.
            if (!this.ConnectController.LastStatus.Connected)
            {
                MessageBox.Show(string.Format("Connection attempt failed with the following reason: {0}", this.ConnectController.LastStatus.Result), "Connection Failed");
                return;
            }

            StatusReport report = new StatusReport(this.ConnectController);
            report.Show();
        }
        #endregion

        #region Tank Manual Polling
        /// <summary>
        /// The current polling index (the current tank being polled)
        /// </summary>
        private ListViewItem PollingItem { get; set; }

        private int PollingItemIndex { get; set; }

        /// <summary>
        /// This is the current polling status reader.
        /// </summary>
        private System.Threading.Thread ActivePollingThread
        {
            get;
            set;
        }

        /// <summary>
        /// Called when the polling timer fires
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timerStatusPoll_Tick(object sender, EventArgs e)
        {
            // Poll all our tank controllers to get a status update then display a list of the current statuses
            // when that is complete, wait our timer interval and do it all over again.
            this.timerStatusPoll.Enabled = false;

            try
            {
                // Don't want any timer conflicts, reset the timer to fire off again in our correct interval
                if (this.PollingItem != null)
                {
                    // While a polling pass is still running, the timer only rechecks once a minute
                    // (60 * 1000 ms) instead of starting a new pass over the top of it.
                    this.timerStatusPoll.Interval = 60 * TimerBase;
                }
                else
                {
                    // We are done, set the next read time for updates.
                    this.timerStatusPoll.Interval = PollInterval * (60 * TimerBase);
    
                    // Just start over at the beginning of the list
                    this.PollNextController();
                }
            }
            finally
            {
                this.timerStatusPoll.Enabled = true;
            }
        }

        private void PollNextController()
        {
            // Figure out where we are in the list, if this is the first time, we are done
            if (this.PollingItem == null)
            {
                // A null PollingItem means no pass is running, so a new pass always starts from
                // the top of the list.
                this.PollingItemIndex = 0;

                // Nothing to poll in an empty list; with an interval of zero the timer stops, as at
                // the end of a pass, since a tick cannot take an interval of zero
                if (listViewControllers.Items.Count == 0)
                {
                    if (PollInterval == 0)
                        this.timerStatusPoll.Enabled = false;
                    return;
                }
            }
            else
            {
                // We've only started one at a time, just continue where we left off
                this.PollingItemIndex++;

                // If we are at the end of our list, time to do it all over again (if our interval is non-zero), otherwise just return
                if (this.PollingItemIndex >= listViewControllers.Items.Count)
                {
                    // Clearing PollingItem marks the pass as finished, which lets the timer start
                    // a new one and turns Refresh back on.
                    this.PollingItem = null;

                    // If we aren't updating when finished, turn off the timer.
                    if (PollInterval == 0)
                    {
                        // With an interval of zero the pass runs once and no further timer ticks
                        // follow.
                        this.timerStatusPoll.Enabled = false;
                    }
                    return;
                }
            }

            // Get the item at this index and start the work of download it's update async
            this.PollingItem = listViewControllers.Items[this.PollingItemIndex];

            // Only one polling thread runs at a time; the next one is started from
            // ReadStatusCompleted, so the list is walked one controller after another.
            this.ActivePollingThread = new Thread(new ThreadStart(this.StatusDoWork));
            this.ActivePollingThread.Start();
        }

        private void StatusDoWork()
        {
            // PollingItem is read on the worker thread; it is set before the thread starts and
            // only advanced after this read has completed.
            ControllerInstance controller = this.PollingItem.Tag as ControllerInstance;

            try
            {
                controller.LastStatus.ReadHtmlStatus();
            }
            catch (System.UriFormatException)
            {
                // this exception gets scooped up later on
            }

            ReadCompletedDelegate readCompletedDelegate = new ReadCompletedDelegate(this.ReadStatusCompleted);
            // BeginInvoke queues the completion on the UI thread without blocking, since the timer
            // and the list views belong to that thread.
            BeginInvoke(readCompletedDelegate);
        }

        private void ReadStatusCompleted()
        {
            this.ActivePollingThread = null;

            // If this is the first time polling, see if we should continue to poll or not after this is over
            if (this.PollingItemIndex == 0 && PollInterval > 0)
            {
                // Start the timer to fire off every set interval to update tank statuses
                this.timerStatusPoll.Interval = PollInterval * (60 * TimerBase);
                this.timerStatusPoll.Enabled = true;
            }

            // Poll the next controller
            this.PollNextController();
        }
        #endregion

        #region GUI event handlers
        /// <summary>
        /// Called when the options menu item is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItemOptions_Click(object sender, System.EventArgs e)
        {
            ProgramOptions optionsForm = new ProgramOptions(PollInterval, WebTimeout);
            if (optionsForm.ShowDialog() != DialogResult.OK)
                return;

            PollInterval = optionsForm.PollInterval;
            WebTimeout = optionsForm.WebTimeout;
            SaveSettings();
            // Applying new options starts polling right away with the new interval, unless a pass is
            // already running.
            if (this.PollingItem == null)
                this.PollNextController();
        }
        #endregion

        #region Refresh Handler
        /// <summary>
        /// Called when the refresh menu button is pressed, this will cause all of our tanks to update their status.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItemRefresh_Click(object sender, EventArgs e)
        {
            // A refresh starts a new pass; the menu disables Refresh while a pass is already
            // running.
            this.PollNextController();
        }
        #endregion

        #region Delegates
        private delegate void ReadCompletedDelegate();
        #endregion

        #region Private Static Variables
        /// <summary>
        /// TimerBase converts seconds to the timer's milliseconds.
        /// </summary>
        private static int TimerBase = 1000;

        /// <summary>
        /// The default polling interval is given in minutes.
        /// </summary>
        private const int DEFAULT_POLLING_INTERVAL = 15;
        #endregion
    }
}
