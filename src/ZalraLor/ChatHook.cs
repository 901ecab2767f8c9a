using System;
using HarmonyLib;
using UnityEngine;

namespace ZalraLor;

// Hook Valheim's routed-RPC dispatcher to observe inbound chat messages
// and death notifications. ZRoutedRpc.RPC_RoutedRPC(long senderPeerID,
// ZPackage pkg) is wrapped. The method hash is read first. If the message
// is one of the two chat methods, its parameters are parsed and passed to
// Plugin.OnChat. A death message is passed to Plugin.OnDeath.
//
// Chat parameters:
//   "ChatMessage": Vector3; int(type); UserInfo; string text.
//   "Say":         int(type); UserInfo; string text.
[HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
internal static class ChatHook
{
    private static readonly int ChatMessageHash =
        "ChatMessage".GetStableHashCode();
    private static readonly int SayHash =
        "Say".GetStableHashCode();

    private static readonly int OnDeathHash =
        "OnDeath".GetStableHashCode();

    private static bool warned;

    /// <summary>
    /// The Prefix returns void, so the original dispatcher always runs after it, whatever is parsed
    /// here.
    /// </summary>
    private static void Prefix(ZPackage pkg)
    {
        if (Plugin.Instance == null || pkg == null)
        {
            return;
        }

        try
        {
            // Peek the method hash without disturbing the reader position.
            int start = pkg.GetPos();
            int methodHash;
            try
            {
                // Skip the fields that precede the method hash in the routed header.
                pkg.ReadLong();
                pkg.ReadLong();
                pkg.ReadLong();
                pkg.ReadZDOID();
                methodHash = pkg.ReadInt();
            }
            finally
            {
                // The finally block restores the position even if a read throws, so the original
                // method reads the package unchanged.
                pkg.SetPos(start);
            }

            // All other routed methods leave here without any further parsing.
            if (methodHash != ChatMessageHash && methodHash != SayHash && methodHash != OnDeathHash)
            {
                return;
            }

            // Full parse via the game's own serializer.
            var data = new ZRoutedRpc.RoutedRPCData();
            // The parse runs on a new package built from the array, so the caller's reader is
            // never advanced.
            data.Deserialize(new ZPackage(pkg.GetArray()));

            if (methodHash == OnDeathHash)
            {
                Plugin.Instance.OnDeath(data.m_senderPeerID, data.m_targetZDO);
            } else {
                ZPackage parameters = data.m_parameters;
                if (methodHash == ChatMessageHash)
                {
                    // Only "ChatMessage" carries a leading Vector3, which must be consumed before
                    // the type.
                    parameters.ReadVector3();
                }

                var type = (Talker.Type)parameters.ReadInt();
                var user = new UserInfo();
                user.Deserialize(ref parameters);
                string text = parameters.ReadString();

                Plugin.Instance.OnChat(
                data.m_senderPeerID, data.m_targetPeerID, type, user, text);
            }

        }
        catch (Exception e)
        {
            // The flag makes only the first failure log a warning; later ones are silent.
            if (!warned)
            {
                warned = true;
                Debug.LogWarning("[CaltaRo] chat hook: " + e.Message);
            }
        }
    }
}
