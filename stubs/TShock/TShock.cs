// Stand-in for the TShock server API, which no registry here serves: what RaldaVel calls and what drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using Terraria;
using TShockAPI.Configuration;

namespace Terraria
{
    public class Main
    {
    }
}

namespace TerrariaApi.Server
{
    public class ApiVersionAttribute : Attribute
    {
        public ApiVersionAttribute(int major, int minor)
        {
        }
    }

    public abstract class TerrariaPlugin : IDisposable
    {
        protected TerrariaPlugin(Main game)
        {
        }

        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract string Description { get; }
        public abstract Version Version { get; }

        public abstract void Initialize();

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }

    public class HandlerCollection
    {
        private Action<EventArgs>? _handlers;

        public void Register(TerrariaPlugin plugin, Action<EventArgs> handler) => _handlers += handler;

        public void Deregister(TerrariaPlugin plugin, Action<EventArgs> handler) => _handlers -= handler;

        public void Invoke(EventArgs args) => _handlers?.Invoke(args);
    }

    public static class ServerApi
    {
        public static class Hooks
        {
            public static readonly HandlerCollection GamePostInitialize = new();
        }
    }
}

namespace TShockAPI.Configuration
{
    public class TShockSettings
    {
        public int MaxSlots = 8;
    }

    public class TShockConfig
    {
        public TShockSettings Settings = new();
    }
}

namespace TShockAPI
{
    public static class TShock
    {
        public static string SavePath = "tshock";
        public static readonly TSPlayer?[] Players = new TSPlayer?[255];
        public static readonly Logger Log = new();
        public static readonly Utils Utils = new();
        public static readonly TShockConfig Config = new();
    }

    public class Logger
    {
        /// <summary>
        /// Only prints to the console; TShock's logger also writes its log file.
        /// </summary>
        public void ConsoleInfo(string message) => Console.WriteLine(message);

        public void ConsoleError(string message) => Console.WriteLine(message);
    }

    public class Utils
    {
        /// <summary>
        /// Counts every non-null slot, whereas TShock also requires the player to be active.
        /// </summary>
        public int GetActivePlayerCount() => TShock.Players.Count(p => p != null);
    }

    public class TSPlayer
    {
        public static readonly TSPlayer Server = new();

        public void SendSuccessMessage(string message) => Console.WriteLine(message);

        public void SendErrorMessage(string message) => Console.WriteLine(message);

        public void SendInfoMessage(string message) => Console.WriteLine(message);
    }

    public record CommandArgs(TSPlayer Player, List<string> Parameters);

    public record Command(string Permission, Action<CommandArgs> CommandDelegate, params string[] Names);

    public static class Commands
    {
        public static readonly List<Command> ChatCommands = new();

        public static void HandleCommand(TSPlayer player, string text)
        {
            List<string> words = text.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Picks the command by its first word and never checks Permission, unlike TShock,
            // which refuses a player lacking it; quoted arguments aren't grouped either.
            Command? command = ChatCommands.Find(c => words.Count > 0 && c.Names.Contains(words[0]));
            if (command == null)
            {
                player.SendErrorMessage("Invalid command entered. Type /help for a list of valid commands.");
                return;
            }
            command.CommandDelegate(new CommandArgs(player, words.GetRange(1, words.Count - 1)));
        }
    }
}
