namespace Jellyfish_Connect
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.webview = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.webview)).BeginInit();
            this.SuspendLayout();
            // 
            // webview
            // 
            this.webview.CreationProperties = null;
            this.webview.Location = new System.Drawing.Point(0, -3);
            this.webview.Name = "webview";
            this.webview.Size = new System.Drawing.Size(550, 700);
            this.webview.TabIndex = 0;
            this.webview.ZoomFactor = 1D;
            // 
            // notifyIcon
            // 
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "Jellyfish Connect";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDown += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseClick);
            // 
            // tray context menu
            // 
            System.Windows.Forms.ContextMenu contextMenu = new System.Windows.Forms.ContextMenu();
            System.Windows.Forms.MenuItem exitMenuItem = new System.Windows.Forms.MenuItem();
            System.Windows.Forms.MenuItem openMenuItem = new System.Windows.Forms.MenuItem();
            contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { openMenuItem, exitMenuItem });
            openMenuItem.Index = 0;
            openMenuItem.Text = "Open";
            openMenuItem.Click += new System.EventHandler(this.openMenuItem_Click);
            exitMenuItem.Index = 1;
            exitMenuItem.Text = "E&xit";
            exitMenuItem.Click += new System.EventHandler(this.ExitApp);
            this.notifyIcon.ContextMenu = contextMenu;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(550, 690);
            this.Controls.Add(this.webview);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            System.Drawing.Color backgroundColor = System.Drawing.Color.FromArgb(50, 50, 50);
            this.BackColor = backgroundColor;
            this.ForeColor = backgroundColor;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.Text = "Jellyfish Connect";
            this.ControlBox = true;
            this.MinimizeBox = true;
            this.MaximizeBox = false;
            this.Activated += new System.EventHandler(this.Form_GainFocus);
            this.Deactivate += new System.EventHandler(this.Form_LostFocus);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form_Close);
            ((System.ComponentModel.ISupportInitialize)(this.webview)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
