using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZalraLor;

/// <summary>
/// Sends the server's players, chat and world to CaltaRo.com as it
/// happens: JSON over one POST.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.caltaro.mod";
    public const string Name = "CaltaRo Mod";
    public const string Version = "0.1.2";

    internal static Plugin Instance;

    private ConfigEntry<string> key;
    private ConfigEntry<string> url;
    private ConfigEntry<int> reportEverySeconds;
    private ConfigEntry<bool> sendChat;
    private ConfigEntry<bool> sendNearbyChat;
    private ConfigEntry<bool> allowCommands;

    private const float CheckPlayersEverySeconds = 2f;
    private const float ChatFlushSeconds = 3f;
    private const float FullDetailsEverySeconds = 600f;
    private const int MaxQueuedChat = 200;
    private const int MaxText = 500;

    // The same line can arrive twice a few seconds apart, one copy with more
    // stars in it.
    private const float ChatDedupeSeconds = 3f;

    private const float ArrivalShoutSeconds = 20f;

    // A plain list behind a lock is fine at chat-message rates.
    private readonly List<Dictionary<string, object>> chatQueue = new List<Dictionary<string, object>>();

    /// <summary>Players seen at the last check, by peer uid.</summary>
    private readonly Dictionary<long, Seen> seen = new Dictionary<long, Seen>();

    /// <summary>The last line each sender sent per category, to drop near-duplicates.</summary>
    private readonly Dictionary<string, Recent> recentChat = new Dictionary<string, Recent>();

    private sealed class Seen
    {
        public string Name;
        public string UserId;
        public bool ArrivalShoutSkipped;
        /// <summary>Realtime when their character arrived, or -1 until known
        /// locally.</summary>
        public float SpawnedAt = -1f;
    }

    private sealed class Recent { public string Text; public float At; public Dictionary<string, object> Entry; }

    private int sending;
    private float firstQueuedAt = -1f;
    private float lastReportAt = -1000f;
    private float lastPlayerCheckAt;
    private int framesSinceReport;
    private float fpsWindowStart;
    private bool warnedNoKey;
    private int failuresInARow;
    private bool loggedFirstChat;

    /// <summary>Set when unsent chat was put back, so the flush timer restarts
    /// on the game thread.</summary>
    private volatile bool putBack;
    private volatile bool justFailed;

    /// <summary>The ban list as last sent.</summary>
    private string lastBansSent;
    private float lastFullDetailsAt = -10000f;

    /// <summary>The World menu's sliders: each option's label and the global keys it sets.</summary>
    private static readonly (string Check, (string Label, string[] Keys)[] Options)[] Sliders =
    {
        ("combat", new[] {
            ("Very easy", new[] { "playerdamage 125", "enemydamage 50", "enemyspeedsize 90" }),
            ("Easy", new[] { "playerdamage 110", "enemydamage 75", "enemyspeedsize 95" }),
            ("Hard", new[] { "playerdamage 85", "enemydamage 150", "enemyspeedsize 110", "enemyleveluprate 120" }),
            ("Very hard", new[] { "playerdamage 70", "enemydamage 200", "enemyspeedsize 120", "enemyleveluprate 140" })
        }),
        ("deathPenalty", new[] {
            ("Casual", new[] { "deathkeepequip", "skillreductionrate 15" }),
            ("Very easy", new[] { "skillreductionrate 15" }),
            ("Easy", new[] { "skillreductionrate 50" }),
            ("Hard", new[] { "deathdeleteunequipped", "skillreductionrate 150" }),
            ("Hardcore", new[] { "deathdeleteitems", "deathskillsreset" })
        }),
        ("resources", new[] {
            ("0.5x", new[] { "resourcerate 50" }),
            ("0.75x", new[] { "resourcerate 75" }),
            ("1.5x", new[] { "resourcerate 150" }),
            ("2x", new[] { "resourcerate 200" }),
            ("3x", new[] { "resourcerate 300" })
        }),
        ("raids", new[] {
            ("None", new[] { "eventrate 0" }),
            ("Much less", new[] { "eventrate 200" }),
            ("Less", new[] { "eventrate 150" }),
            ("More", new[] { "eventrate 60" }),
            ("Much more", new[] { "eventrate 30" })
        }),
        ("portals", new[] {
            ("Items allowed", new[] { "teleportall" }),
            ("No boss portals", new[] { "nobossportals" }),
            ("No portals", new[] { "noportals" })
        })
    };

    private static readonly (string Key, string Label)[] Switches =
    {
        ("nobuildcost", "No build cost"),
        ("passivemobs", "Passive enemies"),
        ("nomap", "No map"),
        ("playerevents", "Player-based raids"),
        ("fire", "Fire hazards")
    };

    /// <summary>The global keys the game records once a boss falls.</summary>
    private static readonly Dictionary<string, string> BossNames = new Dictionary<string, string>
    {
        { "defeated_eikthyr", "Eikthyr" },
        { "defeated_gdking", "The Elder" },
        { "defeated_bonemass", "Bonemass" },
        { "defeated_dragon", "Moder" },
        { "defeated_goblinking", "Yagluth" },
        { "defeated_queen", "The Queen" },
        { "defeated_fader", "Fader" }
    };

    // One client for the whole mod; HttpClient expects that.
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    #region Lifecycle

    private void Awake()
    {
        Instance = this;

        key = Config.Bind("CaltaRo", "Key", "",
            "Paste your server's key from Live stats on CaltaRo here, then restart the server.");
        url = Config.Bind("CaltaRo", "Url", "https://www.caltaro.com/api/mod/report",
            "Where reports go. Leave as it is unless CaltaRo support asks you to change it.");
        reportEverySeconds = Config.Bind("CaltaRo", "ReportEverySeconds", 30,
            "How often the player list is sent, in seconds. Chat is sent within a few seconds.");
        sendChat = Config.Bind("CaltaRo", "SendChat", true,
            "Send chat to CaltaRo, for your Live stats and your Discord. Whispers are never sent. Set to false to keep all chat on the server.");
        sendNearbyChat = Config.Bind("CaltaRo", "SendNearbyChat", true,
            "Also send normal chat (what players say without /s, which in game only people nearby see). Set to false to send shouts only.");
        allowCommands = Config.Bind("CaltaRo", "AllowCommands", false,
            "Let CaltaRo kick, ban and unban players and show notices in game, when you or your team use those buttons on CaltaRo or in Discord. Off unless you turn it on.");

        // Adds TLS 1.2 to the protocols allowed for HTTPS; a failure here is ignored.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo($"{Name} {Version} loaded");
    }

    private static bool IsRunningServer() =>
        ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated() && ZNet.World != null;

    /// <summary>
    /// Checks who is online, then sends a full report or flushes queued chat
    /// when either is due, backing off after failed sends.
    /// </summary>
    private void Update()
    {
        // Nothing runs unless this is a dedicated server with a world loaded.
        if (!IsRunningServer()) return;

        // Frames count whether or not anything gets sent.
        framesSinceReport++;

        float now = Time.realtimeSinceStartup;
        if (now - lastPlayerCheckAt >= CheckPlayersEverySeconds)
        {
            lastPlayerCheckAt = now;
            CheckPlayers();
        }

        string token = key.Value.Trim();
        if (token.Length == 0)
        {
            if (!warnedNoKey)
            {
                warnedNoKey = true;
                Logger.LogWarning("No key set, so nothing is sent. Paste your key from CaltaRo's Live stats into BepInEx/config/com.caltaro.mod.cfg and restart.");
            }
            // Without a key nothing can be sent, so queued chat is dropped.
            lock (chatQueue) chatQueue.Clear();
            return;
        }

        if (allowCommands.Value) Commands.Tick(url.Value.Trim(), token, Logger);

        // Only one report is in flight at a time; chat keeps queuing meanwhile and goes out with
        // the next send.
        if (Volatile.Read(ref sending) != 0) return;

        // The send task cannot read the game clock, so it only raises a flag; the time of the
        // failure is taken here, on the game thread, when the flag is seen.
        if (justFailed) { justFailed = false; lastFailAt = now; }

        int failed = Volatile.Read(ref failuresInARow);
        // Waits 3 s after the first failure in a row, doubling each time up to 96 s, then capped
        // at 60 s: failures 1,2,3,4,5 give 3,6,12,24,48 s, and 6 or more give 60 s.
        if (failed > 0 && now - lastFailAt < Math.Min(60f, 3f * (1 << Math.Min(failed - 1, 5))))
            return;

        if (putBack) { putBack = false; if (firstQueuedAt < 0) firstQueuedAt = now; }

        // A full report also carries queued chat, so it is checked before the
        // flush timer.
        if (now - lastReportAt >= Math.Max(10, reportEverySeconds.Value)) SendFullReport(now);
        else if (firstQueuedAt >= 0 && now - firstQueuedAt >= ChatFlushSeconds)
        {
            var report = NewReport();
            var chat = TakeChat();
            report["chat"] = chat;
            Post(report, chat);
        }
    }

    private static IEnumerable<ZNetPeer> OnlinePeers() =>
        ZNet.instance.GetPeers().Where(p => p != null && p.IsReady() && !string.IsNullOrEmpty(p.m_playerName));

    internal static string UserIdOf(ZNetPeer peer)
    {
        // A peer whose socket is null or throws gets an empty user id.
        try { return peer.m_socket?.GetHostName() ?? ""; } catch { return ""; }
    }

    private void CheckPlayers()
    {
        var current = new Dictionary<long, ZNetPeer>();
        foreach (var peer in OnlinePeers()) current[peer.m_uid] = peer;

        // The character appears some frames after the peer does.
        foreach (var peer in current.Values)
        {
            if (!seen.TryGetValue(peer.m_uid, out var s))
            {
                string userId = UserIdOf(peer);
                seen[peer.m_uid] = s = new Seen { Name = peer.m_playerName, UserId = userId };
                QueueEvent("join", peer.m_playerName, userId, peer.m_playerName + " joined the server");
            }
            NoteSpawn(s, peer);
        }

        // ToList copies the keys first, since removing from seen while looping over it would
        // throw.
        foreach (var uid in seen.Keys.Where(u => !current.ContainsKey(u)).ToList())
        {
            var gone = seen[uid];
            seen.Remove(uid);
            // The reason for a removal is looked up by user id; anything that is not "kick" or
            // "ban" is reported as a leave.
            switch (Commands.WhyRemoved(gone.UserId))
            {
                case "kick": QueueEvent("kick", gone.Name, gone.UserId, gone.Name + " was kicked"); break;
                case "ban": QueueEvent("ban", gone.Name, gone.UserId, gone.Name + " was banned"); break;
                default: QueueEvent("leave", gone.Name, gone.UserId, gone.Name + " left the server"); break;
            }
        }
    }

    /// <summary>Notes the realtime a character is first seen, so arrival
    /// shouts are timed in this process's own clock.</summary>
    private static void NoteSpawn(Seen s, ZNetPeer peer)
    {
        // Set only once per visit; a peer that leaves and comes back gets a new Seen, and so a new
        // arrival time.
        if (s.SpawnedAt < 0 && peer.m_characterID != ZDOID.None) s.SpawnedAt = Time.realtimeSinceStartup;
    }

    private static List<object> PlayerList() =>
        OnlinePeers().Select(peer => (object)new Dictionary<string, object>
        {
            { "name", peer.m_playerName },
            { "userId", UserIdOf(peer) }
        }).ToList();

    private static long UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private void Enqueue(Dictionary<string, object> entry)
    {
        lock (chatQueue)
        {
            // When full, the oldest line is dropped so the newest is kept.
            if (chatQueue.Count >= MaxQueuedChat) chatQueue.RemoveAt(0);
            chatQueue.Add(entry);
        }
        // The flush timer starts at the first line queued since the last send; later lines do not
        // push it back.
        if (firstQueuedAt < 0) firstQueuedAt = Time.realtimeSinceStartup;
    }

    /// <summary>A death a peer reports for its own character.</summary>
    internal void OnDeath(long senderPeer, ZDOID target)
    {
        if (!IsRunningServer()) return;

        var sender = ZNet.instance.GetPeer(senderPeer);
        // Counted only when the peer reports a death for its own character and is already in seen;
        // any other report is ignored.
        if (sender == null || sender.m_characterID != target || !seen.TryGetValue(senderPeer, out var owner))
            return;

        QueueEvent("death", owner.Name, owner.UserId, owner.Name + " died");
    }

    private void QueueEvent(string ev, string name, string userId, string text)
    {
        Enqueue(new Dictionary<string, object>
        {
            { "at", UnixNow() },
            { "system", true },
            { "event", ev },
            { "sender", name },
            { "userId", userId },
            { "text", text }
        });
    }

    /// <returns>True when the line was queued to be sent; whispers and
    /// everything else not sent return false.</returns>
    internal bool OnChat(long senderPeer, long targetPeer, Talker.Type type, UserInfo user, string text)
    {
        if (!IsRunningServer() || !sendChat.Value) return false;

        // One line when chat first reaches the mod, so the server log shows
        // that it arrives.
        if (!loggedFirstChat)
        {
            loggedFirstChat = true;
            Logger.LogInfo($"Chat is reaching the server (first line: {type}, to {(targetPeer == 0 ? "everyone" : "one player")})");
        }

        string category;
        if (type == Talker.Type.Shout) category = "shout";
        else if (type == Talker.Type.Normal && sendNearbyChat.Value) category = "nearby";
        else return false;
        if (string.IsNullOrWhiteSpace(text)) return false;

        text = text.Trim();
        // Commands are not chat.
        if (text.StartsWith("/")) return false;
        // Text is cut after trimming and after the command check, so a long line keeps its first
        // 500 characters.
        if (text.Length > MaxText) text = text.Substring(0, MaxText);

        // A repeat of the sender's last line within a few seconds, differing
        // only by stars, is not sent again; the copy with fewer stars is kept.
        float now = Time.realtimeSinceStartup;
        // Dedupe is per peer and per category, so a shout and a nearby line with the same text are
        // not merged.
        string recentKey = senderPeer + "|" + category;
        if (recentChat.TryGetValue(recentKey, out var earlier) && now - earlier.At <= ChatDedupeSeconds
            && SameLine(earlier.Text, text))
        {
            // Of two copies, the one with fewer stars is kept and sent; the entry still in the
            // queue is updated under the lock, since a send may be copying the queue.
            if (Stars(text) < Stars(earlier.Text))
            {
                earlier.Text = text;
                // If the entry was already sent, this change is not sent.
                lock (chatQueue) earlier.Entry["text"] = text;
            }
            return false;
        }

        var peer = ZNet.instance.GetPeer(senderPeer);
        if (seen.TryGetValue(senderPeer, out var s) && peer != null) NoteSpawn(s, peer);

        // A player's first shout soon after arriving is the arrival shout,
        // which is not worth a message.
        if (type == Talker.Type.Shout && s != null && !s.ArrivalShoutSkipped
            && (s.SpawnedAt < 0 || now - s.SpawnedAt < ArrivalShoutSeconds))
        {
            s.ArrivalShoutSkipped = true;
            // An empty Entry is stored so a repeat of the arrival shout is also dropped by the
            // duplicate check, and a later fewer-stars copy only changes an entry that is never
            // sent.
            recentChat[recentKey] = new Recent { Text = text, At = now, Entry = new Dictionary<string, object>() };
            return false;
        }

        var message = new Dictionary<string, object>
        {
            { "at", UnixNow() },
            { "category", category }, // "shout" or "nearby"
            { "sender", peer?.m_playerName ?? user?.Name ?? "" },
            { "userId", peer != null ? UserIdOf(peer) : user?.UserId.ToString() ?? "" },
            { "text", text }
        };
        recentChat[recentKey] = new Recent { Text = text, At = now, Entry = message };
        Enqueue(message);
        return true;
    }

    /// <summary>The same line, bar letters hidden as stars.</summary>
    private static bool SameLine(string a, string b)
    {
        if (a == b) return true;
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            // Either side having a star at a place counts as a match there: "f**k" matches "fork"
            // and "f**k", but not "fo**".
            if (a[i] != b[i] && a[i] != Star && b[i] != Star) return false;
        }

        return true;
    }

    private const char Star = '*';

    private static int Stars(string s) => s.Count(c => c == Star);

    private List<Dictionary<string, object>> TakeChat()
    {
        // The timer is reset before the queue is taken, so lines queued during the send start a
        // new 3 s wait.
        firstQueuedAt = -1;
        lock (chatQueue)
        {
            var taken = chatQueue.ToList();
            chatQueue.Clear();
            return taken;
        }
    }

    /// <summary>Keeps chat that did not reach the site, in order, up to
    /// MaxQueuedChat entries.</summary>
    private void PutBack(List<Dictionary<string, object>> chat)
    {
        lock (chatQueue)
        {
            // Put-back chat goes in front of anything queued during the send, so order is kept; if
            // the total passes the cap, the oldest lines are dropped first.
            chatQueue.InsertRange(0, chat);
            if (chatQueue.Count > MaxQueuedChat) chatQueue.RemoveRange(0, chatQueue.Count - MaxQueuedChat);
        }
        // The flush timer belongs to the game thread, so this runs off it and only sets a flag
        // that Update turns into a restart of the timer.
        putBack = true;
    }

    private static string CommandLineValue(string flag)
    {
        var args = Environment.GetCommandLineArgs();
        // Stops one short of the end, since the flag needs a value after it; a flag given last
        // returns null.
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    /// <summary>Whether a flag is on the server's command line.</summary>
    private static bool CommandLineHas(string flag) =>
        Environment.GetCommandLineArgs().Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));

    private Dictionary<string, object> ServerInfo(float now, int players)
    {
        // Averaged over the frames since the last report.
        float seconds = Math.Max(0.001f, now - fpsWindowStart);
        float fps = framesSinceReport / seconds;
        // Reading fps resets the window, so ServerInfo must be called once per full report.
        framesSinceReport = 0;
        fpsWindowStart = now;

        return new Dictionary<string, object>
        {
            { "name", CommandLineValue("-name") ?? "" },
            { "world", ZNet.World?.m_name ?? "" },
            { "version", global::Version.CurrentVersion.ToString() },
            { "players", players },
            { "fps", Math.Round(fps, 1) },
            { "uptime", Math.Floor(now) },
            { "crossplay", CommandLineHas("-crossplay") }
        };
    }

    /// <summary>Every global key currently set.</summary>
    private static List<string> GlobalKeys()
    {
        try { return ZoneSystem.instance?.GetGlobalKeys() ?? new List<string>(); }
        catch { return new List<string>(); }
    }

    /// <summary>Global key names map onto a lookup-friendly dictionary so the
    /// individual settings below are plain reads.</summary>
    private static Dictionary<string, string> GlobalKeyValues(List<string> keys)
    {
        var values = new Dictionary<string, string>();
        foreach (var raw in keys)
        {
            int space = raw.IndexOf(' ');
            string name = (space < 0 ? raw : raw.Substring(0, space)).ToLowerInvariant();
            // Names are lower-cased and later keys of the same name win; a key with no space maps
            // to an empty value.
            values[name] = space < 0 ? "" : raw.Substring(space + 1).Trim();
        }

        return values;
    }

    private static Dictionary<string, object> WorldInfo(List<string> keys)
    {
        long day = -1;
        try { if (EnvMan.instance != null) day = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()); }
        catch { }

        var bossList = new List<object>();
        foreach (var boss in BossNames)
            if (keys.Any(k => string.Equals(k, boss.Key, StringComparison.OrdinalIgnoreCase))) bossList.Add(boss.Value);

        return new Dictionary<string, object>
        {
            { "day", day },
            { "bosses", bossList },
            { "bossesTotal", BossNames.Count }
        };
    }

    /// <summary>Every global key but defeated_* (those are in "bosses").</summary>
    private static Dictionary<string, object> WorldSettings(Dictionary<string, string> present)
    {
        var settings = new Dictionary<string, object>();
        foreach (var kv in present)
        {
            if (kv.Key.StartsWith("defeated_", StringComparison.Ordinal)) continue;
            settings[kv.Key] = kv.Value;
        }

        return settings;
    }

    /// <summary>Each multiplier as the name Valheim shows, plus the switches.</summary>
    private static Dictionary<string, object> WorldModifiers(Dictionary<string, string> present)
    {
        var modifiers = new Dictionary<string, object>();
        bool set = false;

        foreach (var (check, options) in Sliders)
        {
            var keys = options.SelectMany(o => o.Keys).Select(KeyName).Distinct().ToList();
            // Only this slider's keys that are set are compared, with values normalised, so
            // "resourcerate 150.0" matches the "1.5x" option.
            var wanted = new HashSet<string>(keys.Where(present.ContainsKey).Select(k => Normalise($"{k} {present[k]}".Trim())));
            string level;
            if (wanted.Count == 0)
                level = "Normal";
            else
            {
                // The tuple default has a null Label, so no exact match gives "Custom".
                level = options.FirstOrDefault(opt => wanted.SetEquals(opt.Keys.Select(Normalise))).Label;
                if (level == null) level = "Custom";

                // A resource rate matching no option is shown as its multiplier: "resourcerate
                // 125" gives "1.25x".
                if (level == "Custom" && check == "resources" && present.TryGetValue("resourcerate", out var rate)
                    && float.TryParse(rate, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var percent))
                    level = (percent / 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x";
                set = true;
            }
            modifiers[check] = level;
        }

        var switches = Switches.Where(sw => present.ContainsKey(sw.Key)).Select(sw => (object)sw.Label).ToList();
        modifiers["switches"] = switches;
        if (switches.Count > 0) set = true;

        present.TryGetValue("preset", out var preset2);
        // A preset with ':' or '_' is not shown as its name; the label comes from whether any
        // slider or switch is set.
        if (!string.IsNullOrEmpty(preset2) && !preset2.Contains(":") && !preset2.Contains("_"))
            modifiers["preset"] = Title(preset2);
        else
            modifiers["preset"] = set ? "Custom" : "Normal";

        return modifiers;
    }

    private static string KeyName(string keyAndValue) => keyAndValue.Split(' ')[0];

    private static string Normalise(string keyAndValue)
    {
        // "resourcerate 100" and "resourcerate 100.000" mean the same thing but
        // do not compare equal as written, so the value is compared as a number.
        var parts = keyAndValue.Split(' ');
        // A key with no value is returned as it is; a value that is not a number is left
        // unchanged.
        if (parts.Length < 2) return parts[0];
        if (!float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
            return keyAndValue;
        return parts[0] + " " + v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Title(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();

    private static List<object> ModList() =>
        Chainloader.PluginInfos.Values.Select(info =>
        {
            var metadata = info.Metadata;
            return (object)new Dictionary<string, object>
            {
                { "guid", metadata.GUID },
                { "name", metadata.Name },
                { "version", metadata.Version?.ToString() ?? "" }
            };
        }).ToList();

    private Dictionary<string, object> NewReport() => new Dictionary<string, object>
    {
        { "v", 3 },
        { "game", "valheim" },
        { "modVersion", Version },
        { "token", key.Value.Trim() },
        { "commandsAllowed", allowCommands.Value }
    };

    /// <summary>The regular report: players, server and world, with settings,
    /// modifiers and mods every so often and bans when they change.</summary>
    private void SendFullReport(float now)
    {
        lastReportAt = now;

        var report = NewReport();
        var players = PlayerList();
        var keys = GlobalKeys();

        report["server"] = ServerInfo(now, players.Count);
        report["players"] = players;
        report["numPlayers"] = players.Count;
        report["world"] = WorldInfo(keys);

        // Settings, modifiers and mods go out on the first report, then at most once every 600
        // seconds.
        if (now - lastFullDetailsAt >= FullDetailsEverySeconds)
        {
            lastFullDetailsAt = now;
            var present = GlobalKeyValues(keys);
            // Sent every so often rather than on every report.
            report["settings"] = WorldSettings(present);
            report["modifiers"] = WorldModifiers(present);
            report["mods"] = ModList();
        }

        var banned = ZNet.instance.Banned;
        var bansNow = string.Join("\n", banned);
        // Bans are sent on the first report and then only when the joined list changes.
        if (bansNow != lastBansSent)
        {
            lastBansSent = bansNow;
            report["bans"] = banned.ToList();
        }

        var chat = TakeChat();
        report["chat"] = chat;
        Post(report, chat);
    }

    private void Post(Dictionary<string, object> body, List<Dictionary<string, object>> chat)
    {
        string target = (url.Value ?? "").Trim();
        // A URL that is not http or https sends nothing; the queued chat stays in the queue.
        if (!target.StartsWith("https://") && !target.StartsWith("http://")) return;

        // Set before the task starts, so a second Update cannot start another send before this one
        // ends.
        Interlocked.Exchange(ref sending, 1);
        string json = Json.Write(body);
        var log = Logger;

        Task.Run(async () =>
        {
            bool retry = true;
            try
            {
                using (HttpResponseMessage res = await PostOnce(target, json).ConfigureAwait(false))
                {
                    string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (res.IsSuccessStatusCode)
                    {
                        retry = false;
                        // Exchange returns the old count, so the recovery line is logged once, on
                        // the first success after failures.
                        if (Interlocked.Exchange(ref failuresInARow, 0) > 0) log.LogInfo("Reports are getting through again");
                        try { Commands.OnReportReply(Json.Parse(text)); } catch { }
                    }
                    else
                    {
                        int code = (int)res.StatusCode;
                        retry = code == 429 || code >= 500;

                        // Logs the first failure and then every 20th after it (counts 1, 21,
                        // 41...), so a long outage does not flood the log.
                        if (Interlocked.Increment(ref failuresInARow) % 20 == 1)
                            log.LogWarning($"CaltaRo refused the report ({code}): {Trim(text)}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Interlocked.Increment(ref failuresInARow) % 20 == 1)
                    log.LogWarning("Couldn't reach CaltaRo: " + ex.GetBaseException().Message);
            }
            finally
            {
                // Chat goes back only for failures worth retrying: no response at all, 429 or 5xx.
                // Other refusals drop it, so a rejected report is not sent again and again.
                if (retry && chat.Count > 0) PutBack(chat);
                if (Volatile.Read(ref failuresInARow) > 0) justFailed = true;
                Interlocked.Exchange(ref sending, 0);
            }
        });
    }

    private static async Task<HttpResponseMessage> PostOnce(string target, string json)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    return await Http.PostAsync(target, content).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (attempt == 0)
            {
                // A request error on the first attempt is tried once more.
            }
        }
    }

    /// <summary>
    /// Cuts the site's reply to MaxQueuedChat (200) characters for the log; null gives an empty
    /// string.
    /// </summary>
    private static string Trim(string s) => s == null ? "" : s.Length <= MaxQueuedChat ? s : s.Substring(0, MaxQueuedChat);

    private float lastFailAt = -1000f;
    #endregion
}
