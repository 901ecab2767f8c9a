using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZalraLor
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.caltaro.mod";
        public const string Name = "CaltaRo Mod";
        public const string Version = "0.1.3";

        internal static Plugin Instance;

        // Who is here, checked every two seconds. Joins and leaves are found
        // this way.
        private const float CheckPlayersEverySeconds = 2f;

        // Chat is held back for a few seconds and sent together, so a burst of
        // messages is one report rather than twenty.
        private const float ChatFlushSeconds = 3f;

        // The list of mods and the world settings only change when the server
        // does: restarted or newly set up. CaltaRo keeps the last values, so
        // they're sent once, then rarely.
        private const float FullDetailsEverySeconds = 600f;

        // While no key is set, say once that this server runs the mod. Only the
        // name, port, world and how many are on, which people can see and connect
        // to anyway. Slow, so it isn't a ping, and never repeated once a key works.
        private const float HelloEverySeconds = 600f;

        // The first hello waits a minute, to give the server time to decide its name.
        private const float FirstHelloAfterSeconds = 60f;

        // If the server is cut off for a while, don't hold everyone's chat forever.
        private const int MaxQueuedChat = 200;

        // The longest chat line sent; anything longer is cut.
        private const int MaxText = 500;

        // How long the same line from the same player is dropped for.
        private const float ChatDedupeSeconds = 3f;

        private readonly List<Dictionary<string, object>> chatQueue = new List<Dictionary<string, object>>();
        private float firstQueuedAt = -1f;
        private float lastReportAt = -1000f;     // starts overdue, so the first goes now
        private float lastFailAt = -1000f;
        private float lastFullDetailsAt = -10000f;

        private readonly Dictionary<long, Seen> seen = new Dictionary<long, Seen>();

        /// <summary>
        /// One per online peer uid, from first sight until they're gone from the peer list.
        /// </summary>
        private class Seen
        {
            public string Name;
            public string UserId;
            public bool ArrivalShoutSkipped;
            public float SpawnedAt = -1f;   // when their character first existed
        }

        // What was just said, with a reference to its queued entry.
        private readonly Dictionary<string, Recent> recentChat = new Dictionary<string, Recent>();

        private class Recent
        {
            public string Text;
            public float At;
            public Dictionary<string, object> Entry;
        }

        // Boss keys, shown by their English names as you'd say them.
        private static readonly Dictionary<string, string> BossNames =
            new Dictionary<string, string>
            {
                { "defeated_eikthyr", "Eikthyr" },
                { "defeated_gdking", "The Elder" },
                { "defeated_bonemass", "Bonemass" },
                { "defeated_dragon", "Moder" },
                { "defeated_goblinking", "Yagluth" },
                { "defeated_queen", "The Queen" },
                { "defeated_fader", "Fader" },
            };

        // One shared client for every request.
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        // If the report isn't landing, try the next one later: doubling, a minute at
        // most, and quicker back once one gets through.
        private int failuresInARow;
        private bool loggedFirstChat;

        // Each slider of the world settings, with the name of each of its levels and
        // the world keys that level sets.
        private static readonly (string Category, (string Name, string[] Settings)[] Levels)[]
            Sliders = new (string, (string, string[])[])[]
            {
                ("combat", new (string, string[])[]
                {
                    ("Very easy", new[] { "playerdamage 125", "enemydamage 50", "enemyspeedsize 90" }),
                    ("Easy", new[] { "playerdamage 110", "enemydamage 75", "enemyspeedsize 95" }),
                    ("Hard", new[] { "playerdamage 85", "enemydamage 150", "enemyspeedsize 110", "enemyleveluprate 120" }),
                    ("Very hard", new[] { "playerdamage 70", "enemydamage 200", "enemyspeedsize 120", "enemyleveluprate 140" })
                }),
                ("deathPenalty", new (string, string[])[]
                {
                    ("Casual", new[] { "deathkeepequip", "skillreductionrate 15" }),
                    ("Very easy", new[] { "skillreductionrate 15" }),
                    ("Easy", new[] { "skillreductionrate 50" }),
                    ("Hard", new[] { "deathdeleteunequipped", "skillreductionrate 150" }),
                    ("Hardcore", new[] { "deathdeleteitems", "deathskillsreset" })
                }),
                ("resources", new (string, string[])[]
                {
                    ("0.5x", new[] { "resourcerate 50" }),
                    ("0.75x", new[] { "resourcerate 75" }),
                    ("1.5x", new[] { "resourcerate 150" }),
                    ("2x", new[] { "resourcerate 200" }),
                    ("3x", new[] { "resourcerate 300" })
                }),
                ("raids", new (string, string[])[]
                {
                    ("None", new[] { "eventrate 0" }),
                    ("Much less", new[] { "eventrate 200" }),
                    ("Less", new[] { "eventrate 150" }),
                    ("More", new[] { "eventrate 60" }),
                    ("Much more", new[] { "eventrate 30" })
                }),
                ("portals", new (string, string[])[]
                {
                    ("Items allowed", new[] { "teleportall" }),
                    ("No boss portals", new[] { "nobossportals" }),
                    ("No portals", new[] { "noportals" })
                })
            };

        // The switches a server is playing with, under their public names.
        private static readonly (string Key, string Name)[]
            Switches = new (string, string)[]
            {
                ("nobuildcost", "No build cost"),
                ("passivemobs", "Passive enemies"),
                ("nomap", "No map"),
                ("playerevents", "Player-based raids"),
                ("fire", "Fire hazards")
            };

        private void Awake()
        {
            // Set before patching, because the patches reach the plugin through Instance.
            Instance = this;

            key = Config.Bind("CaltaRo", "Key", "",
                "Paste your server's key from Live stats on CaltaRo here, then restart the server.");

            url = Config.Bind("CaltaRo", "Url",
                "https://www.caltaro.example/api/mod/report",
                "Where reports go. Leave as it is unless CaltaRo support asks you to change it.");

            reportEverySeconds = Config.Bind("CaltaRo", "ReportEverySeconds", 30,
                "How often the player list is sent, in seconds (15 at the least). Chat is sent within a few seconds.");

            sendChat = Config.Bind("CaltaRo", "SendChat", true,
                "Send chat to CaltaRo, for your Live stats and your Discord. Whispers are never sent. Set to false to keep all chat on the server.");

            sendNearbyChat = Config.Bind("CaltaRo", "SendNearbyChat", true,
                "Also send normal chat (what players say without /s, which in game only people nearby see). Set to false to send shouts only.");

            allowCommands = Config.Bind("CaltaRo", "AllowCommands", false,
                "Let CaltaRo kick, ban and unban players and show notices in game, when you or your team use those buttons on CaltaRo or in Discord. Off unless you turn it on.");

            sayHello = Config.Bind("CaltaRo", "SayHello", true,
                "While no key is set (or the key isn't recognised), tell CaltaRo every 10 minutes that this server runs the mod: its name, port, world and player count only, never player names or chat. That lets the owner of its listing see how to connect it. Set to false to send nothing at all until a key is set.");

            try
            {
                // TLS 1.2 is added to the protocols already enabled; a failure here is ignored.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
            }

            // Patches everything in this assembly.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo($"{Name} {Version} loaded");
        }

        // Only a dedicated server with a world loaded reports anything.
        private static bool IsRunningServer()
        {
            var zn = ZNet.instance;
            return zn != null && zn.IsServer() && zn.IsDedicated() && ZNet.World != null;
        }

        private ConfigEntry<string> key;
        private ConfigEntry<string> url;
        private ConfigEntry<int> reportEverySeconds;
        private ConfigEntry<bool> sendChat;
        private ConfigEntry<bool> sendNearbyChat;
        private ConfigEntry<bool> allowCommands;
        private ConfigEntry<bool> sayHello;

        // One send at a time, whatever is slow.
        private int sending;
        private volatile bool putBack;
        private volatile bool justFailed;
        private string lastBansSent;
        private volatile bool resendFullDetails;
        private float lastPlayerCheckAt;

        // The frame rate is counted over whatever has passed since the last report,
        // not the instant's. So it's smooth enough to trust and costs nothing: the
        // game is running its frames anyway.
        private int framesSinceReport;
        private float fpsWindowStart;

        // A missing key is said in the log once.
        private bool warnedNoKey;
        private float lastHelloAt;
        private bool helloTimerStarted;   // the hello waits until this is on, not from Awake
        private int helloSending;
        private volatile bool helloRetrySoon;
        private const float HelloRetrySeconds = 60f;

        // CaltaRo refused this server's key. Until a report is taken again,
        // only the hello and a slow report go out.
        private volatile bool keyRefused;

        // Whether CaltaRo has taken a report; commands wait for it.
        private volatile bool reportsWorking;

        // How long to wait between reports while the key is refused.
        private const float RefusedKeyRetrySeconds = 600f;

        // One line to the log, once, if the key doesn't have the shape of one: telling
        // someone their key is odd is cheaper than wondering why nothing registers.
        private bool warnedOddKey;
        private void Update()
        {
            // Frames are counted only while serving, so the rate reflects server time.
            if (!IsRunningServer()) return;
            framesSinceReport++;

            float now = Time.realtimeSinceStartup;

            if (now - lastPlayerCheckAt >= CheckPlayersEverySeconds)
            {
                lastPlayerCheckAt = now;
                CheckPlayers();
            }

            string savedKey = KeyValue();
            // A key that doesn't start the usual way is still used; the log says so once.
            if (savedKey.Length > 0 && !warnedOddKey && !savedKey.StartsWith("fgs_rk_"))
            {
                warnedOddKey = true;
                Logger.LogWarning("The Key doesn't look like a CaltaRo key (they start fgs_rk_). Copy it again from Live stats.");
            }

            if (savedKey.Length == 0 || keyRefused)
            {
                // No chat is kept while there's no working key.
                if (savedKey.Length == 0 && !warnedNoKey)
                {
                    warnedNoKey = true;
                    Logger.LogWarning((sayHello.Value ? "No key set, so only a hello is sent (SayHello)." : "No key set, so nothing is sent.") + " Paste your key from CaltaRo's Live stats into BepInEx/config/com.caltaro.mod.cfg and restart.");
                }
                MaybeSayHello(now);
                // Cleared every frame here, so no chat carries over into the time after a key
                // starts working.
                lock (chatQueue) chatQueue.Clear();
                firstQueuedAt = -1f;

                // With a refused key, a report is still tried every 10 minutes, in
                // case the key has been accepted since.
                if (savedKey.Length == 0 || now - lastReportAt < RefusedKeyRetrySeconds || Volatile.Read(ref sending) != 0) return;

                lastReportAt = now;
                var refused = NewReport();
                var noChat = new List<Dictionary<string, object>>();
                refused["chat"] = noChat;
                Post(refused, noChat);
                return;
            }

            // Commands only run once a report has been taken.
            if (allowCommands.Value && reportsWorking) Commands.Tick(url.Value.Trim(), savedKey, Logger);

            // One send at a time; chat keeps queuing meanwhile.
            if (Volatile.Read(ref sending) != 0) return;
            // The background send can't read Unity's clock, so it only raises justFailed. The time
            // of the failure is stamped here, on the game's thread, and the backoff counts from
            // this frame.
            if (justFailed) { justFailed = false; lastFailAt = now; }

            // After failures, wait: doubling from 3 seconds, a minute at most.
            int failures = Volatile.Read(ref failuresInARow);
            // Backoff after failures: 3 s after the first, then 6, 12, 24 and 48. From the sixth
            // on, 3 × 32 = 96 is capped to 60. The shift stops at 5, so a long run of failures
            // can't overflow it.
            if (failures > 0 && now - lastFailAt < Math.Min(60f, 3f * (1 << Math.Min(failures - 1, 5))))
                return;

            // PutBack runs on the sending thread and can't touch firstQueuedAt, so it raises this
            // flag. Returned chat then restarts the flush timer and goes out once the backoff
            // allows.
            if (putBack)
            {
                putBack = false;
                if (firstQueuedAt < 0f) firstQueuedAt = now;
            }

            // The full report on its cycle; otherwise queued chat once it has
            // waited a few seconds.
            if (now - lastReportAt >= Math.Max(15, reportEverySeconds.Value))
            {
                SendFullReport(now);
            }
            else if (firstQueuedAt >= 0f && now - firstQueuedAt >= ChatFlushSeconds)
            {
                var body = NewReport();
                var chat = TakeChat();
                body["chat"] = chat;
                Post(body, chat);
            }
        }

        // --- Players ------------------------------------------------------

        // The peers that are ready and have a name.
        private static IEnumerable<ZNetPeer> OnlinePeers()
        {
            return ZNet.instance.GetPeers()
                .Where(p => p != null && p.IsReady() && !string.IsNullOrEmpty(p.m_playerName));
        }

        internal static string UserIdOf(ZNetPeer peer)
        {
            // "" when the peer has no socket or the lookup throws.
            try { return peer.m_socket?.GetHostName() ?? ""; }
            catch { return ""; }
        }

        // Joins and leaves, found by comparing who is online now with who was.
        // A leave caused by a kick or ban is reported as that.
        private void CheckPlayers()
        {
            var current = new Dictionary<long, ZNetPeer>();
            // Keyed by uid, so one peer listed twice is counted once.
            foreach (var p in OnlinePeers()) current[p.m_uid] = p;

            foreach (var p in current.Values)
            {
                Seen s;
                if (!seen.TryGetValue(p.m_uid, out s))
                {
                    string uid = UserIdOf(p);
                    seen[p.m_uid] = s = new Seen { Name = p.m_playerName, UserId = uid };
                    QueueEvent("join", p.m_playerName, uid, p.m_playerName + " joined the server");
                }
                // Note when their character first exists.
                NoteSpawn(s, p);
            }

            // Copied with ToList first, because entries are removed from seen inside the loop.
            foreach (var gone in seen.Keys.Where(u => !current.ContainsKey(u)).ToList())
            {
                var s = seen[gone];
                seen.Remove(gone);
                switch (Commands.WhyRemoved(s.UserId))
                {
                    case "kick":
                        QueueEvent("kick", s.Name, s.UserId, s.Name + " was kicked");
                        break;
                    case "ban":
                        QueueEvent("ban", s.Name, s.UserId, s.Name + " was banned");
                        break;
                    default:
                        QueueEvent("leave", s.Name, s.UserId, s.Name + " left the server");
                        break;
                }
            }
        }

        // When their character first existed, noted once.
        private static void NoteSpawn(Seen s, ZNetPeer peer)
        {
            // Set once, on the first check where their character exists, and never moved after.
            if (s.SpawnedAt < 0f && peer.m_characterID != ZDOID.None)
                s.SpawnedAt = Time.realtimeSinceStartup;
        }

        // The players online right now.
        private static List<object> PlayerList()
        {
            var list = new List<object>();
            foreach (var p in OnlinePeers())
            {
                list.Add(new Dictionary<string, object>
                {
                    { "name", p.m_playerName },
                    { "userId", UserIdOf(p) }
                });
            }
            return list;
        }

        /// <summary>
        /// Seconds since the Unix epoch, in UTC.
        /// </summary>
        private static long UnixNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // --- Chat queue ---------------------------------------------------

        private void Enqueue(Dictionary<string, object> entry)
        {
            lock (chatQueue)
            {
                // Oldest dropped first, so a long outage can't buffer forever.
                if (chatQueue.Count >= MaxQueuedChat) chatQueue.RemoveAt(0);
                chatQueue.Add(entry);
            }

            // Set only when unset, so the 3 s flush counts from the oldest line still waiting.
            if (firstQueuedAt < 0f) firstQueuedAt = Time.realtimeSinceStartup;
        }

        // A death, counted only when the body that died is the character that
        // player has now.
        internal void OnDeath(long senderPeer, ZDOID target)
        {
            if (!IsRunningServer()) return;

            ZNetPeer peer = ZNet.instance.GetPeer(senderPeer);
            Seen s;
            // A death only counts when the dying body is that peer's current character, and when
            // the player was already seen by CheckPlayers. Someone who dies within 2 s of joining
            // may not be counted.
            if (peer == null || peer.m_characterID != target) return;
            if (!seen.TryGetValue(senderPeer, out s)) return;

            QueueEvent("death", s.Name, s.UserId, s.Name + " died");
        }

        private void QueueEvent(string ev, string name, string userId, string text)
        {
            Enqueue(new Dictionary<string, object>
            {
                { "at", UnixNow() },
                { "system", true }, // not from a player, so it's in the server feed only
                { "event", ev },
                { "sender", name },
                { "userId", userId },
                { "text", text }
            });
        }

        // Called from the patch, through Plugin.Instance. Returns whether the
        // line was queued to be sent.
        internal bool OnChat(long senderPeer, long targetPeer, Talker.Type type,
            UserInfo user, string text)
        {
            if (!IsRunningServer() || !sendChat.Value) return false;
            if (!loggedFirstChat)
            {
                loggedFirstChat = true;
                Logger.LogInfo($"Chat is reaching the server (first line: {type}, to {(targetPeer == 0 ? "everyone" : "one player")})");
            }

            string category;
            // Whispers and every other type return here; nearby chat is sent only when
            // SendNearbyChat is on.
            if (type == Talker.Type.Shout) category = "shout";
            else if (type == Talker.Type.Normal && sendNearbyChat.Value) category = "nearby";
            else return false;

            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            // Lines starting with '/' are never sent.
            if (text.StartsWith("/")) return false;
            // Cut to 500 characters: a 600-character line arrives as its first 500.
            if (text.Length > MaxText) text = text.Substring(0, MaxText);

            float now = Time.realtimeSinceStartup;

            // The same line from the same player within a few seconds is sent once.
            // Where the copies differ only by stars, the one with fewer stars is kept.
            string dupKey = senderPeer + "|" + category;
            Recent prev;
            if (recentChat.TryGetValue(dupKey, out prev) && now - prev.At <= ChatDedupeSeconds
                && SameLine(prev.Text, text))
            {
                // Ties keep the first copy.
                if (Stars(text) < Stars(prev.Text))
                {
                    prev.Text = text;
                    // The entry may still be in the queue, which the sending thread also reads, so
                    // it is changed under the lock. If it has already gone, the change reaches
                    // nothing.
                    lock (chatQueue) prev.Entry["text"] = text;
                }
                return false;
            }

            ZNetPeer speaker = ZNet.instance.GetPeer(senderPeer);
            Seen arrived;
            seen.TryGetValue(senderPeer, out arrived);
            if (arrived != null && speaker != null) NoteSpawn(arrived, speaker);

            // A player's first shout, before their character exists or shortly after,
            // is taken as their arrival shout and not sent.
            if (category == "shout" && arrived != null && !arrived.ArrivalShoutSkipped
                && (arrived.SpawnedAt < 0f || now - arrived.SpawnedAt < ArrivalShoutSeconds))
            {
                arrived.ArrivalShoutSkipped = true;
                // A throwaway entry, so a repeat of the arrival shout within 3 s is also dropped,
                // and a starrier copy changes nothing queued.
                recentChat[dupKey] = new Recent { Text = text, At = now, Entry = new Dictionary<string, object>() };
                return false;
            }

            var entry = new Dictionary<string, object>
            {
                { "at", UnixNow() },
                { "category", category },
                { "sender", speaker?.m_playerName ?? user?.Name ?? "" },
                { "userId", speaker != null ? UserIdOf(speaker) : user?.UserId.ToString() ?? "" },
                { "text", text }
            };

            recentChat[dupKey] = new Recent { Text = text, At = now, Entry = entry };

            Enqueue(entry);
            return true;
        }

        /// <summary>
        /// Equal length is required. A '*' on either side matches any character, so "h*llo" and
        /// "hello" count as the same line, but "hello" and "hell" don't.
        /// </summary>
        private static bool SameLine(string a, string b)
        {
            if (a == b) return true;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i] && a[i] != '*' && b[i] != '*') return false;
            return true;
        }

        private static int Stars(string s) => s.Count(c => c == '*');

        private const float ArrivalShoutSeconds = 20f;

        // Everything queued since the last send, whatever its kind, in the order
        // it was queued so the log reads as it happened.
        private List<Dictionary<string, object>> TakeChat()
        {
            // Reset before the lock; the next Enqueue starts a fresh flush timer.
            firstQueuedAt = -1f;
            lock (chatQueue)
            {
                var batch = chatQueue.ToList();
                chatQueue.Clear();
                return batch;
            }
        }

        private void PutBack(List<Dictionary<string, object>> chat)
        {
            lock (chatQueue)
            {
                // Returned chat goes back in front of anything queued during the send, so order is
                // kept. If the total passes 200, the oldest are dropped: 150 returned plus 100 new
                // is 250, and the first 50 go.
                chatQueue.InsertRange(0, chat);
                if (chatQueue.Count > MaxQueuedChat)
                    chatQueue.RemoveRange(0, chatQueue.Count - MaxQueuedChat);
            }
            putBack = true;
        }

        // --- Server details ------------------------------------------------

        // The game's own command line, re-read rather than remembered: it's how the
        // server was started.
        private static string CommandLineValue(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            string found = null;
            // Stops one short so args[i + 1] always exists. A flag given last, or followed by
            // another "-" argument, is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                // The last one given counts.
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)
                    && !args[i + 1].StartsWith("-")) found = args[i + 1];
            }
            return found;
        }

        private static int GamePort()
        {
            int port;
            // Falls back to 2456 when -port is missing, unparseable, or outside 1–65535.
            return int.TryParse(CommandLineValue("-port"), out port) && port > 0 && port < 65536 ? port : 2456;
        }

        // The key as pasted, with invisible characters, quotes and stray spaces at
        // the ends taken off; spaces inside it are left alone.
        private string KeyValue()
        {
            // Zero-width spaces and BOMs are removed, and no-break spaces become spaces so Trim
            // takes them off. Spaces are trimmed, then quotes, then spaces again: "\" key \""
            // becomes "key".
            return (key.Value ?? "")
                .Replace("\u200B", "").Replace("\uFEFF", "")
                .Replace("\u00A0", " ") // what a rich-text paste brings in, not a keyboard's space
                .Trim().Trim('"', '\'', '`')
                .Trim();
        }

        private static bool CommandLineHas(string flag)
        {
            return Environment.GetCommandLineArgs()
                .Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }

        private Dictionary<string, object> ServerInfo(float now, int players)
        {
            // At least 1 ms, so there is no division by zero. The first window runs from startup.
            // For example, 900 frames over 30 s gives 30.0.
            float spanned = Math.Max(0.001f, now - fpsWindowStart);
            float fps = framesSinceReport / spanned;
            // Reset here, so each full report covers only the frames since the one before.
            framesSinceReport = 0;
            fpsWindowStart = now;

            return new Dictionary<string, object>
            {
                { "name", CommandLineValue("-name") ?? "" },
                { "port", GamePort() },
                { "world", ZNet.World?.m_name ?? "" },
                { "version", global::Version.CurrentVersion.ToString() },
                { "players", players },
                { "fps", Math.Round(fps, 1) },
                { "uptime", Math.Floor(now) },
                { "crossplay", CommandLineHas("-crossplay") }
            };
        }

        private static List<string> GlobalKeys()
        {
            try { return ZoneSystem.instance?.GetGlobalKeys() ?? new List<string>(); }
            catch { return new List<string>(); }
        }

        // Each key as the game holds it, preset included, with its value where it has one.
        private static Dictionary<string, string> GlobalKeyValues(List<string> raw)
        {
            var map = new Dictionary<string, string>();
            foreach (var item in raw)
            {
                int space = item.IndexOf(' ');
                // Keys are lowercased, and the value is whatever follows the first space, trimmed.
                // If a key appears twice, the later value wins.
                string k = (space < 0 ? item : item.Substring(0, space)).ToLowerInvariant();
                map[k] = space < 0 ? "" : item.Substring(space + 1).Trim();
            }
            return map;
        }

        // The day, and which bosses have been beaten.
        private static Dictionary<string, object> WorldInfo(List<string> keys)
        {
            long day = -1;
            try
            {
                // The day stays -1 when the environment isn't up or the read throws.
                if (EnvMan.instance != null) day = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            }
            catch { }
            var beaten = new List<object>();
            foreach (var boss in BossNames)
                if (keys.Any(k => string.Equals(k, boss.Key, StringComparison.OrdinalIgnoreCase)))
                    beaten.Add(boss.Value);
            return new Dictionary<string, object>
            {
                { "day", day },
                { "bosses", beaten },
                { "bossesTotal", BossNames.Count }
            };
        }

        // Every world key with its value, bosses left out.
        private static Dictionary<string, object> WorldSettings(Dictionary<string, string> present)
        {
            var map = new Dictionary<string, object>();
            foreach (var item in present)
            {
                // The bosses a world has beaten, which only ever add up and so are not
                // something a server is set up with; everything reported here is.
                if (item.Key.StartsWith("defeated_", StringComparison.Ordinal)) continue;

                map[item.Key] = item.Value;
            }
            return map;
        }

        // The level of each slider, the switches that are on, and the preset.
        private static Dictionary<string, object> WorldModifiers(Dictionary<string, string> present)
        {
            var modifiers = new Dictionary<string, object>();
            bool custom = false;

            foreach (var (category, levels) in Sliders)
            {
                // Every key any level of this slider sets, and which of them the world has.
                var keys = levels.SelectMany(o => o.Settings).Select(KeyName).Distinct().ToList();
                var have = new HashSet<string>(
                    keys.Where(present.ContainsKey).Select(k => Normalise((k + " " + present[k]).Trim()))
                );

                string level;
                if (have.Count == 0)
                {
                    level = "Normal";
                }
                else
                {
                    // A level's name is used only when the world's keys are exactly what
                    // that level sets.
                    level = levels.FirstOrDefault(o => have.SetEquals(o.Settings.Select(Normalise))).Name ?? "Custom";

                    // A resource rate that isn't one of the levels is shown as its own
                    // multiple.
                    string rate;
                    float percent;
                    if (level == "Custom" && category == "resources"
                        && present.TryGetValue("resourcerate", out rate)
                        && float.TryParse(rate, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out percent))
                    {
                        // A rate of 125 shows as "1.25x", and 250 as "2.5x".
                        level = (percent / 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x";
                    }

                    custom = true;
                }
                modifiers[category] = level;
            }

            // A switch is on when its key is present.
            var switches = Switches.Where(sw => present.ContainsKey(sw.Key))
                .Select(sw => (object)sw.Name).ToList();
            modifiers["switches"] = switches;
            if (switches.Count > 0) custom = true;

            // A preset's name where the world has a plain one; otherwise Custom when
            // anything is changed, Normal when nothing is.
            present.TryGetValue("preset", out string preset);
            // A preset containing ':' or '_' isn't used as a name.
            if (!string.IsNullOrEmpty(preset) && !preset.Contains(":") && !preset.Contains("_"))
                modifiers["preset"] = Title(preset);
            else
                modifiers["preset"] = custom ? "Custom" : "Normal";

            return modifiers;
        }

        private static string KeyName(string keyAndValue)
        {
            return keyAndValue.Split(' ')[0];
        }

        // A key and its value, with a numeric value written the same way however it
        // was typed. A value that isn't a number is left as it is.
        private static string Normalise(string keyAndValue)
        {
            var parts = keyAndValue.Split(' ');
            // A key with no value is compared by its name alone.
            if (parts.Length < 2) return parts[0];    // a switch: on or off, and present
            float value;
            if (!float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
                return keyAndValue;
            // Numbers are rewritten in invariant form: "150.0" and "1.5e2" both become "150".
            return parts[0] + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // A name with only its first letter a capital.
        private static string Title(string s)
        {
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }

        // Every plugin the server has loaded.
        private static List<object> ModList()
        {
            var mods = new List<object>();
            foreach (var item in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                var metadata = item.Metadata;
                mods.Add(new Dictionary<string, object>
                {
                    { "guid", metadata.GUID },
                    { "name", metadata.Name },
                    { "version", metadata.Version?.ToString() ?? "" }
                });
            }
            return mods;
        }

        // --- Reports ------------------------------------------------------

        private Dictionary<string, object> NewReport()
        {
            return new Dictionary<string, object>
            {
                { "v", 3 },
                { "game", "valheim" },
                { "modVersion", Version },
                { "token", KeyValue() },
                { "commandsAllowed", allowCommands.Value },
                { "server", new Dictionary<string, object> { { "port", GamePort() } } }
            };
        }

        private void SendFullReport(float now)
        {
            lastReportAt = now;
            var body = NewReport();
            var players = PlayerList();
            var keys = GlobalKeys();
            body["server"] = ServerInfo(now, players.Count);
            body["players"] = players;
            body["numPlayers"] = players.Count;
            body["world"] = WorldInfo(keys);

            // If the last full details didn't arrive, they go again now.
            if (resendFullDetails)
            {
                resendFullDetails = false;
                lastFullDetailsAt = -10000f;
            }
            // lastFullDetailsAt starts at -10000, so the first full report always carries them.
            if (now - lastFullDetailsAt >= FullDetailsEverySeconds)
            {
                lastFullDetailsAt = now;

                // Settings and modifiers, read fresh from the keys, sent alongside the mods.
                var map = GlobalKeyValues(keys);
                body["settings"] = WorldSettings(map);
                body["modifiers"] = WorldModifiers(map);

                body["mods"] = ModList();
            }

            // Sent once, and again only when the list changes or its report failed: CaltaRo
            // keeps the last one it has.
            var bans = ZNet.instance.Banned;
            // Compared as one joined string. lastBansSent starts null, so the first full report
            // sends the list even when it is empty.
            string joined = string.Join("\n", bans);
            if (joined != lastBansSent)
            {
                lastBansSent = joined;
                body["bans"] = bans.ToList();
            }

            var chat = TakeChat();
            body["chat"] = chat;

            Post(body, chat);
        }

        private void Post(Dictionary<string, object> body, List<Dictionary<string, object>> chat)
        {
            string target = (url.Value ?? "").Trim();
            // With no http(s) address nothing is posted, and sending is never set.
            if (!target.StartsWith("https://") && !target.StartsWith("http://")) return;

            // Set before the task starts and cleared only in its finally block, so Update never
            // starts a second post while one is in flight.
            Interlocked.Exchange(ref sending, 1);
            // Built on the game's thread, and only then thrown to the background: the
            // snapshot is what's taken, so nothing that's still changing can creep in after.
            string json = Json.Write(body);

            // Captured now, so the background thread has its own reference.
            var log = Logger;

            Task.Run(async () =>
            {
                bool retry = true;
                try
                {
                    using (var res = await PostOnce(target, json).ConfigureAwait(false))
                    {
                        string raw = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (res.IsSuccessStatusCode)
                        {
                            retry = false;
                            keyRefused = false;
                            reportsWorking = true;
                            int before = Interlocked.Exchange(ref failuresInARow, 0);
                            if (before > 0) log.LogInfo("Reports are getting through again");

                            try
                            {
                                Commands.OnReportReply(Json.Parse(raw));
                            }
                            catch { }
                        }
                        else
                        {
                            // Only rate limits and server errors are worth sending again.
                            // Failures are logged once every 20, so the log isn't flooded.
                            int status = (int)res.StatusCode;
                            // A 429 or any 5xx is retried; every other refusal is final for that
                            // batch.
                            retry = status == 429 || status >= 500;

                            // CaltaRo's word that this isn't any server's key.
                            if (status == 401) keyRefused = true;
                            // A 401 marks the key as refused, and the slow path starts. A 403 only
                            // stops commands; reports keep their normal pace.
                            if (status == 401 || status == 403) reportsWorking = false;

                            int nth = Interlocked.Increment(ref failuresInARow);
                            // This logs the 1st, 21st, 41st… failure in a row. The count resets on
                            // the first success.
                            if (nth % 20 == 1) log.LogWarning($"CaltaRo refused the report ({status}): {Shorten(raw)}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    int nth = Interlocked.Increment(ref failuresInARow);
                    if (nth % 20 == 1) log.LogWarning("Couldn't reach CaltaRo: " + ex.GetBaseException().Message);
                }
                finally
                {
                    // Chat is put back only when the failure is worth retrying. After a 4xx other
                    // than 429, that batch is dropped.
                    if (retry && chat.Count > 0) PutBack(chat);
                    // The mods, settings and modifiers went with a failed report, so the next full
                    // report carries them again instead of waiting ten minutes.
                    if (retry && body.ContainsKey("mods")) resendFullDetails = true;
                    // The same goes for the ban list: forgetting the one sent makes the next full
                    // report carry it again.
                    if (retry && body.ContainsKey("bans")) lastBansSent = null;

                    // Read by Update on the game's thread, which then starts the backoff from that
                    // frame.
                    if (Volatile.Read(ref failuresInARow) > 0) justFailed = true;
                    Interlocked.Exchange(ref sending, 0);
                }
            });
        }

        // While no key is set, say once that this server runs the mod, which is the
        // only way whoever listed it can find out how to connect it. Nothing in it
        // identifies anyone: a name someone chose for their own server, a port, a
        // world name and how many are there, all of which anyone connecting or
        // reading the listing can see too.
        private void MaybeSayHello(float now)
        {
            if (!sayHello.Value) return;
            // The first hello is made due 60 s from now: now − 600 + 60.
            if (!helloTimerStarted) { helloTimerStarted = true; lastHelloAt = now - HelloEverySeconds + FirstHelloAfterSeconds; }
            // Min, so a hello already due sooner isn't pushed back. Otherwise the retry is due 60
            // s from now.
            if (helloRetrySoon) { helloRetrySoon = false; lastHelloAt = Math.Min(lastHelloAt, now - HelloEverySeconds + HelloRetrySeconds); }
            if (now - lastHelloAt < HelloEverySeconds) return;
            // One hello in flight at a time. The flag is cleared in the task's finally block, or
            // below when there's no address.
            if (Interlocked.CompareExchange(ref helloSending, 1, 0) != 0) return;

            // Stamped before the address check, so a bad address is retried only every 10 minutes.
            lastHelloAt = now;
            var target = HelloUrl((url.Value ?? "").Trim());
            if (target == null) { Interlocked.Exchange(ref helloSending, 0); return; }

            var body = new Dictionary<string, object>
            {
                { "v", 1 },
                { "game", "valheim" },
                { "modVersion", Version },
                { "name", CommandLineValue("-name") ?? "" },
                { "port", GamePort() },
                { "world", ZNet.World?.m_name ?? "" },
                { "players", PlayerList().Count }
            };
            // "keyRefused" says a key is set but CaltaRo didn't recognise it.
            if (keyRefused && KeyValue().Length > 0) body["keyRefused"] = true;
            string json = Json.Write(body);
            var log = Logger;

            Task.Run(async () =>
            {
                bool failed = false;
                try
                {
                    using (var res = await PostOnce(target, json).ConfigureAwait(false))
                    {
                        int status = (int)res.StatusCode;
                        // Only a 429, a 5xx or no connection brings the retry forward; any other
                        // refusal waits the full 10 minutes.
                        failed = status == 429 || status >= 500;
                        if (!res.IsSuccessStatusCode)
                            log.LogInfo($"CaltaRo didn't take the hello ({status})");
                    }
                }
                catch (Exception ex)
                {
                    failed = true;
                    log.LogInfo("Couldn't reach CaltaRo for the hello: " + ex.GetBaseException().Message);
                }
                finally
                {
                    // Tried again within the minute, rather than waiting out
                    // another 10 minutes.
                    if (failed) helloRetrySoon = true;
                    Interlocked.Exchange(ref helloSending, 0);
                }
            });
        }

        // The hello goes to the address beside the report's.
        private static string HelloUrl(string reportUrl)
        {
            if (!reportUrl.StartsWith("https://") && !reportUrl.StartsWith("http://")) return null;
            // The hello is sent only when the report address ends in exactly this path.
            if (!reportUrl.EndsWith("/api/mod/report")) return null;
            return reportUrl.Substring(0, reportUrl.Length - "/api/mod/report".Length) + "/api/mod/hello";
        }

        // Once, and straight away once more if the connection fell over, which
        // it does from time to time. A failure that isn't that is given back as it is.
        private static async Task<HttpResponseMessage> PostOnce(string target, string json)
        {
            // Up to two tries, each with the client's 15 s timeout. Only an HttpRequestException
            // on the first try is retried. A timeout, or a second failure, is thrown to the
            // caller.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The content is disposed once the response is back; the response itself
                    // belongs to the caller.
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                        return await Http.PostAsync(target, content).ConfigureAwait(false);
                }
                catch (HttpRequestException) when (attempt == 0)
                {
                    continue;
                }
            }
        }

        private static string Shorten(string s)
        {
            // Cut to 200 characters for the log.
            return s == null ? "" : (s.Length > 200 ? s.Substring(0, 200) : s);
        }
    }
}
