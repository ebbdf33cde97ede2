using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// Starts the built program in a temp folder of its own under a pseudo-terminal (script), types
/// answers and waits, at most 30 seconds each time, for what it prints.
/// </summary>
sealed class Terminal : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    private readonly Process process;
    private readonly StringBuilder output = new StringBuilder();
    private int mark;

    /// <param name="namespaceSetup">When given, the program runs in a network namespace of its own,
    /// with lo up, after these bash commands.</param>
    public Terminal(string namespaceSetup = null)
    {
        string program = $"dotnet {Dll("Program")}";
        var info = new ProcessStartInfo("script")
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        info.ArgumentList.Add("-qfec");
        info.ArgumentList.Add(namespaceSetup == null ? program : $"unshare -n bash -c 'ip link set lo up; {namespaceSetup} exec {program}'");
        info.ArgumentList.Add("/dev/null");
        info.Environment["NTFY_SERVER"] = "http://127.0.0.1:8080";
        process = Process.Start(info);

        new Thread(() =>
        {
            var buffer = new char[4096];
            int count;
            while ((count = process.StandardOutput.Read(buffer)) > 0)
                lock (output) output.Append(buffer, 0, count);
        }) { IsBackground = true }.Start();
    }

    public static string Dll(string name) => Path.Combine(AppContext.BaseDirectory, name + ".dll");

    /// <summary>Waits for the pattern after the last match.</summary>
    public void Expect(string pattern)
    {
        DateTime deadline = DateTime.Now.AddSeconds(30);
        while (true)
        {
            lock (output)
            {
                Match match = new Regex(pattern).Match(output.ToString(), mark);
                if (match.Success)
                {
                    mark = match.Index + match.Length;
                    return;
                }
                if (DateTime.Now > deadline)
                    throw new TimeoutException($"\"{pattern}\" did not appear in:\n{output}");
            }
            Thread.Sleep(50);
        }
    }

    public void Type(string keys) => process.StandardInput.Write(keys);

    public void Answer(string prompt, string answer)
    {
        Expect(Regex.Escape(prompt));
        Type(answer + "\n");
    }

    public int Exit()
    {
        Assert.True(process.WaitForExit(30000), "the program did not end");
        return process.ExitCode;
    }

    public void Dispose()
    {
        process.Kill(true);
        Directory.Delete(Folder, true);
    }
}
