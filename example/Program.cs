// The start: plays the game's part around the plug-in, on the stand-ins in stubs/, as BepInEx and the game would.
// dotnet run --project example -- host|client <BepInEx folder> [port] [map seed]
using System.Collections.Concurrent;
using System.Diagnostics;
using BepInEx;
using GameNetcodeStuff;
using Television;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Video;
using Object = UnityEngine.Object;

var folder = Path.GetFullPath(args[1]);
Paths.PluginPath = Directory.CreateDirectory(Path.Combine(folder, "plugins")).FullName;
Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(folder, "config")).FullName;
var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
network.Port = args.Length > 2 ? int.Parse(args[2]) : 7777;
// The same on host and client, as the game hands it round
var seed = args.Length > 3 ? int.Parse(args[3]) : 1234;
var game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
var skipKey = settings.playerInput.actions.AddAction("ItemSecondaryUse");
// BepInEx loads a plug-in as a component of its manager object
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
if (args[0] == "host") network.StartHost();
else network.StartClient();
var ship = LoadShip();

var lines = new BlockingCollection<string?>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) lines.Add(line.Trim());
    lines.Add(null);
}) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
var last = 0.0;
while (true)
{
    while (lines.TryTake(out var line))
        if (line == null) return;
        else
            try { Command(line); }
            catch (FormatException e) { Console.WriteLine(e.Message); }
    var now = clock.Elapsed.TotalSeconds;
    Object.RunFrame((float)(now - last));
    last = now;
    Thread.Sleep(15);
}

(TVScript Tv, InteractTrigger Trigger, PlayerControllerB Player, GameObject[] Objects) LoadShip()
{
    var round = new GameObject("StartOfRound");
    round.AddComponent<StartOfRound>().randomMapSeed = seed;
    var tvObject = new GameObject("TV");
    var tv = tvObject.AddComponent<TVScript>();
    tv.video = tvObject.AddComponent<VideoPlayer>();
    tv.tvSFX = tvObject.AddComponent<AudioSource>();
    tv.switchTVOn = new AudioClip { name = "TV switched on" };
    tv.switchTVOff = new AudioClip { name = "TV switched off" };
    // The game's own clips: blank placeholders with a name and a length
    tv.tvClips = new[] { new VideoClip { name = "Game clip 1", length = 20 }, new VideoClip { name = "Game clip 2", length = 30 } };
    tv.tvAudioClips = new[] { new AudioClip { name = "Game clip 1 sound" }, new AudioClip { name = "Game clip 2 sound" } };
    var trigger = tvObject.AddComponent<InteractTrigger>();
    trigger.hoverTip = "Switch TV : [E]";
    trigger.onInteract.AddPersistentListener(tv);
    // The local player, outside the factory and looking at the TV
    var player = new GameObject("Player").AddComponent<PlayerControllerB>();
    player.hoveringOverTrigger = trigger;
    game.localPlayerController = player;
    return (tv, trigger, player, new[] { round, tvObject, player.gameObject });
}

void Command(string line)
{
    var (tv, trigger, player, objects) = ship;
    switch (line)
    {
        case "tv": tv.TurnTVOnOff(!tv.tvOn); break;
        case "q": skipKey.Perform(); break;
        case "inside" or "outside": player.isInsideFactory = line == "inside"; break;
        case "look":
            Console.WriteLine(trigger.hoverTip);
            Console.WriteLine(tv.video.isPlaying ? $"On the TV: {tv.video.Showing} at {tv.video.time:0.0} s" : "On the TV: nothing");
            break;
        // A new lobby
        case "ship":
            foreach (var gameObject in objects) Object.Destroy(gameObject);
            ship = LoadShip();
            break;
        default:
            // As a config manager changes a setting
            var at = line.IndexOf('=');
            if (line.StartsWith("set ") && at > 4 && plugin.Config["TV", line[4..at].Trim()] is { } entry) entry.SetSerializedValue(line[(at + 1)..].Trim());
            else Console.WriteLine("Commands: tv, q, inside, outside, look, set <key>=<value>, ship");
            break;
    }
}
