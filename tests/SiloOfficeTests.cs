/*
 * Tests the launcher and app by reflecting on their private static members. The constructor gives
 * each test its own temporary folder as XDG_DATA_HOME, so per-user data paths resolve inside it,
 * and Dispose deletes that folder. Some tests also write the registry key, start a machine process
 * or use the view, and they undo these changes in finally blocks or using blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

// The tests share environment variables, the registry and port 8880: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SiloOfficeTests : IDisposable
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SiloEVM";
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// Passing true makes a missing type throw when the class initializes instead of leaving null.
    /// </summary>
    static readonly Type Launcher = Type.GetType("SiloOfficeLauncherApp, SiloOffice", true);
    static readonly Type App = typeof(AppWindow).Assembly.GetType("SiloOfficeApp", true);
    /// <summary>
    /// Goes four levels up from the test output folder to reach the stubs directory.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "..", "..", "..", "..", "stubs"));

    // Under Mono, LocalApplicationData is read from XDG_DATA_HOME at each call: each test has its own.
    readonly string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public SiloOfficeTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }

    public void Dispose() { Directory.Delete(data, true); }

    /// <summary>
    /// Passes no target and no arguments, so it fits only parameterless static methods; a wrong
    /// name makes GetMethod return null and Invoke throw.
    /// </summary>
    static object Call(Type type, string name) { return type.GetMethod(name, Private).Invoke(null, null); }

    static WebView2 Shown(AppWindow window)
    {
        window.Show();
        // The private field is read after Show, so it holds whatever view the window set up while
        // showing.
        return (WebView2)typeof(AppWindow).GetField("view", Private).GetValue(window);
    }

    [Fact]
    public void LauncherStartsTheShellOnTheOfficeTab()
    {
        var shell = Directory.CreateDirectory(Path.Combine(data, "Programs", "Silo", "SiloEVM", "shell")).FullName;
        var exe = Path.Combine(shell, "SiloEVM Shell.exe");
        var got = Path.Combine(data, "got");
        // The script writes its working directory and arguments to a .part file and then renames
        // it, so the poll below never reads a half-written file.
        File.WriteAllText(exe, "#!/bin/sh\necho \"$PWD $*\" > '" + got + ".part'; mv '" + got + ".part' '" + got + "'\n");
        Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();

        Assert.Equal(0, Call(Launcher, "Main"));
        // Waits at most 100 × 100 ms, about ten seconds, for the script to run.
        for (int i = 0; i < 100 && !File.Exists(got); i++) Thread.Sleep(100);
        Assert.Equal(shell + " --office", File.ReadAllText(got).Trim());
    }

    [Theory]
    [InlineData("SiloOfficeLauncherApp, SiloOffice")]
    [InlineData("SiloOfficeApp, SiloOfficeApp")]
    public void InstallLookupPrefersAnExistingRegistryLocation(string program)
    {
        var type = Type.GetType(program, true);
        // With an empty data folder and no registry key, there is no install to find.
        Assert.Null(Call(type, "FindInstall"));

        var conventional = Directory.CreateDirectory(Path.Combine(data, "Programs", "Silo", "SiloEVM")).FullName;
        var registered = Directory.CreateDirectory(Path.Combine(data, "elsewhere")).FullName;
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) key.SetValue("InstallLocation", registered);
        try
        {
            Assert.Equal(registered, Call(type, "FindInstall"));
            // Once the registered folder is gone, the lookup falls back to the
            // Programs\Silo\SiloEVM folder.
            Directory.Delete(registered);
            Assert.Equal(conventional, Call(type, "FindInstall"));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey); }
    }

    [Fact]
    public void StartMachineBootsTheInstalledMachine()
    {
        var install = App.GetField("Install", Private);
        var root = Path.Combine(data, "SiloEVM", "machine");
        var scripts = Directory.CreateDirectory(Path.Combine(data, "install", "runtime", "silo-runtime", "scripts"));
        File.WriteAllText(Path.Combine(scripts.FullName, "evm_machine.py"), "");
        install.SetValue(null, Path.Combine(data, "install"));
        // An install whose evm_machine.py is empty must fail to start and leave no machine folder
        // behind.
        Assert.False((bool)Call(App, "StartMachine"));
        Assert.False(Directory.Exists(root));

        install.SetValue(null, Path.Combine(Stubs, "SiloEVM"));
        try
        {
            Assert.True((bool)Call(App, "StartMachine"));
            Assert.True((bool)Call(App, "MachineUp"));
        }
        finally { Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(root, "machine.pid")))).Kill(); }
    }

    [Theory]
    [InlineData("word", "?app=word")]
    [InlineData("my doc&x", "?app=my%20doc%26x")]
    public void WindowShowsTheMachinePageForItsKey(string key, string query)
    {
        using (var window = new AppWindow(key, "Word"))
        {
            Assert.Equal("http://127.0.0.1:8880/apps/_host/app.html" + query, Shown(window).Source.AbsoluteUri);
            Assert.True(Directory.Exists(Path.Combine(data, "Silo", "SiloOffice", key)));
        }
    }

    [Fact]
    public void WindowNavigatesOnlyOnTheMachine()
    {
        using (var window = new AppWindow("word", "Word"))
        {
            var view = Shown(window);
            foreach (var away in new[] { "http://localhost:8880/", "https://127.0.0.1:8880/", "file:///etc/hosts" })
            {
                // Each address differs from the machine's in host name, scheme or both; a
                // cancelled navigation leaves Source unchanged.
                view.Source = new Uri(away);
                Assert.NotEqual(away, view.Source.AbsoluteUri);
            }
            foreach (var allowed in new[] { "about:blank", "http://127.0.0.1:8880/apps/_host/app.html?app=excel" })
            {
                view.Source = new Uri(allowed);
                Assert.Equal(allowed, view.Source.AbsoluteUri);
            }
        }
    }
}
