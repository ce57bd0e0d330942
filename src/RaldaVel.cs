/*
 * Periodically posts the server's active player count and slot maximum as JSON to a configured
 * site, sending an API key in a request header. Once the game has initialized, the plugin loads
 * the JSON config file, or creates it with defaults, and starts a one-shot timer. Each timer tick
 * sends a report and then re-arms the timer. A chat command can reload the config, send a report
 * on demand, or show the status kept from the last attempt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Terraria;
using TerrariaApi.Server;
using TShockAPI;
using TShockAPI.Configuration;

namespace RaldaVel;

[ApiVersion(2, 1)]
public class RaldaVelPlugin : TerrariaPlugin
{
    /// <summary>
    /// A new config is written with this key, and SendReport treats it like a blank key and skips
    /// sending.
    /// </summary>
    private const string Placeholder = "your-api-key";

    /// <summary>
    /// A request that takes longer than 10 seconds throws, and SendReport turns that into the
    /// last-result text.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private Config _config = new();
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Holds 1 while a report is in flight, so timer reports and command reports never run at the
    /// same time.
    /// </summary>
    private int _sending;
    private string _lastResult = "no report sent yet";

    public override string Name => "RaldaVel";
    public override string Author => "RaldaVel";
    public override string Description => "Reports the number of players online to RaldaVel.";
    public override Version Version => new(1, 0, 0);
    private static string ConfigPath => Path.Combine(TShock.SavePath, "raldavel.json");

    private class Config
    {
        [JsonPropertyName("api_key")]
        public string ApiKey { get; set; } = Placeholder;

        [JsonPropertyName("site_url")]
        public string SiteUrl { get; set; } = "https://raldavel.example";

        [JsonPropertyName("interval_seconds")]
        public int IntervalSeconds { get; set; } = 60;
    }

    public RaldaVelPlugin(Main game) : base(game)
    {
    }

    public override void Initialize()
    {
        ServerApi.Hooks.GamePostInitialize.Register(this, OnPostInitialize);
        Commands.ChatCommands.Add(new Command("raldavel.admin", OnCommand, "raldavel"));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ServerApi.Hooks.GamePostInitialize.Deregister(this, OnPostInitialize);
            Commands.ChatCommands.RemoveAll(c => c.CommandDelegate == OnCommand);
            _timer?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnPostInitialize(EventArgs args)
    {
        LoadConfig();
        // The period is infinite, so the timer fires only once; Tick re-arms it after each send,
        // so waits never overlap a send.
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(20), System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void Tick()
    {
        try
        {
            SendReport().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _lastResult = "error: " + ex.Message;
        }
        finally
        {
            // The interval has a 30-second floor: a setting of 10 waits 30 seconds, and 120 waits
            // 120. This runs in finally, so a failed send still schedules the next one.
            _timer?.Change(TimeSpan.FromSeconds(Math.Max(30, _config.IntervalSeconds)), System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Returns false when reading, parsing or writing the file throws; a parse failure keeps the
    /// previous config.
    /// </summary>
    private bool LoadConfig()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                _config = new Config();
                // A missing file counts as success, but it holds the placeholder key, so no report
                // goes out until the key is set and the config is reloaded.
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(_config, JsonOptions));
                TShock.Log.ConsoleInfo("[RaldaVel] Wrote " + ConfigPath + ". Put your API key in it, then run /raldavel reload.");
                return true;
            }
            // A file holding JSON null yields the defaults, and any fields missing from the file
            // keep their defaults.
            _config = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), JsonOptions) ?? new Config();
            return true;
        }
        catch (Exception ex)
        {
            TShock.Log.ConsoleError("[RaldaVel] Could not read " + ConfigPath + ": " + ex.Message);
            return false;
        }
    }

    private async Task SendReport()
    {
        // Exchange returns the old flag; a 1 means another report is already running, so this call
        // returns and leaves _lastResult unchanged.
        if (Interlocked.Exchange(ref _sending, 1) == 1)
        {
            return;
        }
        try
        {
            if (string.IsNullOrWhiteSpace(_config.ApiKey) || _config.ApiKey == Placeholder)
            {
                _lastResult = "api_key is not set in " + ConfigPath;
                return;
            }

            int players = TShock.Utils.GetActivePlayerCount();
            // A configured slot count of 0 is reported as max 1.
            int max = Math.Max(1, TShock.Config.Settings.MaxSlots);
            string body = JsonSerializer.Serialize(new { players, max });
            string site = _config.SiteUrl.TrimEnd('/');

            using var req = new HttpRequestMessage(HttpMethod.Post, site + "/api/v1/heartbeat");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Add("X-Api-Key", _config.ApiKey);
            req.Headers.UserAgent.ParseAdd("RaldaVel-TShock/1.0");

            using HttpResponseMessage res = await Http.SendAsync(req).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
            {
                _lastResult = "sent " + players + "/" + max;
            }
            else if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                _lastResult = "RaldaVel refused the key (HTTP 401): check api_key";
            }
            else
            {
                _lastResult = "RaldaVel answered HTTP " + (int)res.StatusCode;
            }
        }
        catch (Exception ex)
        {
            _lastResult = "error: " + ex.Message;
        }
        finally
        {
            // Clearing the flag in finally means an early return or an exception cannot block
            // later sends.
            Interlocked.Exchange(ref _sending, 0);
        }
    }

    private void OnCommand(CommandArgs args)
    {
        string sub = args.Parameters.Count > 0 ? args.Parameters[0].ToLowerInvariant() : "";
        switch (sub)
        {
            case "reload":
                if (LoadConfig())
                {
                    args.Player.SendSuccessMessage("[RaldaVel] Config reloaded.");
                }
                else
                {
                    args.Player.SendErrorMessage("[RaldaVel] Could not read the config, see the console.");
                }
                break;
            case "send":
                // The reply shows _lastResult, which may come from another report if one was
                // already in flight.
                Task.Run(async () =>
                {
                    await SendReport().ConfigureAwait(false);
                    args.Player.SendInfoMessage("[RaldaVel] " + _lastResult);
                });
                break;
            case "status":
                // Shows the interval after the 30-second floor, not the raw config value.
                args.Player.SendInfoMessage("[RaldaVel] site: " + _config.SiteUrl + ", every " + Math.Max(30, _config.IntervalSeconds) + "s");
                args.Player.SendInfoMessage("[RaldaVel] last report: " + _lastResult);
                break;
            default:
                args.Player.SendInfoMessage("[RaldaVel] /raldavel <reload|status|send>");
                break;
        }
    }
}
