/*
 * Replaces the game's TV playback with video files found under the plugins folder, measuring each
 * file's length in a hidden video player before anything plays. Hooks on the TV's Update,
 * TurnTVOnOff and TVFinishedClip, and on the ship's Start, all lead into Play, which builds a
 * schedule from the game's clips and the measured videos, optionally shuffled by the map seed. The
 * schedule plays either as one channel located by the server's clock plus a shared offset, or one
 * video after another. The host sends its offset and schedule to clients in a named message: on
 * request, on skip, on a setting change, after measuring, and every five seconds while a TV is on.
 * Clients adopt them and restart when they differ or drift
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConfigSync;
using MonoMod.RuntimeDetour;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Video;

namespace Television
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency("tech.altevel.mortar.ConfigSync", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("Lethal Company.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; everything else logs through it
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;
        /// <summary>
        /// Its count is the guard that makes TakeOver hook the TV's methods only once
        /// </summary>
        static readonly List<Hook> hooks = new();
        /// <summary>
        /// Full paths sorted by file name; lengths is indexed in step with this array
        /// </summary>
        static string[] videos = System.Array.Empty<string>();
        /// <summary>
        /// Lengths kept by full path across reloads, so Measure skips files it has already measured
        /// </summary>
        static readonly Dictionary<string, double> known = new();
        /// <summary>
        /// These three are shared with the host's values, and a change to any of them replays the
        /// TVs here through resync in Awake
        /// </summary>
        static SyncedEntry<bool> channel = null!;
        static SyncedEntry<bool> mixGame = null!;
        static SyncedEntry<bool> shuffle = null!;
        // Which video comes next, when not acting as a channel
        static readonly Dictionary<TVScript, int> nextShow = new();
        /// <summary>
        /// Runs AfterDark waits and the periodic host correction; it lives on a holder kept across
        /// scenes
        /// </summary>
        static Runner runner = null!;
        /// <summary>
        /// Caches each TV's interact trigger, found once by scanning the scene
        /// </summary>
        static readonly Dictionary<TVScript, InteractTrigger> triggers = new();
        /// <summary>
        /// The trigger's original text, so each Hover call rebuilds from it instead of appending
        /// again
        /// </summary>
        static readonly Dictionary<InteractTrigger, string> hoverTips = new();
        // How long each video is, measured by preparing it in a hidden video player
        static double[]? lengths;
        /// <summary>
        /// Seconds of unscaled time one video may take to prepare before it counts as length 0 and
        /// is skipped
        /// </summary>
        const float MeasureTimeout = 10f;

        /// <summary>
        /// One entry in a schedule: either a pack video by URL, or a game clip with its separate
        /// sound
        /// </summary>
        sealed class Show
        {
            public Show(string? url, VideoClip? clip, AudioClip? audio, double length) => (Url, Clip, Audio, Length) = (url, clip, audio, length);
            // Packs' videos, which one video player plays, or the TV's own clips and their sound
            public string? Url { get; }
            public VideoClip? Clip { get; }
            public AudioClip? Audio { get; }
            public double Length { get; }
            /// <summary>
            /// Shown in the hover tip: a pack video at a path ending in clip.mp4 is named clip
            /// </summary>
            public string Name => Url != null ? Path.GetFileNameWithoutExtension(Url)! : Clip!.name;
            // Which one this is by its file name, whichever pack holds it
            public string Key => Url != null ? Path.GetFileName(Url)! : "game:" + Clip!.name;
        }

        /// <summary>
        /// The same name is used to register the handler and to send, so host and clients meet on
        /// it
        /// </summary>
        const string Message = MyPluginInfo.PLUGIN_GUID;
        /// <summary>
        /// The first byte of every message: a client asks for the state, a client asks for a skip,
        /// or the host sends its state
        /// </summary>
        const byte Ask = 0;
        const byte Skip = 1;
        const byte State = 2;
        static double offset; // Seconds added to the server's clock, moved on by skipping
        /// <summary>
        /// ShipLoaded runs at each ship start; this keeps the skip key handler from being added
        /// more than once
        /// </summary>
        static bool listening;
        /// <summary>
        /// On a client, the host's last key and length list; null when none or empty, so Play falls
        /// back to the local schedule
        /// </summary>
        static List<(string Key, double Length)>? hostSchedule;
        /// <summary>
        /// Key of what this machine is showing, set by PlayShow and Dark and compared with the
        /// host's in OutOfStep
        /// </summary>
        static string? playingKey;
        /// <summary>
        /// Raised by every PlayShow and Dark, so a pending AfterDark wait sees a newer value and
        /// doesn't restart playback
        /// </summary>
        static int darkToken;
        // How long to wait between the host's corrections
        const float SyncEvery = 5f;
        /// <summary>
        /// Seconds a client's video time may differ from the host's position before it restarts
        /// </summary>
        const double Drift = 1.5;
        /// <summary>
        /// Empty component that only runs the Measure coroutine on a holder destroyed when it ends
        /// </summary>
        sealed class Measurer : MonoBehaviour { }
        sealed class Runner : MonoBehaviour
        {
            float untilSync = SyncEvery;

            /// <summary>
            /// Counts unscaled time so slowed or paused game time doesn't stretch the interval.
            /// Only a server sends, and only with another client connected, since the connected ids
            /// include the host's own
            /// </summary>
            void Update()
            {
                untilSync -= Time.unscaledDeltaTime;
                if (untilSync > 0) return;
                untilSync = SyncEvery;
                var manager = NetworkManager.Singleton;
                if (manager != null && manager.IsServer && manager.CustomMessagingManager != null && manager.ConnectedClientsIds.Count > 1
                    && Object.FindObjectOfType<TVScript>() is { tvOn: true }) SendStateToAll();
            }
        }

        void Awake()
        {
            Log = Logger;
            videos = Videos();
            Log.LogInfo($"{MyPluginInfo.PLUGIN_NAME} {MyPluginInfo.PLUGIN_VERSION} found {videos.Length} videos");
            var sync = SyncedConfig.For(this);
            channel = sync.Share(Config.Bind("TV", "Channel", true, "Play the videos as one channel on the lobby's clock, so everyone sees the same moment. Off starts a video from its beginning each time the TV comes on."), Sync.Host);
            mixGame = sync.Share(Config.Bind("TV", "Include game clips", false, "Keep the TV's own clips in the schedule with the packs' videos."), Sync.Host);
            shuffle = sync.Share(Config.Bind("TV", "Shuffle", true, "Play the videos in an order picked from the lobby's seed instead of by file name."), Sync.Host);
            // Replays each TV that is showing and, on the host, rebroadcasts, since any of the
            // three settings changes the schedule
            void resync()
            {
                foreach (var tv in Object.FindObjectsOfType<TVScript>()) if (tv.wasTvOnLastFrame) Play(tv);
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && NetworkManager.Singleton.CustomMessagingManager != null) SendStateToAll();
            }
            channel.Changed += resync;
            mixGame.Changed += resync;
            shuffle.Changed += resync;
            var holder = new GameObject("Television");
            DontDestroyOnLoad(holder);
            // Stays across scenes and out of the hierarchy
            holder.hideFlags = HideFlags.HideAndDontSave;
            runner = holder.AddComponent<Runner>();
            // Reload is passed here with the plugins path, so changed files can bring new videos
            // in while the game runs
            Watch.Start(holder, Reload, new[] { Paths.PluginPath });
            // With no videos now, the TV is left to the game until a Reload finds some
            if (videos.Length > 0) TakeOver();
        }

        // Every video in a tv folder inside a folder called mortar, or in a folder called Television Videos, anywhere under the plugins
        static string[] Videos()
        {
            // Files sharing a file name keep only the first found, so a video in two packs appears
            // once. The ordinal sort by name gives the same order on every machine that has the
            // same files
            return Directory.GetDirectories(Paths.PluginPath, "mortar", SearchOption.AllDirectories)
                            .Select(dir => Path.Combine(dir, "tv"))
                            .Where(Directory.Exists)
                            .Concat(Directory.GetDirectories(Paths.PluginPath, "Television Videos", SearchOption.AllDirectories))
                            .SelectMany(Directory.GetFiles)
                            .Where(IsVideo)
                            .GroupBy(f => Path.GetFileName(f)!)
                            .Select(g => g.First())
                            .OrderBy(f => Path.GetFileName(f)!, System.StringComparer.Ordinal)
                            .ToArray();
        }

        /// <summary>
        /// Case is ignored, so CLIP.MP4 counts; only .mp4 and .webm files are taken
        /// </summary>
        static bool IsVideo(string file) => file.EndsWith(".mp4", System.StringComparison.OrdinalIgnoreCase) || file.EndsWith(".webm", System.StringComparison.OrdinalIgnoreCase);

        // Hooks the TV once, when there are videos to play
        static void TakeOver()
        {
            if (hooks.Count > 0) return;
            // The Update, TurnOnOff and Finished replacements never call orig, so the game's own
            // TV logic for these doesn't run
            hooks.Add(new Hook(typeof(TVScript).GetMethod("Update", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)!, (System.Action<System.Action<TVScript>, TVScript>)Update));
            hooks.Add(new Hook(typeof(TVScript).GetMethod("TurnTVOnOff")!, (System.Action<System.Action<TVScript, bool>, TVScript, bool>)TurnOnOff));
            hooks.Add(new Hook(typeof(TVScript).GetMethod("TVFinishedClip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)!, (System.Action<System.Action<TVScript, VideoPlayer>, TVScript, VideoPlayer>)Finished));
            // Ship start is where session state resets and the message handler is registered
            hooks.Add(new Hook(typeof(StartOfRound).GetMethod("Start", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)!, (System.Action<System.Action<StartOfRound>, StartOfRound>)ShipLoaded));
            StartMeasure();
        }

        /// <summary>
        /// True while a Measure coroutine runs; measureRound rises on each Reload so a run begun
        /// earlier discards its result
        /// </summary>
        static bool measuring;
        static int measureRound;

        static void Reload(IReadOnlyCollection<string> changed)
        {
            // A changed path without an extension, such as a folder, also counts as a video change
            if (!changed.Any(f => IsVideo(f) || Path.GetExtension(f) == "")) return;
            // What didn't change keeps its measured length
            if (lengths != null) for (var i = 0; i < videos.Length; i++) if (!changed.Contains(videos[i])) known[videos[i]] = lengths[i];
            // Changed files lose their stored length so they are measured again
            foreach (var name in changed) known.Remove(name);
            videos = Videos();
            Log.LogInfo($"Found {videos.Length} videos");
            // Dropping lengths makes Play wait for the new measurement, and clearing measuring
            // lets StartMeasure begin one even while the stale run finishes
            lengths = null;
            measuring = false;
            measureRound++;
            if (videos.Length > 0)
            {
                TakeOver();
                StartMeasure();
            }
        }

        static void ShipLoaded(System.Action<StartOfRound> orig, StartOfRound self)
        {
            // The original Start runs first, then everything tied to the last session is reset
            orig(self);
            offset = 0;
            hostSchedule = null;
            playingKey = null;
            nextShow.Clear();
            triggers.Clear();
            hoverTips.Clear();
            var manager = NetworkManager.Singleton;
            // Without custom messaging nothing is registered, and the TV plays from local state
            // alone
            if (manager?.CustomMessagingManager == null) return;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Message, Received);
            if (!manager.IsServer) Send(NetworkManager.ServerClientId, Ask);
            if (!listening)
            {
                IngamePlayerSettings.Instance.playerInput.actions.FindAction("ItemSecondaryUse").performed += Pressed;
                listening = true;
            }
        }

        // The secondary use key on a TV that's on skips to the next video, which the host decides
        static void Pressed(InputAction.CallbackContext context)
        {
            var player = GameNetworkManager.Instance?.localPlayerController;
            // Ignored while typing in chat, in the terminal, or not looking at any trigger
            if (player == null || player.isTypingChat || player.inTerminalMenu || player.hoveringOverTrigger == null) return;
            var tv = TvOf(player.hoveringOverTrigger);
            if (tv == null || !tv.tvOn) return;
            // The host moves the channel itself; a client only asks, and the host's answer moves
            // everyone
            if (NetworkManager.Singleton.IsServer) SkipAhead(tv);
            else Send(NetworkManager.ServerClientId, Skip);
        }

        static TVScript? TvOf(InteractTrigger trigger)
        {
            // A trigger belongs to a TV when that TV is a persistent target of its onInteract
            // event; otherwise null
            for (var i = 0; i < trigger.onInteract.GetPersistentEventCount(); i++) if (trigger.onInteract.GetPersistentTarget(i) is TVScript tv) return tv;
            return null;
        }

        // Moves the channel's clock on to the start of the next video, tells everyone, and restarts playback if the TV is on
        static void SkipAhead(TVScript tv)
        {
            var schedule = lengths == null ? new List<Show>() : Schedule(tv);
            if (schedule.Count == 0) return;
            if (channel.Value)
            {
                // Example with lengths 30, 60 and 20 (total 110) and server time 250 with offset
                // 0: now is 30, the loop passes the first video and stops at i 1 with now 0, so
                // offset becomes 60.05 and the clock lands 0.05 seconds into the third video. The
                // extra 0.05 keeps rounding from landing back on the boundary
                var now = (NetworkManager.Singleton.ServerTime.Time + offset) % schedule.Sum(s => s.Length);
                int i;
                for (i = 0; i < schedule.Count - 1 && now >= schedule[i].Length; now -= schedule[i].Length, i++) { }
                offset += schedule[i].Length - now + 0.05;
            }
            // Off the channel the clock means nothing, so the advance flag tells each client to
            // step to its own next video
            SendStateToAll(!channel.Value);
            if (tv.wasTvOnLastFrame) Play(tv);
        }

        static void Send(ulong to, byte kind, bool advance = false)
        {
            // The writer starts at 64 bytes and can grow to 65536 for a long schedule
            using var message = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, 65536);
            message.WriteValueSafe(kind);
            message.WriteValueSafe(offset);
            // Whether the receiver should move on to its next video
            message.WriteValueSafe(advance);
            var tv = Object.FindObjectOfType<TVScript>();
            // Only State carries a schedule, and only once lengths are known; otherwise the count
            // is 0
            var schedule = kind == State && tv != null && lengths != null ? Schedule(tv) : new List<Show>();
            message.WriteValueSafe(schedule.Count);
            foreach (var show in schedule)
            {
                // False writes two-byte characters, matching the false the reader passes
                message.WriteValueSafe(show.Key, false);
                message.WriteValueSafe(show.Length);
            }
            // Reliable, sequenced and fragmented, so a schedule larger than one packet still
            // arrives whole and in order
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(Message, to, message, NetworkDelivery.ReliableFragmentedSequenced);
        }

        // The host's state to every client
        static void SendStateToAll(bool advance = false)
        {
            var manager = NetworkManager.Singleton;
            foreach (var id in manager.ConnectedClientsIds) if (id != NetworkManager.ServerClientId) Send(id, State, advance);
        }

        /// <summary>
        /// Both sides read the header first; the host ignores the client's offset and only answers
        /// Ask with its state or carries out Skip on a TV that is on
        /// </summary>
        static void Received(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out double theirOffset);
            reader.ReadValueSafe(out bool advance);
            var tv = Object.FindObjectOfType<TVScript>();
            if (NetworkManager.Singleton.IsServer)
            {
                if (kind == Ask) Send(sender, State);
                else if (kind == Skip && tv != null && tv.tvOn) SkipAhead(tv);
                return;
            }
            reader.ReadValueSafe(out int count);
            var schedule = new List<(string, double)>(count);
            for (var i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out string key, false);
                reader.ReadValueSafe(out double length);
                schedule.Add((key, length));
            }
            // Compared before overwriting, so a new offset or a different schedule from the host
            // forces a restart below
            var moved = theirOffset != offset || hostSchedule == null || !schedule.SequenceEqual(hostSchedule);
            offset = theirOffset;
            // An empty schedule is stored as null, so Play uses the local schedule instead
            hostSchedule = schedule.Count > 0 ? schedule : null;
            // Only to a TV already on here
            if (tv == null || !tv.wasTvOnLastFrame) return;
            // Restart when told to move on, or when the channel changed or drifted
            if (advance || (channel.Value && (moved || OutOfStep(tv)))) Play(tv);
        }

        // On another video than the host's, or too far from the host's moment in it
        static bool OutOfStep(TVScript tv)
        {
            if (hostSchedule == null) return false;
            // Example: host lengths 30 and 60 with server time plus offset at 100 give index 0 at
            // 10 seconds; a client showing another key, or playing at 12.5, is out of step
            var (index, position) = Locate(hostSchedule.Select(s => s.Length).ToList());
            return hostSchedule[index].Key != playingKey || (tv.video.isPlaying && System.Math.Abs(tv.video.time - position) > Drift);
        }

        /// <summary>
        /// The loop subtracts each length while the remainder reaches it, and the last index takes
        /// whatever is left. Callers pass non-empty lists: hostSchedule is null rather than empty,
        /// and Play returns on an empty schedule first
        /// </summary>
        static (int Index, double Position) Locate(List<double> lengths)
        {
            var now = (NetworkManager.Singleton.ServerTime.Time + offset) % lengths.Sum();
            int i;
            for (i = 0; i < lengths.Count - 1 && now >= lengths[i]; now -= lengths[i], i++) { }
            return (i, now);
        }

        // The video's name and the skip key go under the TV's prompt
        static void Hover(TVScript tv, string? name)
        {
            // The original tip is stored the first time a TV's trigger is found, so later calls
            // swap the text instead of stacking lines
            if (!triggers.TryGetValue(tv, out var trigger))
            {
                trigger = Object.FindObjectsOfType<InteractTrigger>().FirstOrDefault(t => TvOf(t) == tv);
                if (trigger == null) return;
                triggers[tv] = trigger;
                hoverTips[trigger] = trigger.hoverTip;
            }
            var tip = hoverTips[trigger];
            trigger.hoverTip = name == null ? tip : tip + "\nNext channel : [Q]\n" + name;
        }

        static void StartMeasure()
        {
            // At most one run is started through here, and none once lengths exist; Measure calls
            // Play itself when done
            if (measuring || lengths != null) return;
            measuring = true;
            var holder = new GameObject("Television lengths");
            DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
            holder.AddComponent<Measurer>().StartCoroutine(Measure(holder, measureRound));
        }

        static void Update(System.Action<TVScript> orig, TVScript self)
        {
            var manager = GameNetworkManager.Instance;
            // Nothing is done before a local player exists or while the network is shutting down
            if (manager == null || manager.localPlayerController == null || NetworkManager.Singleton == null || NetworkManager.Singleton.ShutdownInProgress) return;
            // The screen shows only when the TV is on and the local player is outside the factory;
            // work happens only when that changes
            var wanted = self.tvOn && !manager.localPlayerController.isInsideFactory;
            if (wanted == self.wasTvOnLastFrame) return;
            self.wasTvOnLastFrame = wanted;
            self.SetTVScreenMaterial(wanted);
            if (wanted) Play(self);
            else
            {
                self.video.Stop();
                StopGameAudio(self);
                Hover(self, null);
            }
        }

        // Only the state and the switch sound; playback follows in Update
        static void TurnOnOff(System.Action<TVScript, bool> orig, TVScript self, bool on)
        {
            self.tvOn = on;
            var clip = on ? self.switchTVOn : self.switchTVOff;
            self.tvSFX.PlayOneShot(clip);
            // The switch sound also goes out through the walkie-talkies
            WalkieTalkie.TransmitOneShotAudio(self.tvSFX, clip, 1);
        }

        // When a video ends, whatever comes next plays
        static void Finished(System.Action<TVScript, VideoPlayer> orig, TVScript self, VideoPlayer source)
        {
            // On a channel Play finds the clock's current video again; otherwise it takes the next
            // index
            if (self.wasTvOnLastFrame) Play(self);
        }

        // A client on a channel follows the host's schedule; otherwise the own schedule plays, on the clock or one after another
        static void Play(TVScript tv)
        {
            // Playback waits for measuring; Measure calls Play on a TV showing once lengths are
            // set
            if (lengths == null)
            {
                StartMeasure();
                return;
            }
            var schedule = Schedule(tv);
            // A client on a channel follows the host's list even if its own files differ; a video
            // missing here goes dark for the seconds left in it
            if (channel.Value && hostSchedule != null && !NetworkManager.Singleton.IsServer)
            {
                var (index, position) = Locate(hostSchedule.Select(s => s.Length).ToList());
                var (key, length) = hostSchedule[index];
                var show = AllShows(tv).FirstOrDefault(s => s.Key == key);
                if (show != null) PlayShow(tv, show, position);
                else Dark(tv, key, length - position);
                return;
            }
            if (schedule.Count == 0) return;
            if (channel.Value)
            {
                var (index, position) = Locate(schedule.Select(s => s.Length).ToList());
                PlayShow(tv, schedule[index], position);
                return;
            }
            // Each TV keeps its own position. The modulo covers a schedule that shrank after a
            // reload: with 3 shows and next at 3, index 0 plays
            nextShow.TryGetValue(tv, out var next);
            next %= schedule.Count;
            nextShow[tv] = next + 1;
            PlayShow(tv, schedule[next], 0);
        }

        // A video the host plays that isn't here: the screen stays dark until it would have ended
        static void Dark(TVScript tv, string key, double seconds)
        {
            tv.video.Stop();
            StopGameAudio(tv);
            tv.SetTVScreenMaterial(false);
            Hover(tv, null);
            playingKey = key;
            // The token ties this wait to this call, so any later PlayShow or Dark cancels it
            runner.StartCoroutine(AfterDark(tv, ++darkToken, (float)seconds));
        }

        static IEnumerator AfterDark(TVScript tv, int token, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // Stale if something newer played, the TV is gone, or it isn't showing any more
            if (token != darkToken || tv == null || !tv.wasTvOnLastFrame) yield break;
            Play(tv);
        }

        // The game's own clips first, then the packs', each only once a player said it plays
        static IEnumerable<Show> AllShows(TVScript tv)
        {
            // Used to find the host's key even when the local schedule leaves game clips out; game
            // clips and their sounds are paired by index
            for (var i = 0; i < tv.tvClips.Length; i++) yield return new Show(null, tv.tvClips[i], tv.tvAudioClips[i], tv.tvClips[i].length);
            for (var i = 0; i < videos.Length; i++) if (lengths![i] > 0) yield return new Show(videos[i], null, null, lengths![i]);
        }

        // Both the host and anyone catching up to it have to say what was on from this, or they'd be out of step
        static List<Show> Schedule(TVScript tv)
        {
            var shows = new List<Show>();
            // Game clips join when asked for, or when no pack video could be measured, so the TV
            // never goes without anything to play
            if (mixGame.Value || lengths!.All(length => length <= 0))
                for (var i = 0; i < tv.tvClips.Length; i++) shows.Add(new Show(null, tv.tvClips[i], tv.tvAudioClips[i], tv.tvClips[i].length));
            for (var i = 0; i < videos.Length; i++) if (lengths![i] > 0) shows.Add(new Show(videos[i], null, null, lengths![i]));
            if (shuffle.Value && StartOfRound.Instance != null)
            {
                // Every machine seeds with the same map seed, so on the same list and runtime the
                // shuffled order matches the host's
                var random = new System.Random(StartOfRound.Instance.randomMapSeed);
                shows = shows.OrderBy(_ => random.Next()).ToList();
            }
            return shows;
        }

        static void PlayShow(TVScript tv, Show show, double at)
        {
            var player = tv.video;
            // Cancels any pending AfterDark wait
            darkToken++;
            playingKey = show.Key;
            tv.SetTVScreenMaterial(true);
            player.Stop();
            StopGameAudio(tv);
            // A game clip plays muted, with its sound started separately at the same moment on the
            // TV's source
            if (show.Clip != null)
            {
                // Their own clip and sound, rather than one that only starts from the beginning
                player.source = VideoSource.VideoClip;
                player.clip = show.Clip;
                player.audioOutputMode = VideoAudioOutputMode.None;
                tv.tvSFX.clip = show.Audio;
                tv.tvSFX.time = (float)at;
                tv.tvSFX.Play();
            }
            else
            {
                // A pack video's sound is routed through the player's first audio track
                player.audioOutputMode = VideoAudioOutputMode.AudioSource;
                player.controlledAudioTrackCount = 1;
                player.EnableAudioTrack(0, true);
                // The TV's own source, so it stops when the TV does and follows its falloff
                player.SetTargetAudioSource(0, tv.tvSFX);
                player.source = VideoSource.Url;
                // A file URI for the video's path
                player.url = new System.Uri(show.Url!).AbsoluteUri;
            }
            player.isLooping = false;
            // The start point is set for both kinds before playing, so channel playback starts
            // mid-video
            player.time = at;
            player.Play();
            Hover(tv, show.Name);
        }

        // Stops the game clip's sound, if one is set
        static void StopGameAudio(TVScript tv)
        {
            if (tv.tvSFX.clip != null)
            {
                tv.tvSFX.Stop();
                // Clearing the clip tells later calls there is no game sound left to stop
                tv.tvSFX.clip = null;
            }
        }

        // Measures each video's length by preparing it in a hidden player, one at a time
        static IEnumerator Measure(GameObject holder, int round)
        {
            // The probe never plays and outputs no sound; it only prepares each file to read its
            // length
            var probe = holder.AddComponent<VideoPlayer>();
            probe.playOnAwake = false;
            probe.audioOutputMode = VideoAudioOutputMode.None;
            probe.source = VideoSource.Url;
            var failed = false;
            // Set by the player's error event, which ends the wait for the current file early
            probe.errorReceived += (_, _) => failed = true;
            // A snapshot, so a Reload that replaces the array can't shift indexes during the run
            var list = videos;
            var measured = new double[list.Length];
            for (var i = 0; i < list.Length; i++)
            {
                if (known.TryGetValue(list[i], out var seconds)) { measured[i] = seconds; continue; }
                failed = false;
                probe.url = new System.Uri(list[i]).AbsoluteUri;
                probe.Prepare();
                var waited = 0f;
                while (!probe.isPrepared && !failed && waited < MeasureTimeout)
                {
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                // Failures and timeouts give 0, and Schedule and AllShows leave out lengths of 0
                // or less
                measured[i] = probe.isPrepared ? probe.length : 0;
                if (measured[i] <= 0) Log.LogWarning($"{list[i]} can't play here, so it's skipped");
            }
            // Destroying the holder also removes the probe
            Destroy(holder);
            // A reload while this ran makes the result stale
            if (round != measureRound) yield break;
            lengths = measured;
            var tv = Object.FindObjectOfType<TVScript>();
            // A TV already showing switches to the new schedule at once
            if (tv != null && tv.wasTvOnLastFrame) Play(tv);
            // Tells the clients the new schedule
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && NetworkManager.Singleton.CustomMessagingManager != null) SendStateToAll();
        }
    }
}
