// Stand-in for a Valheim dedicated server with BepInEx: it loads the mod as BepInEx does and runs
// the game's frames, about 60 a second. Players' clients are the lines typed on standard input;
// what the server does in return (disconnects, messages to clients) is printed.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using ZalraLor;

const string Usage = "Usage: join NAME ID · leave NAME · shout NAME TEXT · say NAME TEXT · whisper NAME TEXT · die NAME · key TEXT · quit";

string Arg(string flag)
{
    int i = Array.FindLastIndex(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

ZNet.instance = new ZNet();
ZNet.World = new World { m_name = Arg("-world") ?? "Dedicated" };
EnvMan.instance = new EnvMan();
ZoneSystem.instance = new ZoneSystem();
ZRoutedRpc.instance = new ZRoutedRpc();
ZRoutedRpc.instance.Delivered += (peer, method, parameters) =>
{
    // A call to a peer that has gone reaches no one.
    if (ZNet.instance.GetPeer(peer) is ZNetPeer to) Console.WriteLine($"{method} to {to.m_playerName}: {parameters.Last()}");
};
Console.WriteLine($"Dedicated server \"{Arg("-name")}\" on port {Arg("-port") ?? "2456"}, world {ZNet.World.m_name}"
    + (args.Contains("-crossplay") ? ", crossplay" : ""));

// The mod's own assembly is handed to the loader directly, whereas real BepInEx finds its plug-ins
// by scanning the DLL files in the BepInEx/plugins folder.
Chainloader.Load(typeof(Plugin).Assembly, Environment.CurrentDirectory);
Console.WriteLine(Usage);

var typed = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) typed.Add(line);
    typed.Add("quit");
}) { IsBackground = true }.Start();

long lastUid = 0;
var clock = Stopwatch.StartNew();
while (true)
{
    while (typed.TryTake(out string line))
        if (!Handle(line)) return;
    Chainloader.Frame((float)clock.Elapsed.TotalSeconds);
    Thread.Sleep(16);
}

bool Handle(string line)
{
    string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    string verb = words.FirstOrDefault()?.ToLowerInvariant() ?? "";
    string rest = words.Length > 1 ? words[1] : "";
    string[] nameAndText = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    string name = nameAndText.FirstOrDefault() ?? "";
    string text = nameAndText.Length > 1 ? nameAndText[1] : "";
    ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => string.Equals(p.m_playerName, name, StringComparison.OrdinalIgnoreCase));

    switch (verb)
    {
        case "quit":
            return false;
        case "key" when rest != "":
            ZoneSystem.instance.SetGlobalKey(rest);
            Console.WriteLine("Global keys: " + string.Join(", ", ZoneSystem.instance.GetGlobalKeys()));
            break;
        case "join" when peer == null && name != "" && text != "" && !text.Contains(' '):
            ++lastUid;
            ZNet.instance.m_peers.Add(new ZNetPeer
            {
                m_uid = lastUid, m_playerName = name, m_socket = new ZSocket(text), m_characterID = new ZDOID(lastUid, 1)
            });
            Console.WriteLine($"{name} ({text}) connected");
            break;
        case "leave" when peer != null:
            ZNet.instance.m_peers.Remove(peer);
            Console.WriteLine($"{peer.m_playerName} disconnected");
            break;
        case "shout" or "say" or "whisper" when peer != null && text != "":
            var type = verb == "shout" ? Talker.Type.Shout : verb == "say" ? Talker.Type.Normal : Talker.Type.Whisper;
            ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_uid, ZRoutedRpc.PackChat(peer, type, text));
            break;
        case "die" when peer != null:
            ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_uid, ZRoutedRpc.Pack(peer.m_uid, peer.m_characterID, "OnDeath"));
            peer.m_characterID = new ZDOID(peer.m_uid, peer.m_characterID.ID + 1);
            Console.WriteLine($"{peer.m_playerName} died and respawned");
            break;
        default:
            Console.WriteLine((name != "" && peer == null && verb is "leave" or "shout" or "say" or "whisper" or "die"
                ? $"Nobody called {name} is on. " : "") + Usage);
            break;
    }
    return true;
}
