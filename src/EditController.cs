/*
 * Dialog that copies one ControllerInstance's name, address, user name and password into text
 * boxes when it loads, and writes all four back only when OK is chosen, so Cancel leaves the
 * instance as it was. The caller must set ControllerData before showing the dialog, because the
 * Load handler reads from it, and then learns the outcome from DialogResult.
 */
using System;
using System.Windows.Forms;

namespace PelvoLia
{
    /// <summary>
    /// Dialog that shows and edits one tank's name, controller address and credentials.
    /// </summary>
    public class EditController : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItemOK;
        private System.Windows.Forms.MenuItem menuItemCancel;
        private System.Windows.Forms.Label labelTankName;
        private System.Windows.Forms.TextBox textBoxTankName;
        private System.Windows.Forms.Label labelAddress;
        private System.Windows.Forms.TextBox textBoxAddress;
        private System.Windows.Forms.Label labelUserName;
        private System.Windows.Forms.TextBox textBoxUserName;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.TextBox textBoxPassword;

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemOK = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.labelTankName = new System.Windows.Forms.Label();
            this.textBoxTankName = new System.Windows.Forms.TextBox();
            this.labelAddress = new System.Windows.Forms.Label();
            this.textBoxAddress = new System.Windows.Forms.TextBox();
            this.labelUserName = new System.Windows.Forms.Label();
            this.textBoxUserName = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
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
            // labelTankName
            // 
            this.labelTankName.Location = new System.Drawing.Point(2, 4);
            this.labelTankName.Size = new System.Drawing.Size(235, 20);
            this.labelTankName.Text = "Tank name:";
            // 
            // textBoxTankName
            // 
            this.textBoxTankName.Location = new System.Drawing.Point(2, 24);
            this.textBoxTankName.Name = "textBoxTankName";
            this.textBoxTankName.Size = new System.Drawing.Size(235, 21);
            this.textBoxTankName.TabIndex = 0;
            // 
            // labelAddress
            // 
            this.labelAddress.Location = new System.Drawing.Point(2, 52);
            this.labelAddress.Size = new System.Drawing.Size(235, 20);
            this.labelAddress.Text = "Address (host[:port]):";
            // 
            // textBoxAddress
            // 
            this.textBoxAddress.Location = new System.Drawing.Point(2, 72);
            this.textBoxAddress.Name = "textBoxAddress";
            this.textBoxAddress.Size = new System.Drawing.Size(235, 21);
            this.textBoxAddress.TabIndex = 1;
            // 
            // labelUserName
            // 
            this.labelUserName.Location = new System.Drawing.Point(2, 100);
            this.labelUserName.Size = new System.Drawing.Size(235, 20);
            this.labelUserName.Text = "User name:";
            // 
            // textBoxUserName
            // 
            this.textBoxUserName.Location = new System.Drawing.Point(2, 120);
            this.textBoxUserName.Name = "textBoxUserName";
            this.textBoxUserName.Size = new System.Drawing.Size(235, 21);
            this.textBoxUserName.TabIndex = 2;
            // 
            // labelPassword
            // 
            this.labelPassword.Location = new System.Drawing.Point(2, 148);
            this.labelPassword.Size = new System.Drawing.Size(235, 20);
            this.labelPassword.Text = "Password:";
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(2, 168);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(235, 21);
            this.textBoxPassword.TabIndex = 3;
            // 
            // EditController
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.labelTankName);
            this.Controls.Add(this.textBoxTankName);
            this.Controls.Add(this.labelAddress);
            this.Controls.Add(this.textBoxAddress);
            this.Controls.Add(this.labelUserName);
            this.Controls.Add(this.textBoxUserName);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxPassword);
            this.Menu = this.mainMenu1;
            this.Name = "EditController";
            this.Text = "Tank";
            this.Load += new System.EventHandler(this.EditController_Load);
            this.ResumeLayout(false);
        }

        public EditController()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The tank shown and edited; the caller sets it before ShowDialog and OK writes back into it.
        /// </summary>
        public ControllerInstance ControllerData { get; set; }

        /// <summary>
        /// Runs on Load, after the constructor, so whatever ControllerData is set to between
        /// construction and ShowDialog is what appears; a null ControllerData throws here.
        /// </summary>
        private void EditController_Load(object sender, EventArgs e)
        {
            textBoxTankName.Text = this.ControllerData.TankName;
            textBoxAddress.Text = this.ControllerData.Address;
            textBoxUserName.Text = this.ControllerData.UserName;
            textBoxPassword.Text = this.ControllerData.Password;
        }

        private void menuItemOK_Click(object sender, EventArgs e)
        {
            this.ControllerData.TankName = textBoxTankName.Text;
            this.ControllerData.Address = textBoxAddress.Text;
            this.ControllerData.UserName = textBoxUserName.Text;
            this.ControllerData.Password = textBoxPassword.Text;
            // The fields are written before DialogResult closes the modal dialog, so the caller
            // sees the new values as soon as ShowDialog returns.
            this.DialogResult = DialogResult.OK;
        }

        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }
    }
}
