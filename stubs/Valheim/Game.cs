// Stand-in for the game's own types on a Valheim dedicated server: the network and its peers,
// the routed calls that carry chat and deaths, the packages they travel in, the world's keys,
// time and version. Only the members the mod and its host call; the host program fills them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class World
{
    public string m_name;
}

/// <summary>A player's connection; its host name is the player's id.</summary>
public class ZSocket
{
    private readonly string hostName;

    public ZSocket(string hostName)
    {
        this.hostName = hostName;
    }

    public string GetHostName() => hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZSocket m_socket;
    public ZDOID m_characterID = ZDOID.None;

    /// <summary>A peer is listed once its handshake is done.</summary>
    public bool IsReady() => true;
}

/// <summary>A running dedicated server.</summary>
public class ZNet
{
    public static ZNet instance;
    public static World World;

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public List<string> Banned { get; } = new List<string>();

    public bool IsServer() => true;

    public bool IsDedicated() => true;

    public List<ZNetPeer> GetPeers() => m_peers.ToList();

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    /// <summary>The world's time, running with the game's clock.</summary>
    public double GetTimeSeconds() => Time.realtimeSinceStartup;

    /// <summary>Disconnects the player whose connection has this host name.</summary>
    public void Kick(string user)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_socket?.GetHostName() == user);
        if (peer == null) return;
        m_peers.Remove(peer);
        Console.WriteLine($"{peer.m_playerName} ({user}) was disconnected");
    }

    public void Ban(string user)
    {
        if (!Banned.Contains(user)) Banned.Add(user);
    }

    public void Unban(string user) => Banned.Remove(user);
}

public class EnvMan
{
    public const double DayLengthSeconds = 1800;

    public static EnvMan instance;

    public long GetDay(double time) => (long)(time / DayLengthSeconds);
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    private readonly List<string> globalKeys = new List<string>();

    /// <summary>Each key as "key" or "key value".</summary>
    public List<string> GetGlobalKeys() => globalKeys.ToList();

    /// <summary>Sets "key" or "key value"; a key already set takes the new value.</summary>
    public void SetGlobalKey(string keyAndValue)
    {
        string name = keyAndValue.Split(' ')[0];
        globalKeys.RemoveAll(k => string.Equals(k.Split(' ')[0], name, StringComparison.OrdinalIgnoreCase));
        globalKeys.Add(keyAndValue);
    }
}

public static class Version
{
    public static readonly System.Version CurrentVersion = new System.Version(0, 220, 5);
}

public class Talker
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}

public class UserInfo
{
    public string Name;
    public string UserId;

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(Name);
        pkg.Write(UserId);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        Name = pkg.ReadString();
        UserId = pkg.ReadString();
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same number for the same text in every process.</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = unchecked((hash ^ c) * 16777619);
        return unchecked((int)hash);
    }
}

/// <summary>Values written one after another and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream, Encoding.UTF8);
        reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public int GetPos() => (int)stream.Position;

    public void SetPos(int pos) => stream.Position = pos;

    public byte[] GetArray() => stream.ToArray();

    public void Write(int value) => writer.Write(value);

    public void Write(long value) => writer.Write(value);

    public void Write(string value) => writer.Write(value ?? "");

    public void Write(ZDOID id)
    {
        writer.Write(id.UserID);
        writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        writer.Write(v.x);
        writer.Write(v.y);
        writer.Write(v.z);
    }

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        writer.Write(data.Length);
        writer.Write(data);
    }

    public int ReadInt() => reader.ReadInt32();

    public long ReadLong() => reader.ReadInt64();

    public string ReadString() => reader.ReadString();

    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());

    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    public ZPackage ReadPackage() => new ZPackage(reader.ReadBytes(reader.ReadInt32()));
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private static long lastMsgID;

    /// <summary>Each call the server sends a client (target peer, method, parameters), for the host to show.</summary>
    public event Action<long, string, object[]> Delivered;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        Delivered?.Invoke(targetPeerID, methodName, parameters);

    /// <summary>
    /// Where every routed call from a client arrives. The stand-in reads it and runs no handler of
    /// its own. Never inlined, so a patch on it always runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(long senderPeerID, ZPackage pkg)
    {
        new RoutedRPCData().Deserialize(pkg);
    }

    /// <summary>A client's chat line as it reaches the server: nearby lines as "Say", the rest as "ChatMessage".</summary>
    public static ZPackage PackChat(ZNetPeer sender, Talker.Type type, string text)
    {
        var user = new UserInfo { Name = sender.m_playerName, UserId = sender.m_socket.GetHostName() };
        return type == Talker.Type.Normal
            ? Pack(sender.m_uid, ZDOID.None, "Say", (int)type, user, text)
            : Pack(sender.m_uid, ZDOID.None, "ChatMessage", new Vector3(), (int)type, user, text);
    }

    /// <summary>A client's routed call to everyone, packed as it reaches the server.</summary>
    public static ZPackage Pack(long senderPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = ++lastMsgID,
            m_senderPeerID = senderPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        foreach (object value in parameters)
        {
            switch (value)
            {
                case int i: data.m_parameters.Write(i); break;
                case string s: data.m_parameters.Write(s); break;
                case Vector3 v: data.m_parameters.Write(v); break;
                case UserInfo user: user.Serialize(ref data.m_parameters); break;
                default: throw new ArgumentException("Can't pack " + value);
            }
        }
        var pkg = new ZPackage();
        data.Serialize(pkg);
        pkg.SetPos(0);
        return pkg;
    }

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }
}
