/*
 * Builds the main window: a browser that opens on the auth page, under a strip with back and pause
 * buttons. It exposes a CallbackObjectForJs to the pages. Static fields hold state that other
 * classes share, such as the password that ListMAccounts.Used encrypts.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace JaldeNia
{
    // the launcher's window: the browser that shows its pages, with the pause and back buttons
    public class Form1 : Form
    {
        /// <summary>
        /// This is static, so each new Form1 replaces the browser that the rest of the program
        /// reaches through it.
        /// </summary>
        public static ChromiumWebBrowser chromeBrowser;
        public static string global_game_server = "";
        public static string master_account_email = "";
        public static string master_account_password = "";
        public static string daily_rewards_info = "";
        public static readonly Version current_version_launcher = Assembly.GetExecutingAssembly().GetName().Version;

        public readonly Button btnPause = new Button { Size = new Size(32, 32), Enabled = false };
        public readonly Button back = new Button { Size = new Size(32, 32), Text = "<" };
        private readonly CallbackObjectForJs callbackObject;

        public Form1()
        {
            Text = "FenlaTor";
            ClientSize = new Size(1100, 680);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            buttons.Controls.Add(back);
            buttons.Controls.Add(btnPause);
            chromeBrowser = new ChromiumWebBrowser("localfolder://testlauncher/auth.html") { Dock = DockStyle.Fill };
            Controls.Add(chromeBrowser);
            // The fill control is added before the top strip. Docking then lays out the strip
            // first, and the browser takes only the space that remains.
            Controls.Add(buttons);
            callbackObject = new CallbackObjectForJs(this);
            chromeBrowser.RegisterJsObject("cefCustomObject", callbackObject);
            btnPause.Click += (sender, e) => callbackObject.pauseDownload(Settings.Instance().SelectedGame.ToString());
            back.Click += (sender, e) => chromeBrowser.Back();
        }

        public FormWindowState Form1WindowState
        {
            get => WindowState;
            // Invoke runs the change on the UI thread and waits for it. These setters can
            // therefore be called from other threads once the window's handle exists; the getters
            // are not marshalled.
            set => Invoke(new Action(() => WindowState = value));
        }

        public bool Form1ShowInTaskbar
        {
            get => ShowInTaskbar;
            set => Invoke(new Action(() => ShowInTaskbar = value));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user is turned into minimizing. A close for any other reason,
            // such as Windows shutting down, goes through.
            if (e.CloseReason == CloseReason.UserClosing && Settings.Instance().MinimizeAtClose)
            {
                e.Cancel = true;
                WindowState = FormWindowState.Minimized;
            }
            base.OnFormClosing(e);
        }
    }
}
