namespace SmartIManager
{
    partial class ManagerForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ManagerForm));
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.notifyIconManager = new System.Windows.Forms.NotifyIcon(this.components);
            this.ctxMenuStripNotifyicon = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemStartup = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.ctxMenuStripNotifyicon.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIconManager
            // 
            this.notifyIconManager.ContextMenuStrip = this.ctxMenuStripNotifyicon;
            this.notifyIconManager.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIconManager.Icon")));
            this.notifyIconManager.Text = "SmartI Manager";
            this.notifyIconManager.Visible = true;
            // 
            // ctxMenuStripNotifyicon
            // 
            this.ctxMenuStripNotifyicon.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemStartup,
            this.toolStripMenuItemExit});
            this.ctxMenuStripNotifyicon.Name = "ctxMenuStripNotifyicon";
            this.ctxMenuStripNotifyicon.Size = new System.Drawing.Size(168, 48);
            // 
            // toolStripMenuItemStartup
            // 
            this.toolStripMenuItemStartup.CheckOnClick = true;
            this.toolStripMenuItemStartup.Name = "toolStripMenuItemStartup";
            this.toolStripMenuItemStartup.Size = new System.Drawing.Size(167, 22);
            this.toolStripMenuItemStartup.Text = "Launch at Startup";
            this.toolStripMenuItemStartup.Click += new System.EventHandler(this.toolStripMenuItemStartup_Click);
            // 
            // toolStripMenuItemExit
            // 
            this.toolStripMenuItemExit.Name = "toolStripMenuItemExit";
            this.toolStripMenuItemExit.Size = new System.Drawing.Size(167, 22);
            this.toolStripMenuItemExit.Text = "Exit";
            this.toolStripMenuItemExit.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.toolStripMenuItemExit.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.toolStripMenuItemExit.Click += new System.EventHandler(this.toolStripMenuItemExit_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Text = "notifyIcon1";
            this.notifyIcon1.Visible = true;
            // 
            // ManagerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ManagerForm";
            this.ShowInTaskbar = false;
            this.Text = "SmartI Manager";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ManagerForm_FormClosing);
            this.Load += new System.EventHandler(this.ManagerForm_Load);
            this.Shown += new System.EventHandler(this.ManagerForm_Shown);
            this.ctxMenuStripNotifyicon.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.HelpProvider helpProvider1;
        private System.Windows.Forms.NotifyIcon notifyIconManager;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip ctxMenuStripNotifyicon;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemExit;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemStartup;
    }
}
