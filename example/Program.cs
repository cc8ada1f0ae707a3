// The start: does the host program's part. `host PORT` or `join PORT`, and `--no-mod` for a game
// without the plugin; the working directory is the game folder. Each line of standard input is
// `chat TEXT`, `items`, `quit`, or a line typed at the terminal.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using CymeLia;
using Unity.Netcode;
using UnityEngine;

var port = int.Parse(args[1]);
var network = new NetworkManager();
if (args[0] == "host") network.StartHost(port);
else network.StartClient(port);
Console.WriteLine(network.IsServer ? $"Hosting on 127.0.0.1:{network.Port}" : $"Joined 127.0.0.1:{port} as client {network.LocalClientId}");
World.Build();
// As the loader does: the plugin becomes a component of its manager object, which runs Awake.
if (!args.Contains("--no-mod")) new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var input = new BlockingCollection<string>();
new Thread(() =>
{
    for (var line = Console.ReadLine(); line != null; line = Console.ReadLine()) input.Add(line);
    input.CompleteAdding();
}) { IsBackground = true }.Start();

while (!input.IsCompleted)
{
    Engine.Frame();
    if (input.TryTake(out var line))
    {
        if (line.Trim() == "quit") break;
        World.Input(line.Trim());
    }
    Thread.Sleep(16);
}
