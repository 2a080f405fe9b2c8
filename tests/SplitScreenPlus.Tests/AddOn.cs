// Loads the add-on once per test process, as the game's loader does: the split mod, any plug-in files in
// plugins/ beside the tests, then the add-on, through the Chainloader stand-in, with the config under a temp
// folder; then one frame runs. Every test class joins [Collection("AddOn")], so none runs in parallel.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace SplitScreenPlus.Tests;

public static class AddOn
{
    public static string BinDir => AppContext.BaseDirectory;
    public static string ConfigDir { get; } = Path.Combine(Path.GetTempPath(), "ssp-tests-" + Environment.ProcessId);
    public static string ConfigPath => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");
    // The config file's text right after the add-on's Awake, before any test changes a setting.
    public static string ConfigAtLoad { get; private set; }

    static readonly object Gate = new object();
    static bool _loaded;

    public static void Load()
    {
        lock (Gate)
        {
            if (_loaded) return;
            _loaded = true;
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
            var paths = new List<string> { Path.Combine(BinDir, "PeakSplitScreen.dll") };
            var extra = Path.Combine(BinDir, "plugins");
            if (Directory.Exists(extra)) paths.AddRange(Directory.GetFiles(extra, "*.dll").OrderBy(p => p));
            paths.Add(Path.Combine(BinDir, "SplitScreenPlus.dll"));
            Chainloader.Start(paths, ConfigDir);
            ConfigAtLoad = File.ReadAllText(ConfigPath);
            UnityEngine.Host.Step();
        }
    }

    // A key or pad button pressed for one frame and released the next.
    public static void Tap(UnityEngine.InputSystem.Key k) { UnityEngine.Host.Press(k); UnityEngine.Host.Step(); UnityEngine.Host.Release(k); UnityEngine.Host.Step(); }
    public static void Tap(UnityEngine.InputSystem.Gamepad g, UnityEngine.InputSystem.GamepadButton b) { UnityEngine.Host.Press(g, b); UnityEngine.Host.Step(); UnityEngine.Host.Release(g, b); UnityEngine.Host.Step(); }

    // Every log line so far, "[Level  :Source] message".
    public static string[] Log => BepInEx.Logging.Logger.Snapshot();

    // Runs the example host (Host.dll) in a process of its own; gives its exit code and console output.
    public static (int Code, string Output) RunHost(params string[] args)
    {
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = BinDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(Path.Combine(BinDir, "Host.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("Host.dll did not exit in 120 s:\n" + output); }
        return (p.ExitCode, output + err.Result);
    }
}

public sealed class AddOnFixture
{
    public AddOnFixture() => AddOn.Load();
}

[CollectionDefinition("AddOn", DisableParallelization = true)]
public sealed class AddOnCollection : ICollectionFixture<AddOnFixture> { }
