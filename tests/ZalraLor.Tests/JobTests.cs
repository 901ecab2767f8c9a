/*
 * Each test builds a Host from config text, drives players, chat, deaths and bans through the
 * game's shared instances, then waits with Until for the bodies the mod posts and asserts on them,
 * their arrival times and the chat feed. The feed entries read kind|sender|text. Setting Reply
 * changes what the mod is answered, and that is how refusals and dashboard commands reach it.
 * ZNet.instance is read only after the wait, because the mod changes peers and bans as it runs.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ZalraLor.Tests;

/// <summary>One test for each job the mod does, through the mod as the server starts it.</summary>
public class JobTests
{
    [Fact]
    public void LoadWritesTheSettingsAndPatchesTheChatHook()
    {
        using var host = new Host();

        // The leading newline makes each name match only at the start of a line, never inside a
        // longer name, so none of these settings may sit on the file's first line.
        string cfg = File.ReadAllText(host.ConfigPath);
        foreach (string setting in new[] { "Key", "Url", "ReportEverySeconds", "SendChat", "SendNearbyChat", "AllowCommands", "SayHello" })
            Assert.Contains("\n" + setting + " = ", cfg);
        // A Host made with no config text still writes this key, and the same value comes back as
        // the token of every report in the other tests.
        Assert.Contains("Key = fgs_rk_test", cfg);

        var ann = host.Join("Ann", "Steam_76561198000000001");
        host.Run(2.5f);
        host.Chat(ann, Talker.Type.Normal, "hello there");
        // Normal talk appears in the feed with the kind nearby. Until waits for it in any report,
        // not a given one.
        host.Until(() => host.Feed().Contains("nearby|Ann|hello there"), "the line in a report");
    }

    [Fact]
    public void FullReportCarriesPlayersServerWorldAndDetailsAndBansOnlyWhenChanged()
    {
        using var host = new Host();
        host.Join("Ann", "Steam_76561198000000001");
        // One boss key, one world setting with a value and one ban, so each part of the full
        // report has a single entry to check.
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        ZoneSystem.instance.SetGlobalKey("resourcerate 150");
        ZNet.instance.Ban("Steam_76561198000000009");

        host.Until(() => host.Received("report").Count == 1, "the first report");
        var first = host.Received("report")[0];
        Assert.Equal("Ann", (string)first["players"][0]["name"]);
        Assert.Equal("Steam_76561198000000001", (string)first["players"][0]["userId"]);
        Assert.Equal(1, (int)first["numPlayers"]);
        Assert.Equal("fgs_rk_test", (string)first["token"]);
        Assert.Equal(2456, (int)first["server"]["port"]);
        Assert.Equal("Midgard", (string)first["server"]["world"]);
        Assert.Equal(1, (int)first["server"]["players"]);
        // Only the sign of the day is checked.
        Assert.True((long)first["world"]["day"] >= 0);
        // Of the keys set, only defeated_eikthyr counts as a boss, which gives one name out of
        // seven.
        Assert.Equal("Eikthyr", (string)first["world"]["bosses"].AsArray().Single());
        Assert.Equal(7, (int)first["world"]["bossesTotal"]);
        // The same key shows twice. In settings it is raw name and value, and in modifiers 150 is
        // read as a rate, 150 / 100 = 1.5x. Combat has no key, so it reads Normal.
        Assert.Equal("{\"resourcerate\":\"150\"}", first["settings"].ToJsonString());
        Assert.Equal("1.5x", (string)first["modifiers"]["resources"]);
        Assert.Equal("Normal", (string)first["modifiers"]["combat"]);
        Assert.Equal("[{\"guid\":\"com.caltaro.mod\",\"name\":\"CaltaRo Mod\",\"version\":\"0.1.3\"}]", first["mods"].ToJsonString());
        Assert.Equal("[\"Steam_76561198000000009\"]", first["bans"].ToJsonString());

        // The second report still lists players but leaves out mods, settings and bans, none of
        // which changed since the first.
        host.Until(() => host.Received("report").Count == 2, "the second report");
        var second = host.Received("report")[1];
        Assert.NotNull(second["players"]);
        Assert.Null(second["mods"]);
        Assert.Null(second["settings"]);
        Assert.Null(second["bans"]);

        // A new ban brings bans back as the whole list in banning order, not just the added id.
        ZNet.instance.Ban("Bob_abcd1234");
        host.Until(() => host.Received("report").Count == 3, "the third report");
        Assert.Equal("[\"Steam_76561198000000009\",\"Bob_abcd1234\"]", host.Received("report")[2]["bans"].ToJsonString());
    }

    [Fact]
    public void ShoutsAndNearbyChatArriveWithinTheFlushTimeButWhispersAndCommandsDoNot()
    {
        using var host = new Host();
        var ann = host.Join("Ann", "Steam_76561198000000001");
        // With the first report already in, the chat below must travel in the second one, index 1.
        host.Until(() => host.Received("report").Count == 1, "the first report");
        host.Run(21);   // past the time an arrival shout is taken for

        // Taken before the first line is said, so at - said is the delay from chat to report.
        float said = host.Now;
        host.Chat(ann, Talker.Type.Shout, "anyone at the portal?");
        host.Chat(ann, Talker.Type.Normal, "over here");
        host.Chat(ann, Talker.Type.Whisper, "a secret");
        host.Chat(ann, Talker.Type.Shout, "/help");
        host.Until(() => host.Received("report").Count == 2, "the chat");

        var (chat, at) = host.ReceivedAt("report")[1];
        // Arriving 3 to 5 seconds later shows the lines are held for a flush time, neither sent at
        // once nor left for the next full report.
        Assert.InRange(at - said, 3f, 5f);
        // Skip(1) drops Ann's join. The whisper and the line starting with / never appear.
        Assert.Equal(new[] { "shout|Ann|anyone at the portal?", "nearby|Ann|over here" }, host.Feed().Skip(1));
        Assert.Equal("Steam_76561198000000001", (string)chat["chat"][0]["userId"]);
    }

    [Fact]
    public void JoinsDeathsAndLeavesGoToTheChatFeed()
    {
        using var host = new Host();
        var bob = host.Join("Bob", "Bob_abcd1234");
        // A second of frames between joining and dying keeps the three events in this order.
        host.Run(1);
        host.Die(bob);
        // Taking the peer straight out of m_peers is enough for the mod to report a leave.
        ZNet.instance.m_peers.Remove(bob);

        host.Until(() => host.Feed().Count == 3, "three events");
        Assert.Equal(new[] { "join|Bob|Bob joined the server", "death|Bob|Bob died", "leave|Bob|Bob left the server" }, host.Feed());
        // Whichever report came last, its first chat entry carries Bob's id as well as his name.
        Assert.Equal("Bob_abcd1234", (string)host.Received("report").Last()["chat"][0]["userId"]);
    }

    [Fact]
    public void WithoutAWorkingKeyOnlyAHelloGoesOut()
    {
        // "Key =" leaves the key empty.
        using (var host = new Host("Key ="))
        {
            host.Join("Ann", "Steam_76561198000000001");
            // Nothing for 59 seconds, then a hello soon after, so the hello waits about a minute.
            // The extra five seconds show it is sent once.
            host.Run(59);
            Assert.Empty(host.Received("hello"));
            host.Until(() => host.Received("hello").Count == 1, "the hello");
            host.Run(5);

            var hello = host.Received("hello").Single();
            // The whole body: no token, an empty name, and no keyRefused field when the key is
            // only missing.
            Assert.Equal("{\"v\":1,\"game\":\"valheim\",\"modVersion\":\"0.1.3\",\"name\":\"\",\"port\":2456,\"world\":\"Midgard\",\"players\":1}", hello.ToJsonString());
            Assert.Empty(host.Received("report"));
        }

        using (var host = new Host())
        {
            // Every answer is 401, the server's reply to a key it does not know.
            host.Reply = (path, body) => (401, "{}");
            host.Until(() => host.Received("report").Count == 1, "the refused report");
            host.Until(() => host.Received("hello").Count == 1, "the hello");
            Assert.True((bool)host.Received("hello")[0]["keyRefused"]);

            // After 500 more seconds there is still only the refused report. The next one comes at
            // least 599 seconds after the first.
            host.Run(500, 1);
            Assert.Single(host.Received("report"));
            host.Until(() => host.Received("report").Count == 2, "the slow report");
            Assert.True(host.ReceivedAt("report")[1].At - host.ReceivedAt("report")[0].At >= 599f);
        }
    }

    [Fact]
    public void DashboardCommandsRunAndTheirResultsGoBack()
    {
        using var host = new Host("Key = fgs_rk_test\nAllowCommands = true");
        host.Join("Ann", "Steam_76561198000000001");
        var bob = host.Join("Bob", "Bob_abcd1234");
        ZNet.instance.Ban("Steam_76561198000000009");
        // Players are named three ways: a full id, a bare number matching Ann's id without its
        // prefix, and a bare number for the earlier ban.
        var commands = JsonNode.Parse("""
            {"commands": [
              {"id": "job-1", "op": "say", "text": "Restart in 5 minutes"},
              {"id": "job-2", "op": "tell", "player": "Bob_abcd1234", "text": "hi Bob"},
              {"id": "job-3", "op": "kick", "player": "76561198000000001"},
              {"id": "job-4", "op": "ban", "player": "Bob_abcd1234"},
              {"id": "job-5", "op": "unban", "player": "76561198000000009"}]}
            """).ToJsonString();
        // Every check that brings no results gets all five commands again, and a check with
        // results gets none.
        host.Reply = (path, body) => path.EndsWith("/commands") && body["results"].AsArray().Count == 0
            ? (200, commands) : (200, "{\"commands\":[]}");

        // All five results must come back together in one check body.
        host.Until(() => host.Received("commands").Any(c => c["results"].AsArray().Count == 5), "the results");
        var results = host.Received("commands").Last()["results"].AsArray();
        Assert.Equal(new[] { "job-1 true Sent", "job-2 true Sent", "job-3 true Kicked Ann", "job-4 true Banned Bob_abcd1234", "job-5 true Unbanned 76561198000000009" },
            results.Select(r => $"{r["id"]} {r["ok"]} {r["message"]}"));
        Assert.Equal("fgs_rk_test", (string)host.Received("commands")[0]["token"]);

        // The kick takes Ann off and the ban takes Bob off, so no peers remain. The unban leaves
        // only Bob's id banned.
        Assert.Empty(ZNet.instance.GetPeers());
        Assert.Equal(new[] { "Bob_abcd1234" }, ZNet.instance.Banned);
        var shown = host.Shown;
        // say reaches both players, counted as distinct peer ids, while tell reaches only Bob.
        Assert.Equal(2, shown.Where(s => s.Text == "ShowMessage: Restart in 5 minutes").Select(s => s.Peer).Distinct().Count());
        Assert.Equal(new[] { bob.m_uid }, shown.Where(s => s.Text == "ShowMessage: hi Bob").Select(s => s.Peer).Distinct());

        host.Until(() => host.Feed().Contains("kick|Ann|Ann was kicked") && host.Feed().Contains("ban|Bob|Bob was banned"), "the kick and ban in a report");
    }
}
