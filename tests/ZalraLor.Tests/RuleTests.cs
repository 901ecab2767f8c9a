/*
 * Covers the pieces the jobs stand on. First the Json writer and parser on their own, then,
 * through a Host, how global keys become report modifiers, how chat is filtered, merged and cut,
 * and how the chat switches, command checks, error answers and a pasted key behave. Host tests
 * wait with Until for the mod's reports or checks and read their recorded JSON bodies and arrival
 * times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ZalraLor.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void JsonWritesEscapesAndInvariantNumbersAndReadsNestedValues()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture writes 1.5 as "1,5", so the expected "1.5" proves Write formats numbers
        // invariantly. The finally block restores the culture for later tests on this thread.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            string text = Json.Write(new Dictionary<string, object>
            {
                { "text", "say \"hi\"\\\n\t\u0001" }, { "rate", 1.5 }, { "big", 12345678901L },
                { "nan", double.NaN }, { "list", new List<object> { true, null, "x" } }
            });
            Assert.Equal("{\"text\":\"say \\\"hi\\\"\\\\\\n\\t\\u0001\",\"rate\":1.5,\"big\":12345678901,\"nan\":null,\"list\":[true,null,\"x\"]}", text);
            Assert.Equal("say \"hi\"\\\n\t\u0001", ((Dictionary<string, object>)Json.Parse(text))["text"]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        var parsed = (Dictionary<string, object>)Json.Parse(" {\"a\": [1, {\"b\": \"\\u00e9\\/\"}], \"c\": -2.5e1, \"d\": false} ");
        var list = (List<object>)parsed["a"];
        Assert.Equal(1d, list[0]);
        Assert.Equal("é/", ((Dictionary<string, object>)list[1])["b"]);
        Assert.Equal(-25d, parsed["c"]);
        Assert.Equal(false, parsed["d"]);
    }

    [Theory]
    [InlineData("{\"a\":1,}")]
    [InlineData("[1] x")]
    [InlineData("\"open")]
    [InlineData("tru")]
    [InlineData("{\"a\" 1}")]
    [InlineData("\"\\uZZZZ\"")]
    public void JsonRefusesBadText(string text)
    {
        Assert.Throws<FormatException>(() => Json.Parse(text));
    }

    [Fact]
    public void WorldModifiersNameLevelsCustomRatesSwitchesAndPreset()
    {
        using (var host = new Host())
        {
            // Traced to the expected line, the damage keys give combat Hard, resourcerate 125
            // gives 1.25x, eventrate 42 gives raids Custom, nomap is listed by name under
            // switches, and preset hardcore becomes Hardcore. Death penalty and portals have no
            // key and read Normal.
            foreach (string key in new[] { "playerdamage 85", "enemydamage 150.0", "enemyspeedsize 110", "enemyleveluprate 120",
                         "eventrate 42", "resourcerate 125", "nomap", "preset hardcore" })
                ZoneSystem.instance.SetGlobalKey(key);
            host.Until(() => host.Received("report").Count == 1, "the first report");
            Assert.Equal("{\"combat\":\"Hard\",\"deathPenalty\":\"Normal\",\"resources\":\"1.25x\",\"raids\":\"Custom\",\"portals\":\"Normal\",\"switches\":[\"No map\"],\"preset\":\"Hardcore\"}",
                host.Received("report")[0]["modifiers"].ToJsonString());
        }

        using (var host = new Host())
        {
            // The portal key gives No boss portals. A preset made of settings joined by ':' is
            // reported as Custom, not as a name.
            ZoneSystem.instance.SetGlobalKey("nobossportals");
            ZoneSystem.instance.SetGlobalKey("preset combat_hard:portals_noboss");
            host.Until(() => host.Received("report").Count == 1, "the first report");
            var modifiers = host.Received("report")[0]["modifiers"];
            Assert.Equal("No boss portals", (string)modifiers["portals"]);
            Assert.Equal("Custom", (string)modifiers["preset"]);
        }
    }

    [Fact]
    public void ChatKeepsTheFewerStarsSkipsTheArrivalShoutAndCutsLongLines()
    {
        using var host = new Host();
        var ann = host.Join("Ann", "Steam_76561198000000001");
        host.Until(() => host.Received("report").Count == 1, "the first report");

        // No wait after the first report, so both identical shouts fall in the arrival window and
        // are dropped. Of "f**k", "fuck" and "fu*k" (2, 0 and 1 stars) one line is kept, the one
        // with none. The 600-character line is cut to 500.
        host.Chat(ann, Talker.Type.Shout, "I have arrived");
        host.Chat(ann, Talker.Type.Shout, "I have arrived");
        host.Chat(ann, Talker.Type.Normal, "what the f**k");
        host.Chat(ann, Talker.Type.Normal, "what the fuck");
        host.Chat(ann, Talker.Type.Normal, "what the fu*k");
        host.Chat(ann, Talker.Type.Normal, new string('a', 600));
        host.Until(() => host.Received("report").Count == 2, "the chat");

        Assert.Equal(new[] { "nearby|Ann|what the fuck", "nearby|Ann|" + new string('a', 500) }, host.Feed().Skip(1));
    }

    [Fact]
    public void SendChatAndSendNearbyChatTurnChatOff()
    {
        using (var host = new Host("Key = fgs_rk_test\nSendNearbyChat = false"))
        {
            var ann = host.Join("Ann", "Steam_76561198000000001");
            // 21 seconds puts the shout past the arrival window, so only the switch can stop it.
            host.Run(21);
            host.Chat(ann, Talker.Type.Normal, "nearby line");
            host.Chat(ann, Talker.Type.Shout, "shouted line");
            // Shouts still go out with SendNearbyChat off, but nearby lines do not.
            host.Until(() => host.Feed().Contains("shout|Ann|shouted line"), "the shout");
            Assert.DoesNotContain("nearby|Ann|nearby line", host.Feed());
        }

        using (var host = new Host("Key = fgs_rk_test\nSendChat = false"))
        {
            var ann = host.Join("Ann", "Steam_76561198000000001");
            host.Run(21);
            host.Chat(ann, Talker.Type.Shout, "shouted line");
            // Five seconds covers the flush time, so a shout would have arrived by now. Joins
            // still go through with SendChat off.
            host.Run(5);
            Assert.Equal(new[] { "join|Ann|Ann joined the server" }, host.Feed());
        }
    }

    [Fact]
    public void CommandsRefuseBadIdsAndEmptyTextRunAnIdOnceAndNameUnknownActions()
    {
        using var host = new Host("Key = fgs_rk_test\nAllowCommands = true");
        host.Join("Ann", "Steam_76561198000000001");
        // rule-1's player has a space and is no id. rule-2's text comes to nothing. rule-3 appears
        // twice but must yield one result. rule-4's op is unknown.
        var commands = JsonNode.Parse("""
            {"commands": [
              {"id": "rule-1", "op": "kick", "player": "Steam 7656"},
              {"id": "rule-2", "op": "say", "text": " <> "},
              {"id": "rule-3", "op": "say", "text": "once"},
              {"id": "rule-3", "op": "say", "text": "once"},
              {"id": "rule-4", "op": "dance"}]}
            """).ToJsonString();
        host.Reply = (path, body) => path.EndsWith("/commands") && body["results"].AsArray().Count == 0
            ? (200, commands) : (200, "{\"commands\":[]}");

        host.Until(() => host.Received("commands").Any(c => c["results"].AsArray().Count > 0), "the results");
        // Three more seconds let later checks pass, so a second rule-3 result would be caught.
        host.Run(3);
        var results = host.Received("commands").SelectMany(c => c["results"].AsArray());
        Assert.Equal(new[] { "rule-1 false Not a player id", "rule-2 false No text", "rule-3 true Sent", "rule-4 false Unknown action" },
            results.Select(r => $"{r["id"]} {r["ok"]} {r["message"]}"));
        // The refused kick leaves Ann on.
        Assert.Single(ZNet.instance.GetPeers());
    }

    [Fact]
    public void RateLimitsAndServerErrorsKeepChatAndBackOffWhileOtherRefusalsDropIt()
    {
        // A long report cycle, so a slow first send can't bring the full report in among the retries.
        using var host = new Host("Key = fgs_rk_test\nReportEverySeconds = 60");
        var ann = host.Join("Ann", "Steam_76561198000000001");
        int answered = 0;
        // Answers in order: 503 and 429 to the first two reports, 200 to the third, 400 to the
        // fourth, then 200.
        host.Reply = (path, body) => ++answered switch
        {
            1 => (503, "{}"),
            2 => (429, "{}"),
            4 => (400, "{}"),
            _ => (200, "{\"pollSeconds\":3}")
        };

        host.Until(() => host.Received("report").Count == 3, "two retries");
        var sent = host.ReceivedAt("report");
        Assert.NotNull(sent[0].Body["mods"]);
        // The join survives both the 503 and the 429 and is resent each time.
        Assert.All(sent, r => Assert.Equal("join", (string)r.Body["chat"][0]["event"]));
        // The backoff (3 s, then 6 s), then the returned chat's flush time (3 s).
        Assert.True(sent[1].At - sent[0].At >= 5.9f);
        Assert.True(sent[2].At - sent[1].At >= 8.9f);

        host.Run(1);
        host.Chat(ann, Talker.Type.Normal, "lost line");
        host.Until(() => host.Received("report").Count == 5, "the refused chat and the next full report");
        // The 400 answers the report with "lost line". The next full report carries mods and an
        // empty bans list but no chat, so that line is never resent.
        Assert.Equal("lost line", (string)host.Received("report")[3]["chat"][0]["text"]);
        Assert.NotNull(host.Received("report")[4]["mods"]);
        Assert.Equal("[]", host.Received("report")[4]["bans"]?.ToJsonString());
        Assert.Empty(host.Received("report")[4]["chat"].AsArray());
    }

    [Fact]
    public void APastedKeyIsCleanedOfQuotesAndInvisibleCharacters()
    {
        // A non-breaking space, a zero-width space, a byte-order mark and the surrounding quotes
        // must all be stripped.
        using var host = new Host("Key = \"\u00A0\u200Bfgs_rk_test\uFEFF\"");
        host.Until(() => host.Received("report").Count == 1, "the first report");
        Assert.Equal("fgs_rk_test", (string)host.Received("report")[0]["token"]);
    }
}
