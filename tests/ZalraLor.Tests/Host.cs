using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using ZalraLor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraLor.Tests;

/// <summary>
/// The mod started as the dedicated server starts it, in a folder of its own, with its Url
/// pointed at a receiver on 127.0.0.1.
/// </summary>
internal sealed class Host : IDisposable
{
    // The mod keeps some timers in statics, so the clock only moves forward, from test to test.
    private static float clock = 100f;
    private static long nextUid = 1000;

    private readonly List<(long Peer, string Text)> shown = new List<(long, string)>();
    private readonly HttpListener listener = new HttpListener();
    private readonly List<(string Path, JsonNode Body, float At)> received = new List<(string, JsonNode, float)>();

    /// <summary>The receiver's answer to each request: status and body.</summary>
    public Func<string, JsonNode, (int Status, string Body)> Reply = (path, body) =>
        path.EndsWith("/commands") ? (200, "{\"commands\":[]}") : (200, "{\"pollSeconds\":3}");

    static Host()
    {
        // The mod's sends, the receiver and the frames all want threads at once; none waits for one.
        ThreadPool.SetMinThreads(32, 32);
    }

    public Host(string settings = "Key = fgs_rk_test")
    {
        Folder = Path.Combine(Path.GetTempPath(), "zalralor-" + Guid.NewGuid().ToString("N"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        Task.Run(Serve);

        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        File.WriteAllText(ConfigPath, $"[CaltaRo]\nUrl = {Url}/api/mod/report\n{settings}\n");

        ZNet.instance = new ZNet();
        ZNet.World = new World { m_name = "Midgard" };
        EnvMan.instance = new EnvMan();
        ZoneSystem.instance = new ZoneSystem();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZRoutedRpc.instance.Delivered += (peer, method, args) =>
        {
            lock (shown) shown.Add((peer, method + ": " + args[1]));
        };
        Time.realtimeSinceStartup = clock;
        new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Chainloader.Load(typeof(Plugin).Assembly, Folder);
    }

    public string Folder { get; }
    public string Url { get; }
    public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "com.caltaro.mod.cfg");
    public float Now => clock;

    public List<(long Peer, string Text)> Shown
    {
        get { lock (shown) return shown.ToList(); }
    }

    public List<JsonNode> Received(string what) => ReceivedAt(what).Select(r => r.Body).ToList();

    /// <summary>What reached /api/mod/WHAT, with the mod's clock when it arrived.</summary>
    public List<(JsonNode Body, float At)> ReceivedAt(string what)
    {
        lock (received) return received.Where(r => r.Path == "/api/mod/" + what).Select(r => (r.Body, r.At)).ToList();
    }

    /// <summary>Every chat line and event sent in reports so far, as "event or category|sender|text".</summary>
    public List<string> Feed() => Received("report")
        .SelectMany(r => r["chat"]?.AsArray() ?? new JsonArray())
        .Select(c => $"{c["event"] ?? c["category"]}|{c["sender"]}|{c["text"]}").ToList();

    public ZNetPeer Join(string name, string id)
    {
        long uid = ++nextUid;
        var peer = new ZNetPeer { m_uid = uid, m_playerName = name, m_socket = new ZSocket(id), m_characterID = new ZDOID(uid, 1) };
        ZNet.instance.m_peers.Add(peer);
        return peer;
    }

    public void Chat(ZNetPeer peer, Talker.Type type, string text) =>
        ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_uid, ZRoutedRpc.PackChat(peer, type, text));

    public void Die(ZNetPeer peer) =>
        ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_uid, ZRoutedRpc.Pack(peer.m_uid, peer.m_characterID, "OnDeath"));

    /// <summary>Frames of a tenth of a second (or of step), for this long on the mod's clock.</summary>
    public void Run(float seconds, float step = 0.1f)
    {
        for (float end = clock + seconds; clock < end;)
        {
            clock += step;
            Chainloader.Frame(clock);
            Thread.Sleep(1);
        }
    }

    /// <summary>Frames until the condition holds, for at most ten seconds of real time.</summary>
    public void Until(Func<bool> condition, string what)
    {
        var stop = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < stop, "Timed out waiting for " + what);
            Run(0.1f);
        }
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(Folder, true);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            string path = context.Request.Url.AbsolutePath;
            JsonNode body = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            var (status, reply) = Reply(path, body);
            lock (received) received.Add((path, body, clock));
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
