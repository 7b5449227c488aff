using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

// SiloOffice — one-click launcher that opens the SiloCloud desktop shell
// straight to its Office tab.
internal static class SiloOfficeLauncherApp {
    /// <summary>
    /// Looks for the install folder in the per-user uninstall registry entry, then in a fixed
    /// folder under local application data, and returns null when neither exists.
    /// </summary>
    private static string FindInstall() {
        // Registry errors are swallowed so the fallback folder is still tried.
        try {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SiloEVM")) {
                if (key != null) {
                    var loc = key.GetValue("InstallLocation") as string;
                    // A registered location that is empty or no longer on disk is skipped.
                    if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc)) return loc;
                }
            }
        } catch { }
        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Silo", "SiloEVM");
        return Directory.Exists(fallback) ? fallback : null;
    }

    [STAThread]
    private static int Main() {
        var installRoot = FindInstall();
        // The shell executable must sit in a "shell" subfolder of the install root.
        var exe = installRoot == null ? null : Path.Combine(installRoot, "shell", "SiloEVM Shell.exe");
        // Exit code 2 means no install was found, 3 means the start failed, and 0 means the shell
        // started.
        if (exe == null || !File.Exists(exe)) {
            MessageBox.Show("SiloCloud is not installed on this PC, so SiloOffice cannot open.", "SiloOffice",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
        try {
            var psi = new ProcessStartInfo(exe, "--office") {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            // The launcher does not wait for the shell to exit.
            Process.Start(psi);
        } catch (Exception ex) {
            MessageBox.Show("SiloOffice could not open:\n\n" + ex.Message, "SiloOffice",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 3;
        }
        return 0;
    }
}
