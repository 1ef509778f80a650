// Stand-ins for other installed mods, to give the server something to share: one listens for
// changes of its settings, the other reads them once at startup.
using BepInEx;
using UnityEngine;

namespace SampleMods;

public enum Difficulty
{
    Easy,
    Normal,
    Hard
}

[BepInPlugin("sample.listening", "Listening Sample", "1.0.0")]
public class ListeningMod : BaseUnityPlugin
{
    private void Awake()
    {
        Config.Bind("General", "Speed", 1.5f, "Walking speed factor");
        Config.Bind("General", "Difficulty", Difficulty.Normal, "How hard the world is");
        Config.Bind("General", "Greeting", "Welcome", "Shown when a player joins");
        Config.Bind("Keys", "Hotkey", KeyCode.F5, "Opens the mod's window");
        Config.SettingChanged += (_, e) =>
            Logger.LogInfo($"{e.ChangedSetting.Definition} is now {e.ChangedSetting.GetSerializedValue()}");
    }
}

[BepInPlugin("sample.startup", "Startup Sample", "1.0.0")]
public class StartupMod : BaseUnityPlugin
{
    private void Awake()
    {
        var enabled = Config.Bind("General", "Enabled", true, "Turns the mod on");
        var stackSize = Config.Bind("General", "StackSize", 50, "Items in one stack");
        Config.Bind("Notify", "Webhook", "https://hooks.example.invalid/abc", "Where events are posted");
        Logger.LogInfo($"Read at startup: Enabled = {enabled.Value}, StackSize = {stackSize.Value}");
    }
}
