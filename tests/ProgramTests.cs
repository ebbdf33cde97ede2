using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class ProgramTests
{
    private const string Menu = "Select an option: ";
    private const string StartPing = "Start ping? (Y/N): ";
    private const string Quit = "Are you sure you want to quit? (Y/N): ";
    /// <summary>
    /// Every ping line starts with a bracketed time of day with milliseconds, e.g. "[14:03:07.125]
    /// ".
    /// </summary>
    private const string Reply = @"\[\d\d:\d\d:\d\d\.\d{3}\] ";
    private const string Success = Reply + @"Success \(\d+ ms\)";
    private const string Failed = Reply + @"Failed \(0 ms\)";
    private const string IgnorePings = "sysctl -qw net.ipv4.icmp_echo_ignore_all=1;";

    /// <summary>
    /// Writes the file that menu option 1 reads, with a one-second interval and SummaryInterval 0;
    /// the summary tests rely on that zero to get a summary after each ping.
    /// </summary>
    private static void WriteConfig(Terminal terminal, bool ntfy, string address = "127.0.0.1") =>
        File.WriteAllText(Path.Combine(terminal.Folder, "ping_config.json"),
            $$"""{"IPAddress":"{{address}}","FriendlyName":"Home","Interval":1,"EnableNTFY":{{(ntfy ? "true" : "false")}},"NTFYChannel":"pings","SummaryInterval":0}""");

    /// <summary>
    /// Returns with pinging already started, so callers only have to expect output.
    /// </summary>
    private static Terminal StartLastConfig(string namespaceSetup = null, bool ntfy = false, string address = "127.0.0.1")
    {
        var terminal = new Terminal(namespaceSetup);
        WriteConfig(terminal, ntfy, address);
        terminal.Answer(Menu, "1");
        terminal.Answer(StartPing, "Y");
        return terminal;
    }

    [Fact]
    public void MenuRejectsUnknownOptionAndExitsOnThree()
    {
        using var terminal = new Terminal();
        terminal.Answer(Menu, "9");
        terminal.Expect("Invalid option, try again.");
        terminal.Answer(Menu, "3");
        Assert.Equal(0, terminal.Exit());
    }

    [Fact]
    public void LastConfigurationComesFromConfigFile()
    {
        using var terminal = new Terminal();
        terminal.Answer(Menu, "1");
        terminal.Expect("No previous configuration found.");

        WriteConfig(terminal, ntfy: false);
        terminal.Answer(Menu, "1");
        // The pseudo-terminal may print CRLF line ends, hence \r?\n throughout.
        terminal.Expect(@"Ping Test - Home \*+\r?\nIP Address: 127\.0\.0\.1\r?\nPing Interval: Every 1 seconds");
        terminal.Answer(StartPing, "N");
        terminal.Expect(Menu);
    }

    [Fact]
    public void NewConfigurationIsSavedAndShown()
    {
        using var terminal = new Terminal();
        terminal.Answer(Menu, "2");
        terminal.Answer("Enter IP address to ping: ", "127.0.0.1");
        terminal.Answer("(i.e. Main Server): ", "Lab");
        // A non-numeric interval makes the prompt repeat, and the "3" typed next is the value
        // saved.
        terminal.Answer("Enter ping interval (seconds): ", "five");
        terminal.Answer("Enter ping interval (seconds): ", "3");
        terminal.Answer("Send remote updates using NTFY? (Y/N): ", "y");
        terminal.Answer("Enter NTFY topic name: ", "lab-pings");
        // An empty summary interval is refused in the same way.
        terminal.Answer("Enter summary interval (minutes): ", "");
        terminal.Answer("Enter summary interval (minutes): ", "5");
        terminal.Expect(@"Ping Test - Lab \*+\r?\nIP Address: 127\.0\.0\.1\r?\nPing Interval: Every 3 seconds\r?\n\s*" +
            @"NTFY Channel: lab-pings - www\.ntfy\.sh/lab-pings\r?\nSummary: Every 5 minutes");
        Assert.Equal("""{"IPAddress":"127.0.0.1","FriendlyName":"Lab","Interval":3,"EnableNTFY":true,"NTFYChannel":"lab-pings","SummaryInterval":5}""",
            File.ReadAllText(Path.Combine(terminal.Folder, "ping_config.json")));
    }

    [Theory]
    [InlineData(null, "127.0.0.1", Success)]
    [InlineData(IgnorePings, "127.0.0.1", Failed)]
    [InlineData("", "no-such-host.invalid", Failed)]
    [InlineData(null, "", Failed)]
    public void PingPrintsEachReply(string namespaceSetup, string address, string line)
    {
        // The "" case gives an isolated namespace with only loopback, so the host name cannot
        // resolve; the last case leaves the address empty.
        using var terminal = StartLastConfig(namespaceSetup, address: address);
        terminal.Expect(line);
        // This match can only come after the first one, so it shows that pinging repeats.
        terminal.Expect(line);
    }

    [Fact]
    public void EscapeAsksBeforeQuitting()
    {
        using var terminal = StartLastConfig();
        terminal.Expect(Success);
        // Escape pauses pinging for the quit prompt, and answering N resumes it.
        terminal.Type("\x1b");
        terminal.Answer(Quit, "N");
        terminal.Expect(Success);
        terminal.Expect(Success);
        terminal.Type("\x1b");
        terminal.Answer(Quit, "Y");
        Assert.Equal(0, terminal.Exit());
    }

    [Fact]
    public void PingGoesOnWhenSummaryCannotBePosted()
    {
        // ntfy is enabled but nothing listens on port 8080 in the namespace, so the post fails and
        // pinging must still go on.
        using var terminal = StartLastConfig("", ntfy: true);
        terminal.Expect(Reply + "Summary notification failed: ");
        terminal.Expect(Success);
    }

    /// <summary>
    /// The negative lookahead checks that no failure timestamps follow when no ping failed.
    /// </summary>
    [Theory]
    [InlineData("", @"Success: 1\r?\nFailed: 0\r?\n(?!Failure)")]
    [InlineData(IgnorePings, @"Success: 0\r?\nFailed: 1\r?\nFailure Timestamps: \d\d:\d\d:\d\d\.\d{3}\r?\n")]
    public void SummaryIsPostedToTopicAfterEachPing(string namespaceSetup, string counts)
    {
        string ntfy = $"dotnet {Terminal.Dll("Ntfy")} 8080 & until (: </dev/tcp/127.0.0.1/8080) 2>/dev/null; do sleep 0.1; done;";
        using var terminal = StartLastConfig(namespaceSetup + ntfy, ntfy: true);
        for (int summary = 0; summary < 2; summary++)
            terminal.Expect($@"Topic: pings\r?\nPing Summary\r?\n=+\r?\nSender: {Regex.Escape(Environment.MachineName)}\r?\n{counts}");
    }
}
