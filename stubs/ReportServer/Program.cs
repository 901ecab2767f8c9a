// Stand-in for the CaltaRo report server, on 127.0.0.1 only. It takes the mod's reports, hellos
// and command checks, prints what arrived, and hands out the commands typed on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

const string Usage = "Usage: say TEXT · tell PLAYERID TEXT · kick PLAYERID · ban PLAYERID · unban PLAYERID";

var keys = new HashSet<string>();
int port = 5080;
double pollSeconds = 3;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--key": keys.Add(args[i + 1]); break;
        case "--poll": pollSeconds = double.Parse(args[i + 1]); break;
        default: Console.WriteLine("Options: --port N · --key KEY (more than once for more keys) · --poll SECONDS"); return;
    }
}

var pending = new List<JsonObject>();   // typed commands not yet answered by a result
int lastId = 0;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Report server on http://127.0.0.1:{port}/api/mod/report, keys: {string.Join(", ", keys)}");
Console.WriteLine(Usage);

new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) Type(line.Trim());
}) { IsBackground = true }.Start();

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string path = context.Request.Url.AbsolutePath;
    var (status, reply) = (404, "{}");
    try
    {
        var body = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()).AsObject();
        bool known = keys.Contains((string)body["token"] ?? "");
        (status, reply) = path switch
        {
            "/api/mod/report" when !known => (401, "{\"error\":\"unknown key\"}"),
            "/api/mod/report" => Report(body),
            "/api/mod/hello" => Hello(body),
            "/api/mod/commands" when !known => (401, "{\"error\":\"unknown key\"}"),
            "/api/mod/commands" => Check(body),
            _ => (404, "{}")
        };
        if (status == 401) Console.WriteLine($"Refused {path}: unknown key \"{body["token"]}\"");
    }
    catch (Exception e)
    {
        (status, reply) = (400, new JsonObject { ["error"] = e.Message }.ToJsonString());
    }
    byte[] bytes = Encoding.UTF8.GetBytes(reply);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, string) Report(JsonObject body)
{
    var server = body["server"].AsObject();
    Console.WriteLine($"Report (mod {body["modVersion"]}, commands allowed: {body["commandsAllowed"]}) from port {server["port"]}");
    if (server.ContainsKey("name"))
        Console.WriteLine($"  server: \"{server["name"]}\", world {server["world"]}, version {server["version"]}, players {server["players"]}, fps {server["fps"]}, up {server["uptime"]} s, crossplay {server["crossplay"]}");
    if (body["players"] is JsonArray players)
        Console.WriteLine("  players: " + List(players.Select(p => $"{p["name"]} ({p["userId"]})")));
    if (body["world"] is JsonObject world)
        Console.WriteLine($"  world: day {world["day"]}, bosses {List(world["bosses"].AsArray().Select(b => (string)b))} ({world["bosses"].AsArray().Count} of {world["bossesTotal"]})");
    if (body["settings"] is JsonObject settings)
        Console.WriteLine("  settings: " + List(settings.Select(s => (s.Key + " " + s.Value).Trim())));
    if (body["modifiers"] is JsonObject modifiers)
        Console.WriteLine("  modifiers: " + List(modifiers.Select(m => m.Key + " "
            + (m.Value is JsonArray list ? "[" + string.Join(", ", list.Select(x => (string)x)) + "]" : (string)m.Value))));
    if (body["mods"] is JsonArray mods)
        Console.WriteLine("  mods: " + List(mods.Select(m => $"{m["name"]} {m["version"]} ({m["guid"]})")));
    if (body["bans"] is JsonArray bans)
        Console.WriteLine("  bans: " + List(bans.Select(b => (string)b)));
    foreach (var line in body["chat"]?.AsArray() ?? new JsonArray())
        Console.WriteLine($"  {line["event"] ?? line["category"]}: {line["sender"]} ({line["userId"]}): {line["text"]}");
    return (200, new JsonObject { ["pollSeconds"] = pollSeconds }.ToJsonString());
}

(int, string) Hello(JsonObject body)
{
    Console.WriteLine($"Hello (mod {body["modVersion"]}): \"{body["name"]}\", port {body["port"]}, world {body["world"]}, players {body["players"]}"
        + (body["keyRefused"] != null ? ", keyRefused " + body["keyRefused"] : ""));
    return (200, "{}");
}

(int, string) Check(JsonObject body)
{
    lock (pending)
    {
        foreach (var result in body["results"]?.AsArray() ?? new JsonArray())
        {
            Console.WriteLine($"Result {result["id"]}: ok {result["ok"]}, {result["message"]}");
            pending.RemoveAll(c => (string)c["id"] == (string)result["id"]);
        }
        return (200, new JsonObject { ["commands"] = new JsonArray(pending.Select(c => (JsonNode)c.DeepClone()).ToArray()) }.ToJsonString());
    }
}

void Type(string line)
{
    string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    string op = words.FirstOrDefault()?.ToLowerInvariant() ?? "";
    string rest = words.Length > 1 ? words[1] : "";
    string[] playerAndText = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var command = op switch
    {
        "say" when rest != "" => new JsonObject { ["text"] = rest },
        "tell" when playerAndText.Length == 2 => new JsonObject { ["player"] = playerAndText[0], ["text"] = playerAndText[1] },
        "kick" or "ban" or "unban" when playerAndText.Length == 1 => new JsonObject { ["player"] = rest },
        _ => null
    };
    if (command == null)
    {
        Console.WriteLine(Usage);
        return;
    }
    lock (pending)
    {
        command["id"] = "c" + ++lastId;
        command["op"] = op;
        pending.Add(command);
    }
    Console.WriteLine($"Command {command["id"]} ({op}) waits for the mod's next check");
}

static string List(IEnumerable<string> items) => items.Any() ? string.Join(", ", items) : "none";
