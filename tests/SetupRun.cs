using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.CSharp;
using Xunit;

namespace PreviewMonitorSetup.Tests {

// The built exe under Mono in a temp folder, holding Program Files (ProgramW6432) and a home
// (HOME) with Adobe apps in them; its page is played over standard input and output.
internal sealed class SetupRun : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    public string ProgramFiles { get { return Path.Combine(Folder, "Program Files"); } }
    public string Home { get { return Path.Combine(Folder, "home"); } }
    public string LogPath { get { return Path.Combine(Folder, "setup.log"); } }
    private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    private readonly StringBuilder errors = new StringBuilder();
    private Process process;

    public SetupRun()
    {
        // Premiere Pro 2025, opened once.
        Write(Path.Combine(ProgramFiles, "Adobe", "Adobe Premiere Pro 2025", "Adobe Premiere Pro.exe"), "");
        Write(Path.Combine(Home, "Adobe", "Premiere Pro", "25.0", "Profile-test", "Adobe Premiere Pro Prefs"), "");
    }

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    // A Windows PowerShell stand-in in this working folder: Mono looks for the relative Windows path
    // under its own name, then runs it with its backslashes made slashes.
    public static void WritePowerShell(string folder, string script)
    {
        foreach (var path in new[] { Path.Combine(folder, "WindowsPowerShell", "v1.0", "powershell.exe"), Path.Combine(folder, @"WindowsPowerShell\v1.0\powershell.exe") })
        {
            Write(path, script);
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }
    }

    // An executable whose file version is 25.3, as After Effects 2025's.
    public static void WriteAfterEffects(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = path },
            "[assembly: System.Reflection.AssemblyFileVersion(\"25.3.0.0\")]");
        Assert.False(result.Errors.HasErrors);
    }

    public void Start(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PreviewMonitorSetup.exe");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args) + " --log \"" + LogPath + "\"")
        {
            UseShellExecute = false, WorkingDirectory = Folder,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["ProgramW6432"] = ProgramFiles;
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Errors { get { lock (errors) return errors.ToString(); } }

    // A message from the page, as its JSON.
    public void Send(string message)
    {
        process.StandardInput.WriteLine(message);
        process.StandardInput.Flush();
    }

    // The messages to the page, as their JSON, up to the first of this type, that one last.
    public List<string> Until(string type)
    {
        var messages = new List<string>();
        string line;
        while (lines.TryTake(out line, TimeSpan.FromSeconds(30)))
        {
            messages.Add(line);
            if (line.StartsWith("{\"type\":\"" + type + "\"")) return messages;
        }
        throw new TimeoutException("no " + type + " message came; standard error:\n" + Errors);
    }

    public string Next(string type)
    {
        var messages = Until(type);
        return messages[messages.Count - 1];
    }

    public int Exit()
    {
        Assert.True(process.WaitForExit(30000), "setup did not exit");
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (process != null && !process.HasExited) process.Kill();
        process?.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}

}
