// The server's part: loads RaldaVel, then runs each line of standard input as a console command.
using System;
using System.IO;
using RaldaVel;
using Terraria;
using TerrariaApi.Server;
using TShockAPI;

Directory.CreateDirectory(TShock.SavePath);
// The optional first argument fills that many player slots, which the stub counts as players
// online.
int players = args.Length > 0 ? int.Parse(args[0]) : 0;
for (int i = 0; i < players; i++)
{
    TShock.Players[i] = new();
}
using RaldaVelPlugin plugin = new(new Main());
plugin.Initialize();
ServerApi.Hooks.GamePostInitialize.Invoke(EventArgs.Empty);
string? line;
while ((line = Console.ReadLine()) != null)
{
    Commands.HandleCommand(TSPlayer.Server, line);
}
