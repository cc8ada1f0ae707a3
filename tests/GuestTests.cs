// A host and a guest, each the example run as a process in its own empty game folder, on a free
// loopback port.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

public class GuestTests
{
    /// <summary>
    /// Runs the assembly that holds World under dotnet with the given arguments, in a new empty
    /// temporary folder.
    /// </summary>
    private sealed class Game : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new();

        public Game(string args, string cfg = null)
        {
            var dir = Directory.CreateTempSubdirectory("cymelia").FullName;
            // A config file is written only when one is given; Host(null) starts with none.
            if (cfg != null) File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config")).FullName, "cymelia.cfg"), cfg);
            var start = new ProcessStartInfo("dotnet", typeof(World).Assembly.Location + " " + args)
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            process = Process.Start(start);
            // Output lines arrive on another thread, so both the appending and Output take the
            // same lock.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Type(string line) => process.StandardInput.WriteLine(line);

        /// <summary>
        /// Polls every 20 ms. After the timeout the test fails and shows everything the process has
        /// printed so far.
        /// </summary>
        public void WaitFor(string text, double seconds = 10)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !Output.Contains(text); Thread.Sleep(20))
                if (DateTime.Now > end) Assert.Fail($"no \"{text}\" in:\n{Output}");
        }

        /// <summary>
        /// Kills the process, then waits for it to exit, so nothing is left running after a test.
        /// </summary>
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    private static Game Host(string cfg, string args = "")
    {
        var host = new Game("host 0 " + args, cfg);
        host.WaitFor("Hosting on 127.0.0.1:");
        return host;
    }

    private static Game Guest(Game host)
    {
        var port = host.Output.Split("127.0.0.1:")[1].Split('\n')[0].Trim();
        // The guest's own value of 5 must not show up; the first test expects the host's 77.
        var guest = new Game("join " + port, "[General]\nScrapValue = 5\n");
        guest.WaitFor("Joined");
        return guest;
    }

    [Fact]
    public void TheGuestGetsTheTapeWithTheHostsValueAndTheHostsRefusals()
    {
        using var host = Host("[General]\nScrapValue = 77\n");
        using var guest = Guest(host);
        guest.Type("tape atlantica");
        guest.WaitFor("Spawning Atlantica...");
        guest.WaitFor("[chat] Atlantica Videotape added to your inventory.");
        Thread.Sleep(1000);
        guest.Type("items");
        // The item value comes from the host's config.
        guest.WaitFor("slot 1: Atlantica Videotape, value 77");
        guest.Type("tape titan");
        guest.WaitFor("[chat] Wait a moment before the next tape.");
    }

    [Fact]
    public void AHostWithTheCommandsOffRefusesTheGuest()
    {
        using var host = Host("[General]\nEnabled = false\n");
        using var guest = Guest(host);
        guest.Type("tape titan");
        guest.WaitFor("[chat] Videotape spawning is off on the host.");
    }

    [Fact]
    public void AGuestRequestIsPendingUntilTheTimeoutSaysTheHostLacksThePlugin()
    {
        // The host is started with --no-mod and no config.
        using var host = Host(null, "--no-mod");
        using var guest = Guest(host);
        guest.Type("tape atlantica");
        // This second request is sent while the first one is still pending.
        guest.Type("tape titan");
        guest.WaitFor("Still waiting for the last tape.");
        // The no-answer message is given 8 seconds to appear.
        guest.WaitFor("[chat] No answer from the host. The host needs CymeLia.", 8);
    }
}
