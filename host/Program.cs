// The example that starts everything, doing the mod loader's and the game's part: it makes the game
// root with BepInEx/config, loads the plug-ins from its own folder through the chainloader stand-in
// (as the loader does from BepInEx/plugins), starts the game stand-in, then runs frames and hands
// each line of standard input to the game's console, printing the log and the console's answers.
// It ends at the end of its input.
//   dotnet run --project host               the game client (process valheim)
//   dotnet run --project host -- --server   a dedicated server (process valheim_server)
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

bool server = Array.IndexOf(args, "--server") >= 0;
string root = Path.Combine(AppContext.BaseDirectory, "game");
Paths.SetGameRoot(root, server ? "valheim_server" : "valheim");
Terminal.LineAdded += line => System.Console.WriteLine("> " + line);

Chainloader.LoadPlugins(AppContext.BaseDirectory, Paths.ProcessName);
GameWorld.Start(root, server);
for (int i = 0; i < 10; i++) Engine.Frame(0.1f);

string input;
while ((input = System.Console.ReadLine()) != null)
{
    if (input.Trim().Length > 0) global::Console.instance.TryRunCommand(input);
    Engine.Frame(0.1f);
}
GameWorld.End();
