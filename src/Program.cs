/*
 * Pings one address over and over and can post periodic summaries to an NTFY topic. Main shows a
 * menu that either reloads saved settings from a JSON file or asks for new ones and saves them,
 * then hands off to RunPingTest. Every method shares the static currentConfig, so RunPingTest runs
 * only after LoadConfig or ConfigureNewTest has set it. RunPingTest counts successes and failures
 * and calls SendNTFYUpdate once each summary interval has passed, then resets its counts. A
 * background thread watches for Escape so the user can end the process at any time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

class Program
{
    /// <summary>
    /// A relative path, so the JSON file is read and written in the process's current working
    /// directory.
    /// </summary>
    private static string configFile = "ping_config.json";
    /// <summary>
    /// Set by LoadConfig or ConfigureNewTest and read by RunPingTest and SendNTFYUpdate. It stays
    /// null until a saved file has been loaded or a new test has been configured.
    /// </summary>
    private static PingConfig currentConfig;
    /// <summary>
    /// When false, both the menu loop and the ping loop end. Only menu option 3 sets it to false.
    /// </summary>
    private static bool keepRunning = true;

    static async Task Main()
    {
        string appName = "Constant Ping Test Utility";
        Console.Title = appName;

        // Start another thread to listen for ESC key
        new Thread(() =>
        {
            // Checks KeyAvailable and then sleeps 500 ms, so the keyboard is polled about twice a
            // second. As a background thread it does not keep the process alive once Main returns.
            while (true)
            {
                if (Console.KeyAvailable)
                {
                    var key = Console.ReadKey(true);
                    if (key.Key == ConsoleKey.Escape)
                    {
                        Console.Write("Are you sure you want to quit? (Y/N): ");
                        string response = Console.ReadLine().Trim().ToUpper();
                        if (response == "Y")
                        {
                            // Ends the whole process, including any ping loop in progress, without
                            // going back through the menu.
                            Environment.Exit(0);
                        }
                    }
                }
                Thread.Sleep(500);
            }
        })
        { IsBackground = true }.Start();
        while (keepRunning)
        {
            Console.Clear();
            Console.WriteLine($"{appName} - v1.0.0");
            Console.WriteLine("(C) 2025 Sample Author. All Rights Reserved.\n");

            Console.WriteLine("\n Please enter the number relating to your option choice:\n");
            Console.WriteLine("(1) Run ping test using last configuration");
            Console.WriteLine("(2) Run ping test on a new configuration");
            Console.WriteLine("(3) Exit");
            Console.Write("Select an option: ");
            string choice = Console.ReadLine();

            switch (choice)
            {
                case "1":
                    // Reads the file again each time, so option 1 uses whatever option 2 last
                    // saved, even in an earlier run. With no file, currentConfig keeps its
                    // previous value, which is null on first start.
                    LoadConfig();
                    if (currentConfig != null)
                        await RunPingTest();
                    else
                        Console.WriteLine("No previous configuration found.");
                    break;

                case "2":
                    // The new settings are saved before the test starts, so option 1 can reuse
                    // them later.
                    ConfigureNewTest();
                    await RunPingTest();
                    break;

                case "3":
                    keepRunning = false;
                    break;

                default:
                    Console.WriteLine("Invalid option, try again.");
                    break;
            }
        }
    }

    private static void ConfigureNewTest()
    {
        Console.Write("Enter IP address to ping: ");
        string ip = Console.ReadLine();

        Console.Write("Enter a friendly name for the test (i.e. Main Server): ");
        string friendlyName = Console.ReadLine();

        Console.Write("Enter ping interval (seconds): ");
        // Input that isn't a whole number is asked for again.
        int interval;
        while (!int.TryParse(Console.ReadLine(), out interval))
            Console.Write("Enter ping interval (seconds): ");

        Console.Write("Send remote updates using NTFY? (Y/N): ");
        // The answer is trimmed and upper-cased before the check, so " y " turns notifications on
        // and any other answer turns them off.
        bool enableNTFY = Console.ReadLine().Trim().ToUpper() == "Y";

        // These defaults are saved when NTFY is off, so the JSON always holds every field.
        string ntfyChannel = "";
        int summaryInterval = 0;

        if (enableNTFY)
        {
            Console.WriteLine("NTFY is a channel-based notification service. Create a free account at ntfy.sh, then create a topic name.\n Note: Topics are public, please pick a unique name so that other users don't clash. Don't share any sensitive information.");
            Console.Write("Enter NTFY topic name: ");
            ntfyChannel = Console.ReadLine();

            Console.Write("Enter summary interval (minutes): ");
            while (!int.TryParse(Console.ReadLine(), out summaryInterval))
                Console.Write("Enter summary interval (minutes): ");
        }

        currentConfig = new PingConfig
        {
            IPAddress = ip,
            Interval = interval,
            FriendlyName = friendlyName,
            EnableNTFY = enableNTFY,
            NTFYChannel = ntfyChannel,
            SummaryInterval = summaryInterval
        };

        // Overwrites the previously saved configuration, so option 1 can rerun only the latest
        // test.
        File.WriteAllText(configFile, JsonSerializer.Serialize(currentConfig));
    }

    private static void LoadConfig()
    {
        if (File.Exists(configFile))
        {
            // No serializer options are passed, so the property names in the file must match
            // PingConfig's names exactly.
            currentConfig = JsonSerializer.Deserialize<PingConfig>(File.ReadAllText(configFile));
        }
    }

    private static async Task RunPingTest()
    {
        Console.Clear();
        Console.WriteLine($"******** Ping Test - {currentConfig.FriendlyName} ********");
        Console.WriteLine($"IP Address: {currentConfig.IPAddress}");
        Console.WriteLine($"Ping Interval: Every {currentConfig.Interval} seconds");

        if (currentConfig.EnableNTFY)
        {
            Console.WriteLine($"\n\nNTFY Channel: {currentConfig.NTFYChannel} - www.ntfy.sh/{currentConfig.NTFYChannel}");
            Console.WriteLine($"Summary: Every {currentConfig.SummaryInterval} minutes");
        }

        Console.Write("\nStart ping? (Y/N): ");
        string confirm = Console.ReadLine().Trim().ToUpper();

        // Any answer other than Y returns to the menu without pinging.
        if (confirm != "Y")
        {
            return;
        }

        using Ping ping = new Ping();
        // The summary clock starts with the ping loop, so the first summary comes one
        // SummaryInterval after the test begins.
        DateTime lastSummary = DateTime.Now;
        int successCount = 0, failCount = 0;
        List<string> failureTimestamps = new List<string>();

        while (keepRunning)
        {
            // Send ping. An empty address, or one that can't be resolved, leaves reply null: a failure.
            PingReply reply = null;
            try
            {
                reply = await ping.SendPingAsync(currentConfig.IPAddress);
            }
            catch (Exception ex) when (ex is PingException || ex is ArgumentException)
            {
            }

            // Print status
            string status = reply?.Status == IPStatus.Success ? "Success" : "Failed";
            // A failed ping, or one that threw, prints 0 ms.
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {status} ({reply?.RoundtripTime ?? 0} ms)");

            if (reply?.Status == IPStatus.Success)
            {
                // Increment success count if successful
                successCount++;
            }
            else
            {
                // increment fail count and add timestamp if failure.
                failCount++;
                // The time of each failed ping is kept so the next summary can list it.
                failureTimestamps.Add(DateTime.Now.ToString("HH:mm:ss.fff"));
            }

            // If enough time has passed since last summary, and if NTFY enabled then send NTFY update.
            if (currentConfig.EnableNTFY)
            {
                // Elapsed minutes are compared as a fraction. For example, with SummaryInterval 5
                // and pings every 10 seconds, the summary goes out on the first ping at or after
                // five minutes. With SummaryInterval 0, every ping sends one.
                if ((DateTime.Now - lastSummary).TotalMinutes >= currentConfig.SummaryInterval)
                {
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] Summary notification sent to NTFY");
                    // The send is awaited before the counts are reset, so each summary covers only
                    // the pings since the previous one.
                    await SendNTFYUpdate(successCount, failCount, failureTimestamps);
                    lastSummary = DateTime.Now;
                    successCount = 0;
                    failCount = 0;
                    failureTimestamps.Clear();
                }
            }
            // Waits between pings by blocking this thread. For example, Interval 10 waits 10000
            // ms, and the time the ping itself took is added on top.
            Thread.Sleep(currentConfig.Interval * 1000);
        }
    }

    private static async Task SendNTFYUpdate(int successCount, int failCount, List<string> failureTimestamps)
    {
        // A new client is created and disposed for each summary.
        using var client = new System.Net.Http.HttpClient();
        string failureSummary = string.Join(", ", failureTimestamps);
        string pcName = Environment.MachineName;

        string message = "";
        // The timestamp line is added only when at least one ping failed.
        if (failCount == 0)
        {
            message = $"Ping Summary\n==================\nSender: {pcName}\nSuccess: {successCount}\nFailed: {failCount}";
        }
        else
        {
            message = $"Ping Summary\n==================\nSender: {pcName}\nSuccess: {successCount}\nFailed: {failCount}\nFailure Timestamps: {failureSummary}";
        }

        var content = new System.Net.Http.StringContent(message);
        try
        {
            // If the NTFY_SERVER environment variable is set, it replaces the default server
            // address. The topic name is added as the path.
            await client.PostAsync($"{Environment.GetEnvironmentVariable("NTFY_SERVER") ?? "https://ntfy.sh"}/{currentConfig.NTFYChannel}", content);
        }
        catch (System.Net.Http.HttpRequestException ex)
        {
            // With the server out of reach this summary is lost, and the test goes on.
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] Summary notification failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Holds the settings that are written to and read from the config file as JSON.
    /// </summary>
    private class PingConfig
    {
        public string IPAddress { get; set; }
        public string FriendlyName { get; set; }
        public int Interval { get; set; }
        public bool EnableNTFY { get; set; }
        public string NTFYChannel { get; set; }
        public int SummaryInterval { get; set; }
    }
}
