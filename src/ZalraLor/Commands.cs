using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;

namespace ZalraLor
{
    /// <summary>
    /// Runs the admin actions the dashboard asks for (kick, ban, say and so on).
    /// It asks the report server every few seconds, runs whatever comes back on
    /// the game's own thread, and reports what happened.
    ///
    /// A message that will not read or run is dropped and named rather than
    /// guessed at.
    /// </summary>
    internal static class Commands
    {
        /// <summary>
        /// One client serves every check, and reusing it avoids opening a new connection each time.
        /// A check that outlasts 10 seconds throws, and Ask counts that as a failure.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>A player id exactly as the dashboard writes one.</summary>
        private static readonly Regex PlayerId =
            new Regex(@"^(7656119\d{10}|[A-Za-z][A-Za-z0-9]{1,15}_[0-9A-Za-z-]{4,48})$");

        private const int MaxText = 200;
        private const int MaxPerAsk = 20;
        private const float RepeatEverySeconds = 2f;    // keeps the notice on screen; see Show()
        private const float HoldSeconds = 8f;

        /// <summary>Set by OnReportReply from the last reply; read on this thread.</summary>
        private static float pollSeconds = 3f;

        /// <summary>
        /// Starting far in the past makes the first Tick ask at once instead of waiting a full
        /// interval.
        /// </summary>
        private static float lastAskAt = -1000f;
        /// <summary>
        /// This flag lets only one check be in flight. Whichever path ends the check must set it
        /// back to 0, or no further checks are ever made.
        /// </summary>
        private static int asking;              // 0 or 1, claimed with Interlocked

        // The game thread and the web request both touch Pending and Results;
        // every read and write of those stays inside this lock.
        private static readonly object Gate = new object();
        private static readonly List<Dictionary<string, object>> Pending =
            new List<Dictionary<string, object>>();
        private static readonly List<object> Results = new List<object>();
        /// <summary>
        /// DoneOrder records the order in which ids were added to Done, so the oldest one can be
        /// forgotten first.
        /// </summary>
        private static readonly Queue<string> DoneOrder = new Queue<string>();
        private static readonly HashSet<string> Done = new HashSet<string>();
        private static int failures;            // Volatile, with no lock

        /// <summary>A notice still on screen, kept fresh until it lapses.</summary>
        private class Showing
        {
            /// <summary>0 means everyone.</summary>
            public long Peer;
            public string Text;
            public float Until;
            public float Next;
        }
        private static readonly List<Showing> Repeats = new List<Showing>();

        /// <summary>
        /// Why a player just left and when it happened, kept until it is read once.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, float>> Removed =
            new Dictionary<string, KeyValuePair<string, float>>();

        /// <summary>
        /// A null id becomes "", and a leading "Steam_" is dropped whatever its case. So "Steam_X"
        /// and "X" count as the same player when ids are compared or used as keys.
        /// </summary>
        private static string Norm(string id) =>
            id == null ? "" :
            id.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase) ? id.Substring(6) : id;

        /// <summary>Why a player just left, when it was us. Read once.</summary>
        public static string WhyRemoved(string userId)
        {
            string key = Norm(userId);
            KeyValuePair<string, float> entry;
            if (key == "" || !Removed.TryGetValue(key, out entry)) return null;

            // Removed whether or not it is still fresh, so it answers only once.
            Removed.Remove(key);
            // A reason older than 60 seconds is treated as not ours and gives null.
            return Time.realtimeSinceStartup - entry.Value < 60f ? entry.Key : null;
        }

        private static void MarkRemoved(string userId, string why)
        {
            Removed[Norm(userId)] = new KeyValuePair<string, float>(why, Time.realtimeSinceStartup);
        }

        /// <summary>Take the pace the server suggests, when it suggests one we can trust.</summary>
        public static void OnReportReply(object reply)
        {
            var map = reply as Dictionary<string, object>;
            // The parser gives every JSON number as a double, so any other type means the field is
            // absent or malformed.
            if (map == null || !map.TryGetValue("pollSeconds", out object v) || !(v is double p)) return;
            // Values outside 1 to 60 seconds are ignored, and the previous pace stays.
            if (p >= 1 && p <= 60) pollSeconds = (float)p;
        }

        /// <summary>Run from the mod's own update, a second at a time.</summary>
        public static void Tick(string reportUrl, string token, ManualLogSource log)
        {
            float now = Time.realtimeSinceStartup;
            // Notices are refreshed before new commands run, so a notice added in this tick first
            // repeats in a later one.
            if (Repeats.Count > 0) RepeatNotices(now);
            RunPending(log);

            // Doubles for each failure in a row and waits at most a minute.
            float wait = Math.Min(60f, pollSeconds * (1 << Math.Min(Volatile.Read(ref failures), 5)));
            if (now - lastAskAt >= wait && Interlocked.CompareExchange(ref asking, 1, 0) == 0)
            {
                lastAskAt = now;
                Ask(reportUrl, token, log);
            }
        }

        private static void Ask(string reportUrl, string token, ManualLogSource log)
        {
            List<object> results;
            lock (Gate)
            {
                // Results are taken out before sending. If the send fails they are put back in the
                // finally block.
                results = Results.ToList();
                Results.Clear();
            }

            // The command address is the report address with its final "/report" replaced, so
            // ".../report" becomes ".../commands".
            string target = reportUrl.EndsWith("/report")
                ? reportUrl.Substring(0, reportUrl.Length - "/report".Length) + "/commands" : null;
            if (target == null)
            {  // no command address to ask
                Interlocked.Exchange(ref asking, 0);
                return;
            }

            string json = Json.Write(new Dictionary<string, object>
            {
                { "token", token }, { "results", results },
            });

            Task.Run(async () =>
            {
                bool delivered = false;
                try
                {
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage res = await Http.PostAsync(target, content).ConfigureAwait(false))
                    {
                        string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        delivered = res.IsSuccessStatusCode;
                        // Commands are taken only from a success reply. Any other status, or an
                        // exception, leaves Pending untouched.
                        if (delivered) TakeCommands(body);
                        else if (res.StatusCode == HttpStatusCode.BadRequest)
                            log.LogWarning("CaltaRo turned down a command check: " + body);
                    }
                }
                catch (Exception) { }   // counted as a failure below
                finally
                {
                    // A failed check backs off and holds on to what it can send.
                    if (delivered) Interlocked.Exchange(ref failures, 0);
                    else Interlocked.Increment(ref failures);

                    if (!delivered && results.Count > 0)
                        lock (Gate) { Results.InsertRange(0, results); }
                    Interlocked.Exchange(ref asking, 0);
                }
            });
        }

        private static void TakeCommands(string body)
        {
            object parsed;
            try { parsed = Json.Parse(body); } catch { return; }
            var reply = parsed as Dictionary<string, object>;
            if (reply == null || !reply.TryGetValue("commands", out object c) || !(c is List<object> list)) return;

            lock (Gate)
            {
                // At most 20 commands are kept from one reply, and the rest are dropped. Entries
                // that are not objects are skipped.
                foreach (object o in list.Take(MaxPerAsk))
                    if (o is Dictionary<string, object> item) Pending.Add(item);
            }
        }

        private static void RunPending(ManualLogSource log)
        {
            List<Dictionary<string, object>> work;
            lock (Gate)
            {
                if (Pending.Count == 0) return;
                work = Pending.ToList();
                Pending.Clear();
            }
            foreach (Dictionary<string, object> cmd in work)
            {
                string id = Str(cmd, "id");
                // A command with no id, or with an id already seen, is skipped. This way a command
                // sent again after a lost reply runs only once.
                if (id == "" || Done.Contains(id)) continue;
                // The id is remembered before running, so a command that throws is also never
                // retried.
                Remember(id);

                bool ok;
                string message;
                // An exception becomes a failed result carrying its innermost message, so one bad
                // command does not stop the rest.
                try { ok = Do(cmd, out message); }
                catch (Exception e) { ok = false; message = e.GetBaseException().Message; }
                log.LogInfo("Command " + Str(cmd, "op") + " " + id + ": " + message);

                lock (Gate)
                {
                    Results.Add(new Dictionary<string, object>
                    {
                        { "id", id }, { "ok", ok }, { "message", message },
                    });
                }
            }
        }

        private static void Remember(string id)
        {
            Done.Add(id);
            DoneOrder.Enqueue(id);
            // Only the last 500 ids are kept. An id older than that would run again if it came
            // back.
            while (DoneOrder.Count > 500)
                Done.Remove(DoneOrder.Dequeue());
        }

        private static bool Do(Dictionary<string, object> cmd, out string message)
        {
            var net = ZNet.instance;
            // The id is taken exactly as written, so a Steam id keeps all its
            // 17 digits and names the real player.
            string player = Str(cmd, "player").Trim();
            string op = Str(cmd, "op");

            // These four actions need a player id. Any id that does not match the pattern is
            // refused before anything runs.
            if ((op == "kick" || op == "ban" || op == "unban" || op == "tell") && !PlayerId.IsMatch(player))
            {
                message = "Not a player id";
                return false;
            }

            switch (op)
            {
                case "say":
                case "tell":
                {
                    string text = Clean(Str(cmd, "text"));
                    if (text == "") { message = "No text"; return false; }
                    // Someone who left between picking this and it running no
                    // longer has a client to show it to.
                    long peer = 0;
                    if (op == "tell")
                    {
                        ZNetPeer to = FindPeer(player);
                        // A player who is not online is reported as done, not as a failure.
                        if (to == null) { message = player + " is not online"; return true; }
                        peer = to.m_uid;
                    }
                    Show(peer, text);
                    message = "Sent";
                    return true;
                }

                case "kick":
                {
                    ZNetPeer target = FindPeer(player);
                    if (target == null) { message = player + " is not online"; return true; }
                    MarkRemoved(player, "kick");    // before the disconnect it causes
                    net.Kick(Plugin.UserIdOf(target));
                    message = "Kicked " + target.m_playerName;
                    return true;
                }

                case "ban":
                    // An id may not be connected yet; banning by id keeps them
                    // out either way. Kicking only matters while they are here.
                    MarkRemoved(player, "ban");
                    // The ban uses the id as written, not the form with "Steam_" removed.
                    net.Ban(player);
                    ZNetPeer online = FindPeer(player);
                    if (online != null) net.Kick(Plugin.UserIdOf(online));
                    message = "Banned " + player;
                    return true;

                case "unban":
                    net.Unban(Norm(player));
                    // An id made of 7656119 followed by 10 more digits is unbanned both bare and
                    // with "Steam_" in front, so either stored form is cleared.
                    if (Regex.IsMatch(Norm(player), @"^7656119\d{10}$"))
                        net.Unban("Steam_" + Norm(player));
                    message = "Unbanned " + player;
                    return true;

                default:
                    message = "Unknown action";
                    return false;
            }
        }

        /// <summary>One readable line: no markup, no longer than MaxText.</summary>
        private static string Clean(string text)
        {
            // Removing < and > stops the text from forming markup tags. Every run of whitespace,
            // including line breaks, becomes one space.
            text = Regex.Replace(text.Replace("<", "").Replace(">", ""), @"\s+", " ").Trim();
            // Longer text is cut to its first 200 characters.
            return text.Length <= MaxText ? text : text.Substring(0, MaxText);
        }

        /// <summary>
        /// Shown once it arrives, but kept coming for a few seconds so it stays
        /// on a busy screen.
        /// </summary>
        private static void Show(long peer, string text)
        {
            float now = Time.realtimeSinceStartup;
            Send(peer, text);
            Repeats.Add(new Showing
            {
                Peer = peer,
                Text = text,
                Until = now + HoldSeconds,
                Next = now + RepeatEverySeconds
            });
        }

        private static void Send(long peer, string text)
        {
            // Peer 0 means every ready peer. Peers that are still connecting get nothing,
            // including later repeats.
            if (peer != 0)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ShowMessage", 2, text);
                return;
            }
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p.IsReady())
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, "ShowMessage", 2, text);
        }

        private static void RepeatNotices(float now)
        {
            // Walking backwards lets RemoveAt drop a notice without skipping the next one.
            for (int i = Repeats.Count - 1; i >= 0; i--)
            {
                Showing s = Repeats[i];
                // Notices are kept half a second past Until before being removed.
                if (now > s.Until + 0.5f) { Repeats.RemoveAt(i); continue; }
                if (now < s.Next) continue;
                // The next send is counted from now, not from the missed time, so a late tick
                // sends once instead of catching up.
                s.Next = now + RepeatEverySeconds;
                Send(s.Peer, s.Text);
            }
        }

        private static ZNetPeer FindPeer(string player)
        {
            string want = Norm(player);
            // Only ready peers are matched, so a player still connecting counts as not online.
            return ZNet.instance.GetPeers().FirstOrDefault(p => p.IsReady() && Norm(Plugin.UserIdOf(p)) == want);
        }

        private static string Str(Dictionary<string, object> d, string key) =>
            d.TryGetValue(key, out object v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    }
}
