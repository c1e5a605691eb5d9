using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BeyondMastery.Tests;

/// <summary>Runs the stand-in game program with the built plug-in, as the README starts it, on a script of commands.</summary>
internal sealed class Play
{
    internal const string Steam = "76561198000000001";
    static readonly string root = FindRoot();
    static readonly string config = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
    internal readonly string Game, Storage;

    /// <summary>A fresh game folder whose plug-in settings point storage at a folder of the test's own.</summary>
    internal Play(string storage = null, string settings = "")
    {
        Game = Path.Combine(Path.GetTempPath(), "bm-test-" + Guid.NewGuid().ToString("N"));
        Storage = storage ?? Path.Combine(Game, "storage");
        Directory.CreateDirectory(Path.Combine(Game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Game, "BepInEx", "config", "com.valnetix.beyondmastery.cfg"), "[Storage]\nRoot = " + Storage + "\n" + settings);
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BeyondMastery.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    internal static string PluginFolder => Path.Combine(root, "src", "bin", config, "netstandard2.1");
    internal static string ExampleFolder => Path.Combine(root, "examples", "SkinPack", "bin", config, "netstandard2.1");

    /// <summary>Starts the program; <paramref name="plugins"/> may hold several folders joined by Path.PathSeparator.</summary>
    internal Process Start(string args = "--steam " + Steam, string plugins = null)
    {
        var host = Path.Combine(root, "stubs", "Host", "bin", config, "net10.0", "Host.dll");
        var folders = string.Concat((plugins ?? PluginFolder).Split(Path.PathSeparator).Select(f => $"--plugins \"{f}\" "));
        var info = new ProcessStartInfo("dotnet", $"\"{host}\" --game \"{Game}\" {folders}{args}")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        return Process.Start(info);
    }

    /// <summary>Runs the script to its end and returns everything the program printed.</summary>
    internal string Run(string script, string args = "--steam " + Steam, string plugins = null)
    {
        using var p = Start(args, plugins);
        var error = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(script); p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(120_000)) { p.Kill(); throw new TimeoutException(output.Result); }
        return output.Result + error.Result;
    }

    /// <summary>A program kept running: lines are sent as they are needed, and what it prints is read as it comes.</summary>
    internal sealed class Session : IDisposable
    {
        readonly Process process; readonly System.Text.StringBuilder output = new();
        internal Session(Process p)
        {
            process = p;
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
        }
        internal string Output { get { lock (output) return output.ToString(); } }
        internal Session Send(string lines) { process.StandardInput.Write(lines); process.StandardInput.Flush(); return this; }
        /// <summary>Waits until the output holds the text the given number of times.</summary>
        internal Session WaitFor(string text, int times = 1)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (Count(Output, text) < times) { if (DateTime.UtcNow > until || process.HasExited && Count(Output, text) < times) throw new TimeoutException("Waiting for '" + text + "':\n" + Output); System.Threading.Thread.Sleep(50); }
            return this;
        }
        /// <summary>Ends the input, waits for the program to quit and returns all it printed.</summary>
        internal string Quit() { process.StandardInput.Close(); process.WaitForExit(60_000); process.WaitForExit(); return Output; }
        public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
    }

    internal Session Open(string args = "--steam " + Steam, string plugins = null) => new Session(Start(args, plugins));

    /// <summary>Mithrix on moon2 with Karma 8, every phase finishing as in the game.</summary>
    internal const string Mithrix = "scene moon2\nkarma 8\nstate BrotherEncounter Phase1\nstate BrotherEncounter Phase2\nstate BrotherEncounter Phase3\nstate BrotherEncounter Phase4\nstate BrotherEncounter BossDeath\nstate BrotherEncounter EncounterFinished\n";

    internal static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
}
