/*
 * Shows a borderless, topmost restart prompt and reports whether the user chose to restart now.
 * The static ShowRestartWindow builds the dialog, replaces its localized title and text only when
 * non-empty values are given, shows it modally over a tiny topmost owner form, and disposes both
 * afterwards. Each button closes the dialog through its DialogResult: Yes for restart, No for no
 * thanks, Cancel for close. Only Yes counts as a restart. With no title bar, the window is dragged
 * by pressing in its top band and moving the mouse.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

using Ixtelin.Emily.Common;
using Ixtelin.UpdateManagerUI;

namespace Ixtelin.UpdateManager
{
    /// <summary>
    /// This is the Restart dialog used to request a restart after an update
    /// has been applied
    /// </summary>
    public class RzRestartWindow : Form
    {
        //-----------------------------------------------------------------------------
        // Class variables
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Negative position of the press point inside the form, added to the screen cursor
        /// position while dragging.
        /// </summary>
        private Point _mouseOffset;
        /// <summary>
        /// Designer container; disposed in Dispose when not null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label_title;
        private System.Windows.Forms.TextBox textBox_description;
        private System.Windows.Forms.Button button_restart;
        private System.Windows.Forms.Button button_nothanks;
        private System.Windows.Forms.Button button_close;

        //-----------------------------------------------------------------------------
        // Main function call to show dialog

        /// <summary>
        /// Shows the restart dialog to allow restart after update
        /// </summary>
        /// <returns>true if the user wants to restart now</returns>
        public static bool ShowRestartWindow()
        {
            // Null caption and message keep the localized texts set by the constructor.
            return ShowRestartWindow(null, null);
        }

        /// <summary>
        /// Shows the restart dialog to allow restart after update
        /// </summary>
        /// <param name="caption">Non-localized caption text</param>
        /// <param name="msg">Non-localized message text</param>
        /// <returns>true if the user wants to restart now, false for any other case, such as user said "No Thanks"</returns>
        public static bool ShowRestartWindow(string caption, string msg)
        {
            // Starts as Abort, so an exception before or during ShowDialog makes the method return
            // false.
            DialogResult dlgResult = DialogResult.Abort;

            try
            {
                _logger.Debug("{0}: caption: [{1}]; msg: [{2}]", MethodBase.GetCurrentMethod().Name, caption, msg);

                // The owner is created first so the modal dialog opens above other windows.
                Form form = CreateTopmostWindow();

                RzRestartWindow rzRestartWindow = new RzRestartWindow();

                if (string.IsNullOrEmpty(caption) == false)
                {
                    rzRestartWindow.label_title.Text = caption;
                }

                if (string.IsNullOrEmpty(msg) == false)
                {
                    rzRestartWindow.textBox_description.Text = msg;
                }

                // Blocks until the dialog closes.
                dlgResult = rzRestartWindow.ShowDialog(form);
                rzRestartWindow.Dispose();
                form.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Debug("{0}: Error showing dialog: [{1}]", MethodBase.GetCurrentMethod().Name, ex.ToString());
            }

            // only return dialog result true if yes
            return dlgResult == DialogResult.Yes;
        }

        /// <summary>
        /// Builds a 1x1 owner form positioned from the virtual screen's edges plus 10 pixels,
        /// hidden from the taskbar, then shown, focused and made topmost. The modal dialog opens
        /// with this form as its owner, and the caller disposes it.
        /// </summary>
        private static Form CreateTopmostWindow()
        {
            Form form = new Form();
            form.Size = new Size(1, 1);
            form.StartPosition = FormStartPosition.Manual;

            Rectangle rectangle = SystemInformation.VirtualScreen;
            form.Location = new Point((rectangle.Bottom + 10), (rectangle.Right + 10));

            form.ShowInTaskbar = false;
            form.Icon = Utilities.GetAssemblyIcon();
            form.Show();
            form.Focus();
            form.BringToFront();
            form.TopMost = true;

            return form;
        }

        //-----------------------------------------------------------------------------
        // Class variables
        Int32 _captionHeight = 60;
        /// <summary>
        /// True while a left-button drag that started in the top band is in progress.
        /// </summary>
        bool _isMouseInCaption = true;

        //-----------------------------------------------------------------------------
        // constructor
        RzRestartWindow()
        {
            // The localized texts below replace the designer placeholders, so they must follow
            // InitializeComponent.
            InitializeComponent();

            // Remove title bar border
            this.FormBorderStyle = FormBorderStyle.None;

            _isMouseInCaption = false;
            this.Icon = Utilities.GetAssemblyIcon();

            textBox_description.Text = Resources.Cultures.Resources.LABEL_RESTART_INFO;
            button_restart.Text = Resources.Cultures.Resources.LABEL_RESTART_NOW;
            button_nothanks.Text = Resources.Cultures.Resources.LABEL_NO_THANKS;

            label_title.Text = Resources.Cultures.Resources.LABEL_RESTART;

            // Clears any selection so no part of the description shows as highlighted.
            textBox_description.SelectionStart = 0;
            textBox_description.SelectionLength = 0;

            button_nothanks.Focus();
        }

        //-----------------------------------------------------------------------------
        // Event handlers to handle caption drags

        private void RzRestartWindow_MouseDown(object sender, MouseEventArgs e)
        {
            // Only a left press within the top 60 pixels (_captionHeight) starts a drag. Example:
            // a press at (100, 20) stores offset (-100, -20); when the cursor later sits at screen
            // (500, 300), the form moves to (400, 280), keeping the grabbed point under the
            // cursor.
            if ((e.Button == MouseButtons.Left) && (e.Y < _captionHeight))
            {
                int x_offset = -e.X;
                int y_offset = -e.Y;
                _mouseOffset = new Point(x_offset, y_offset);
                _isMouseInCaption = true;
            }
        }

        private void RzRestartWindow_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isMouseInCaption == true)
            {
                Point mousePos = Control.MousePosition;
                mousePos.Offset(_mouseOffset.X, _mouseOffset.Y);
                this.Location = mousePos;
            }
        }

        private void RzRestartWindow_MouseUp(object sender, MouseEventArgs e)
        {
            // Releasing any mouse button ends the drag.
            _isMouseInCaption = false;
        }

        //-----------------------------------------------------------------------------
        // Keyboard handling

        /// <summary>
        /// Command keys, including ESC, are disabled
        /// </summary>
        /// <returns>always true, so the key is treated as handled</returns>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return true;
        }

        /// <summary>
        /// Cleans up any resources being used
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize the components
        /// </summary>
        private void InitializeComponent()
        {
            this.label_title = new System.Windows.Forms.Label();
            this.textBox_description = new System.Windows.Forms.TextBox();
            this.button_restart = new System.Windows.Forms.Button();
            this.button_nothanks = new System.Windows.Forms.Button();
            this.button_close = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label_title
            // 
            this.label_title.AutoSize = true;
            this.label_title.BackColor = System.Drawing.Color.Transparent;
            this.label_title.Font = new System.Drawing.Font("MS Reference Sans Serif", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_title.ForeColor = System.Drawing.Color.White;
            this.label_title.Location = new System.Drawing.Point(25, 32);
            this.label_title.Name = "label_title";
            this.label_title.Size = new System.Drawing.Size(89, 22);
            this.label_title.TabIndex = 0;
            this.label_title.Text = "RESTART";
            // 
            // textBox_description
            // 
            this.textBox_description.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox_description.BackColor = System.Drawing.Color.Black;
            this.textBox_description.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox_description.Enabled = false;
            this.textBox_description.Font = new System.Drawing.Font("MS Reference Sans Serif", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox_description.ForeColor = System.Drawing.Color.DarkGray;
            this.textBox_description.Location = new System.Drawing.Point(29, 112);
            this.textBox_description.Margin = new System.Windows.Forms.Padding(0);
            this.textBox_description.Multiline = true;
            this.textBox_description.Name = "textBox_description";
            this.textBox_description.ReadOnly = true;
            this.textBox_description.Size = new System.Drawing.Size(473, 135);
            this.textBox_description.TabIndex = 1;
            this.textBox_description.Text = "Restart text";
            // 
            // button_restart
            // 
            this.button_restart.BackColor = System.Drawing.Color.Black;
            this.button_restart.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.button_restart.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button_restart.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F);
            this.button_restart.ForeColor = System.Drawing.Color.White;
            this.button_restart.Location = new System.Drawing.Point(37, 272);
            this.button_restart.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.button_restart.Name = "button_restart";
            this.button_restart.Size = new System.Drawing.Size(225, 38);
            this.button_restart.TabIndex = 2;
            this.button_restart.Text = "RESTART NOW";
            this.button_restart.UseMnemonic = false;
            this.button_restart.UseVisualStyleBackColor = true;
            // 
            // button_nothanks
            // 
            this.button_nothanks.BackColor = System.Drawing.Color.Black;
            this.button_nothanks.DialogResult = System.Windows.Forms.DialogResult.No;
            this.button_nothanks.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button_nothanks.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F);
            this.button_nothanks.ForeColor = System.Drawing.Color.White;
            this.button_nothanks.Location = new System.Drawing.Point(270, 272);
            this.button_nothanks.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.button_nothanks.Name = "button_nothanks";
            this.button_nothanks.Size = new System.Drawing.Size(225, 38);
            this.button_nothanks.TabIndex = 3;
            this.button_nothanks.Text = "NO, THANKS";
            this.button_nothanks.UseMnemonic = false;
            this.button_nothanks.UseVisualStyleBackColor = true;
            // 
            // button_close
            // 
            this.button_close.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button_close.BackColor = System.Drawing.Color.Black;
            this.button_close.BackgroundImage = global::Ixtelin.UpdateManager.Properties.Resources.ixtelin_close;
            this.button_close.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.button_close.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_close.Location = new System.Drawing.Point(477, 30);
            this.button_close.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.button_close.Name = "button_close";
            this.button_close.Size = new System.Drawing.Size(43, 32);
            this.button_close.TabIndex = 4;
            this.button_close.UseVisualStyleBackColor = false;
            // 
            // RzRestartWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(32)))));
            this.BackgroundImage = global::Ixtelin.UpdateManager.Properties.Resources.ixtelin_prompt_bgd;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(532, 322);
            this.Controls.Add(this.button_close);
            this.Controls.Add(this.button_nothanks);
            this.Controls.Add(this.button_restart);
            this.Controls.Add(this.textBox_description);
            this.Controls.Add(this.label_title);
            this.DoubleBuffered = true;
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.Name = "RzRestartWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RestartWindow";
            this.TopMost = true;
            this.TransparencyKey = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(32)))));
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.RzRestartWindow_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RzRestartWindow_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.RzRestartWindow_MouseUp);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
