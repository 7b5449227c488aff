using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// A Silo Office app window.
//
// Each SiloOffice application is its own native window (Word, Excel, PowerPoint, …), drawn by a
// WebView2 surface rather than by a browser tab. The window is a thin host: it finds the installed
// Silo machine, makes sure it is running, and points a WebView2 at that app's page on the machine's
// /apps/_host/app.html. Every surface inside is the machine's.
//
// The executable's own name picks the app, so one small program serves all of them.

static class SiloOfficeApp
{
    internal const int Port = 8880;

    [DllImport("shell32.dll", SetLastError = false, PreserveSig = false)]
    static extern void SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string AppID);

    static string Key;       // machine app id, e.g. word
    static string DisplayName;
    static string Install;   // where the Silo machine is installed

    // Where the installed Silo machine lives.
    static string FindInstall()
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SiloEVM"))
            {
                if (k != null)
                {
                    var loc = k.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc)) return loc;
                }
            }
        }
        catch { }
        // If the registry entry is missing, points nowhere, or cannot be read, the conventional
        // per-user install folder is tried. A null result means no install was found.
        string conv = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Silo", "SiloEVM");
        return Directory.Exists(conv) ? conv : null;
    }

    // The Silo machine answering its health check here means its resource server is up, which is
    // the only thing a SiloOffice window needs in order to draw.
    static bool MachineUp()
    {
        try
        {
            var r = WebRequest.Create(
                "http://127.0.0.1:" + Port + "/v1/health");
            // Each health check gives up after 1.5 s. Any exception, including a refused
            // connection, counts as the machine being down.
            r.Timeout = 1500;
            using (var resp = (HttpWebResponse)r.GetResponse())
                return resp.StatusCode == HttpStatusCode.OK;
        }
        catch { return false; }
    }

    // Start the machine: boot it into its machine root and wait for it to answer.
    static bool StartMachine()
    {
        if (Install == null) return false;
        string py = Path.Combine(Install, "python", "python.exe");
        string boot = Path.Combine(Install, "runtime", "silo-runtime", "scripts", "evm_machine.py");
        string root = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "SiloEVM", "machine");
        if (!File.Exists(py) || !File.Exists(boot)) return false;
        try
        {
            // The machine root lives outside the install folder and is created if it does not
            // exist yet.
            Directory.CreateDirectory(root);
            var psi = new ProcessStartInfo(py,
                "-W ignore \"" + boot + "\" boot --machine-root \"" + root +
                "\" --machine-id silo_evm --node-id node_silo")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.Combine(Install, "runtime", "silo-runtime"),
            };
            psi.EnvironmentVariables["SILO_RUNTIME_ROOT"] = Path.Combine(Install, "runtime", "silo-runtime");
            psi.EnvironmentVariables["SILO_MACHINE_ROOT"] = Path.Combine(Install, "runtime", "silo-machine");
            psi.EnvironmentVariables["SILO_UI"] = Path.Combine(Install, "ui");
            psi.EnvironmentVariables["SILO_APPS"] = Path.Combine(Install, "apps");
            // Python does not load per-user site packages, so only the installed runtime's modules
            // are used.
            psi.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
            // The boot process is waited on for up to 180000 ms (three minutes), and the splash
            // stays up for that whole wait. A timeout is not treated as failure; the health poll
            // below decides.
            using (var p = Process.Start(psi)) { p.WaitForExit(180000); }
        }
        catch { return false; }
        // This polls up to 40 times at 500 ms each, about 20 seconds plus up to 1.5 s per failed
        // check. The final MachineUp call gives the result even when the loop ran out.
        for (int i = 0; i < 40 && !MachineUp(); i++) Thread.Sleep(500);
        return MachineUp();
    }

    [STAThread]
    static int Main()
    {
        DisplayName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
        // The executable's file name chooses the app. For example, Word.exe gives DisplayName
        // "Word" and key "word", which become the query value and the data folder name.
        Key = DisplayName.ToLowerInvariant();
        Install = FindInstall();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Taskbar: give the window its own identity so it shows as this application.
        try { SetCurrentProcessExplicitAppUserModelID("Silo.Office." + DisplayName); } catch { }

        if (Install == null)
        {
            MessageBox.Show("SiloCloud is not installed on this PC, so " + DisplayName +
                " has nothing to run against.",
                DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Exit code 2 means no install was found, and 3 means the machine did not start.
            return 2;
        }
        if (!MachineUp())
        {
            // A small card while the machine boots.
            var splash = new Form
            {
                Text = DisplayName,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                Width = 360, Height = 90,
                BackColor = Color.White,
                ShowInTaskbar = true,
            };
            try { splash.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            splash.Controls.Add(new Label
            {
                Text = "Starting the Silo machine…",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(22, 32, 44),
            });
            splash.Show();
            // This lets the splash paint once before StartMachine blocks the UI thread.
            Application.DoEvents();
            bool started = StartMachine();
            splash.Close();
            if (!started)
            {
                MessageBox.Show("The Silo machine did not start, so " + DisplayName +
                    " cannot open.\n\nOpen SiloCloud once and try again.",
                    DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }
        }
        Application.Run(new AppWindow(Key, DisplayName));
        return 0;
    }
}

// One SiloOffice application window: a full-window WebView on the machine's app surface.
public sealed class AppWindow : Form
{
    readonly string key;
    WebView2 view;

    public AppWindow(string appKey, string title)
    {
        key = appKey;
        Text = title;
        Width = 1180; Height = 820;
        MinimumSize = new Size(760, 540);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // Setup runs on Load so the WebView is created only once the form exists. Any failure
        // shows the message and closes the window.
        this.Load += (s, e) => Start();
    }

    async void Start()
    {
        try
        {
            view = new WebView2 { Dock = DockStyle.Fill };
            view.DefaultBackgroundColor = Color.White;
            Controls.Add(view);

            string folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Silo", "SiloOffice", key);
            Directory.CreateDirectory(folder);
            // The user data folder is per app key, so each application keeps its own cookies and
            // storage. Two windows of the same app share one folder.
            var env = await CoreWebView2Environment.CreateAsync(null, folder, null);
            await view.EnsureCoreWebView2Async(env);

            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // The machine's own surface only: this window does not browse anywhere else.
            view.CoreWebView2.NavigationStarting += (s, a) => {
                Uri u;
                if (!Uri.TryCreate(a.Uri, UriKind.Absolute, out u)) { a.Cancel = true; return; }
                if (u.Scheme == "http")
                    a.Cancel = !u.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
                else if (u.Scheme != "about" && u.Scheme != "blob" && u.Scheme != "data")
                    a.Cancel = true;
            };
            // The machine's pages may use the microphone and camera; nothing else is granted here.
            view.CoreWebView2.PermissionRequested += (s, a) => {
                Uri u;
                if (Uri.TryCreate(a.Uri, UriKind.Absolute, out u) &&
                    u.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                    if (a.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                        a.PermissionKind == CoreWebView2PermissionKind.Camera)
                        a.State = CoreWebView2PermissionState.Allow;
            };

            // The key is escaped so that a file name with spaces or '&' stays one query value.
            view.Source = new Uri("http://127.0.0.1:" + SiloOfficeApp.Port +
                "/apps/_host/app.html?app=" + Uri.EscapeDataString(key));
        }
        catch (Exception ex)
        {
            MessageBox.Show(Text + " could not start its window:\n\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }
}
