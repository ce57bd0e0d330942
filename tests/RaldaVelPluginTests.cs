using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Terraria;
using TerrariaApi.Server;
using TShockAPI;
using Xunit;

namespace RaldaVel.Tests;

// The stand-ins' statics are shared: all tests stay in this one class, run one at a time.
public class RaldaVelPluginTests : IDisposable
{
    private const string Key = "test-key";
    /// <summary>
    /// Runs on first use of the class, so the site starts once and every test shares it.
    /// </summary>
    private static readonly string Site = StartSite();

    private readonly StringWriter _output = new();
    private readonly RaldaVelPlugin _plugin = new(new Main());

    public RaldaVelPluginTests()
    {
        // The config file lives here, so a new folder keeps one test's file from leaking into the
        // next despite the shared statics.
        TShock.SavePath = Directory.CreateTempSubdirectory().FullName;
        // Redirected before Initialize so anything the plugin prints from then on is captured.
        Console.SetOut(_output);
        _plugin.Initialize();
    }

    private static string ConfigPath => Path.Combine(TShock.SavePath, "raldavel.json");

    public void Dispose() => _plugin.Dispose();

    private static string StartSite()
    {
        // Binding port 0 lets the OS pick a free port, which is read and released for the site to
        // take.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string site = "http://127.0.0.1:" + port + "/";
        // Background, so the site's endless GetContext loop doesn't keep the test process alive.
        new Thread(() => Assembly.Load("RaldaVelSite").EntryPoint!.Invoke(null, new object[] { new[] { Key, site } })) { IsBackground = true }.Start();
        // Waits up to 10 seconds for the port to show as listening; the outcome isn't checked.
        SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port), 10000);
        return site;
    }

    private static string Config(string key, string site, int interval = 60) =>
        JsonSerializer.Serialize(new { api_key = key, site_url = site, interval_seconds = interval });

    private static void FirePostInitialize() => ServerApi.Hooks.GamePostInitialize.Invoke(EventArgs.Empty);

    private string Output()
    {
        // Console.SetOut installs a synchronized writer that locks on itself, so taking
        // Console.Out keeps a read from overlapping a write from a background task.
        lock (Console.Out)
        {
            return _output.ToString();
        }
    }

    private string WaitFor(string text, int from)
    {
        // Returns everything printed since from whether or not the text arrived within 30 seconds,
        // leaving a timeout to fail the caller's assertion.
        SpinWait.SpinUntil(() => Output().IndexOf(text, from) >= 0, TimeSpan.FromSeconds(30));
        return Output().Substring(from);
    }

    // A send answers from a background task.
    private string Run(string line)
    {
        // Only output after this point counts, and the wait ends at the first plugin line.
        int from = Output().Length;
        Commands.HandleCommand(TSPlayer.Server, line);
        return WaitFor("[RaldaVel]", from);
    }

    private string Send(string config)
    {
        File.WriteAllText(ConfigPath, config);
        // Reloading first makes the plugin use the file just written.
        Run("/raldavel reload");
        return Run("/raldavel send");
    }

    [Fact]
    public void StartWritesTheMissingConfigWithDefaults()
    {
        FirePostInitialize();
        // Reserializing the parsed file ignores whitespace but still needs the same property order
        // and values as Config's defaults.
        Assert.Equal(Config("your-api-key", "https://raldavel.example"), JsonSerializer.Serialize(JsonDocument.Parse(File.ReadAllText(ConfigPath))));
        Assert.Contains("[RaldaVel] Wrote " + ConfigPath, Output());
    }

    [Fact]
    public void TimedHeartbeatReachesTheSiteAbout20SecondsAfterStart()
    {
        File.WriteAllText(ConfigPath, Config(Key, Site));
        DateTime start = DateTime.Now;
        FirePostInitialize();
        Assert.Contains("heartbeat: players", WaitFor("heartbeat: players", 0));
        // The first timed heartbeat should come about 20 seconds after start; the upper bound
        // matches WaitFor's limit.
        Assert.InRange((DateTime.Now - start).TotalSeconds, 19, 30);
    }

    [Fact]
    public void SendReportsThePlayersOnlineOrWhatWentWrong()
    {
        TShock.Players[0] = new();
        TShock.Players[1] = new();
        FirePostInitialize();
        Assert.Contains("api_key is not set", Run("/raldavel send"));
        // Slots 0 and 1 are non-null, so the stub counts 2 players, and 8 is its default MaxSlots.
        // The site prints before closing the response, so its line is already captured when the
        // plugin replies.
        Assert.Contains("heartbeat: players 2, max 8", Send(Config(Key, Site)));
        Assert.Contains("[RaldaVel] sent 2/8", Output());
        Assert.Contains("RaldaVel refused the key (HTTP 401)", Send(Config("wrong-key", Site)));
        Assert.Contains("RaldaVel answered HTTP 404", Send(Config(Key, Site + "elsewhere")));
        // Nothing normally listens on loopback port 1, so the connection fails.
        Assert.Contains("[RaldaVel] error: ", Send(Config(Key, "http://127.0.0.1:1")));
    }

    [Fact]
    public void ReloadReadsTheEditedConfigAndReportsABrokenOne()
    {
        FirePostInitialize();
        File.WriteAllText(ConfigPath, Config(Key, Site, 5));
        Assert.Contains("Config reloaded.", Run("/raldavel reload"));
        // The file asks for 5 seconds, but the status is expected to show 30.
        Assert.Contains("site: " + Site + ", every 30s", Run("/raldavel status"));
        File.WriteAllText(ConfigPath, "not json");
        Assert.Contains("Could not read the config", Run("/raldavel reload"));
    }

    [Fact]
    public void StatusShowsSiteIntervalAndLastResult()
    {
        FirePostInitialize();
        Assert.Contains("site: https://raldavel.example, every 60s\n[RaldaVel] last report: no report sent yet", Run("/raldavel status"));
        Run("/raldavel send");
        Assert.Contains("last report: api_key is not set", Run("/raldavel status"));
    }

    [Fact]
    public void NoOrUnknownWordPrintsTheUsage()
    {
        Assert.Contains("[RaldaVel] /raldavel <reload|status|send>", Run("/raldavel"));
        Assert.Contains("[RaldaVel] /raldavel <reload|status|send>", Run("/raldavel help"));
    }

    [Fact]
    public void DisposeRemovesTheCommandAndTheHook()
    {
        _plugin.Dispose();
        FirePostInitialize();
        // Had the hook still been registered, firing it would have written the default config.
        Assert.False(File.Exists(ConfigPath));
        Assert.DoesNotContain(Commands.ChatCommands, c => c.Names.Contains("raldavel"));
    }
}
