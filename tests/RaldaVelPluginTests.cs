using System;
using System.IO;
using System.Text.Json;
using Terraria;
using TerrariaApi.Server;
using TShockAPI;
using Xunit;

namespace RaldaVel.Tests;

// The stand-ins' statics are shared: all tests stay in this one class, run one at a time.
public class RaldaVelPluginTests : IDisposable
{
    private readonly StringWriter _output = new();
    private readonly RaldaVelPlugin _plugin = new(new Main());

    public RaldaVelPluginTests()
    {
        TShock.SavePath = Directory.CreateTempSubdirectory().FullName;
        Console.SetOut(_output);
        _plugin.Initialize();
    }

    private static string ConfigPath => Path.Combine(TShock.SavePath, "raldavel.json");

    public void Dispose() => _plugin.Dispose();

    private static string Config(string key, string site, int interval = 60) =>
        JsonSerializer.Serialize(new { api_key = key, site_url = site, interval_seconds = interval });

    private static void FirePostInitialize() => ServerApi.Hooks.GamePostInitialize.Invoke(EventArgs.Empty);

    private string Output()
    {
        lock (Console.Out)
        {
            return _output.ToString();
        }
    }

    [Fact]
    public void StartWritesTheMissingConfigWithDefaults()
    {
        FirePostInitialize();
        Assert.Equal(Config("your-api-key", "https://raldavel.example"), JsonSerializer.Serialize(JsonDocument.Parse(File.ReadAllText(ConfigPath))));
        Assert.Contains("[RaldaVel] Wrote " + ConfigPath, Output());
    }
}
