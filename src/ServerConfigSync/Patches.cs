using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerConfigSync;

// Joins ServerSide and ClientSide to the game's connection and to BepInEx's config files.

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class OnNewConnectionPatch
{
    private static void Postfix(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer()) ServerSide.RegisterPeer(peer);
        else ClientSide.RegisterPeer(peer);
    }
}

[HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
internal static class PeerInfoPatch
{
    private static bool Prefix(ZNet __instance, ZRpc rpc) => !__instance.IsServer() || ServerSide.AllowPeer(rpc);

    // The peer is ready only after the original ran.
    private static void Postfix(ZNet __instance, ZRpc rpc)
    {
        if (__instance.IsServer()) ServerSide.OnPeerInfo(rpc);
    }
}

[HarmonyPatch(typeof(ZNet), "Shutdown")]
internal static class ShutdownPatch
{
    private static void Postfix(ZNet __instance)
    {
        if (__instance.IsServer()) ServerSide.Reset();
        else ClientSide.RestoreAll("disconnected");
    }
}

[HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Save))]
internal static class SavePatch
{
    private static bool Prefix(ConfigFile __instance, out List<KeyValuePair<ConfigEntryBase, string>> __state) =>
        ClientSide.BeforeSave(__instance, out __state);

    // A finalizer, so the server values come back even when the write fails.
    private static void Finalizer(List<KeyValuePair<ConfigEntryBase, string>> __state) => ClientSide.AfterSave(__state);
}

[HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Reload))]
internal static class ReloadPatch
{
    private static void Prefix(ConfigFile __instance) => ClientSide.BeforeReload(__instance);

    // Also when the reload throws, so that _busy stays balanced.
    private static void Finalizer(ConfigFile __instance) => ClientSide.AfterReload(__instance);
}
