using BepInEx.Configuration;

namespace ServerConfigSync;

// Determines what is sent to clients.
public enum SyncMode
{
    All,
    Whitelist,
    Blacklist
}
