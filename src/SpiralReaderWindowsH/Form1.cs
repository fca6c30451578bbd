/*
 * Shows a maximized window filled by one WebView2 control that opens a page on a local server at
 * port 8823. InitializeComponent builds the control and wires the form's Load and Shown events and
 * the control's initialization-completed handler, which sets the user agent.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SpiralReaderWindowsH
{
    public class Form1 : Form
    {
        private IContainer components;
        private Microsoft.Web.WebView2.WinForms.WebView2 mainWeb;

        public Form1()
        {
            InitializeComponent();
        }

		private void Form1_Shown(object sender , EventArgs e)
		{
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Turns off transparent back-color support, then Update repaints any invalidated areas
            // at once.
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            Update();
        }

		private void mainWeb_CoreWebView2InitializationCompleted(object sender , Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)
		{
			// Replaces the whole user agent string rather than appending to it, so local pages see
			// only "EQ_" plus the equipment id. CoreWebView2 is null until this event fires, so
			// this cannot be set earlier, and stays null when the initialization failed.
			if (e.IsSuccess)
				mainWeb.CoreWebView2.Settings.UserAgent = "EQ_" + LocalData.equipmentid;
		}

        private void CoreWebView2_NewWindowRequested(object sender , Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
        {
        }

        /// <summary>
        /// Components are disposed only on explicit disposal, not during finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Setting Source makes the WebView2 initialize its core, after which the completion
        /// handler runs.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            mainWeb = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(mainWeb)).BeginInit();
            SuspendLayout();
            // 
            // mainWeb
            // 
            mainWeb.AllowExternalDrop = true;
            mainWeb.CreationProperties = null;
            mainWeb.DefaultBackgroundColor = Color.White;
            mainWeb.Dock = DockStyle.Fill;
            mainWeb.Location = new Point(0, 0);
            mainWeb.Name = "mainWeb";
            mainWeb.Size = new Size(1054, 683);
            mainWeb.Source = new Uri("http://127.0.0.1:8823/welcome.html", UriKind.Absolute);
            mainWeb.TabIndex = 0;
            mainWeb.ZoomFactor = 1D;
            mainWeb.CoreWebView2InitializationCompleted += mainWeb_CoreWebView2InitializationCompleted;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1054, 683);
            Controls.Add(mainWeb);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MinimumSize = new Size(800, 600);
            Name = "Form1";
            Text = "Spiral Reader";
            WindowState = FormWindowState.Maximized;
            Load += Form1_Load;
            Shown += Form1_Shown;
            ((System.ComponentModel.ISupportInitialize)(mainWeb)).EndInit();
            ResumeLayout(false);
        }
    }
}
