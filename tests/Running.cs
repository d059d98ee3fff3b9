using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

// The scene, time and input are the engine's single global state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A started example scene, quit (loader thread ended) when the test ends.</summary>
public sealed class Running : IDisposable
{
    public readonly Program host;
    public ExampleScene scene { get { return host.scene; } }

    /// <summary>hmd: a headset's model number, as the program's --hmd gives it.</summary>
    public Running(string dataPath, Action<ExampleScene> inspector = null, string hmd = null)
    {
        // The scripts keep device probe results in statics for the process's life: a new scene starts without them.
        foreach (FieldInfo f in typeof(VrWrapper).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            f.SetValue(null, f.FieldType == typeof(int) ? (object)0 : false);
        OculusDisabler.leapIsPresent = false;
        ExampleScene s = ExampleScene.Build(dataPath, hmd);
        if (inspector != null) inspector(s);
        host = new Program(s);
        s.Start();
    }

    /// <summary>Frames of 1/60 s, not paced: for game time that the loader thread need not follow.</summary>
    public void Fast(int frames)
    {
        for (int i = 0; i < frames; i++) UnityEngine.Player.Frame(Program.FrameTime);
    }

    public void Dispose()
    {
        UnityEngine.Player.Quit();
    }

    /// <summary>The playhead in the last screen print of the text.</summary>
    public static int Frame(string print)
    {
        MatchCollection m = Regex.Matches(print, @"frame (\d+)");
        return int.Parse(m[m.Count - 1].Groups[1].Value);
    }

    /// <summary>Runs the example program on standard input, as a user does, and returns its output.</summary>
    public static string Process(string dataPath, string input, int timeoutMs = 30000, string args = "")
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe");
        ProcessStartInfo info = new ProcessStartInfo("mono")
        {
            Arguments = "\"" + exe + "\" \"" + dataPath + "\" " + args,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(info))
        {
            p.ErrorDataReceived += (o, e) => { };
            p.BeginErrorReadLine();
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(timeoutMs), "the program did not end");
            return output;
        }
    }
}
