using HarmonyLib;
using UnityEngine;

namespace HelResurrection;

/// <summary>350 ms tap / hold split, free of engine and controller state.</summary>
public sealed class HoldGesture
{
    public enum Result { None, Tap, Hold, Cancelled }
    float started;
    bool active, held;
    public void Begin(float now) { started = now; active = true; held = false; }
    public void Reset() { active = held = false; }

    public Result Step(bool down, bool valid, float now)
    {
        // Steps do nothing until Begin arms the gesture.
        if (!active) return Result.None;
        if (!valid) { Reset(); return Result.Cancelled; }
        // Threshold is elapsed seconds, not current phase.
        held |= now - started >= 0.35f;
        if (down) return held ? Result.Hold : Result.None;
        // A release before 0.35 s is a tap; after a hold it ends quietly.
        bool wasTap = !held;
        Reset();
        return wasTap ? Result.Tap : Result.None;
    }
}

/// <summary>Vanilla Use keeps its exact 350 ms semantics, while held Use begins the ritual on an eligible gravestone.</summary>
[HarmonyPatch(typeof(TombStone), "Interact")]
public static class UseInteraction
{
    static readonly HoldGesture gesture = new HoldGesture();
    static TombStone pending;
    static bool alternate, replay;

    public static bool Down => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
    public static string KeyLabel => Localization.instance.Localize("$KEY_Use");

    public static void Reset()
    {
        pending = null;
        gesture.Reset();
    }

    static bool Prefix(TombStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        if (replay || character != Player.m_localPlayer || Client.Waiting || Client.InChamber
                || !Network.Eligible(Plugin.Data(__instance), out _)) return true;
        if (!hold)
        {
            // Valheim has no press event here; Use is already held by the interaction that probed the object.
            pending = __instance;
            alternate = alt;
            gesture.Begin(Time.unscaledTime);
        }
        __result = false;
        return false;
    }

    public static bool Tick(Player player, TombStone target, bool valid)
    {
        return Process(player, target, valid, Down, Time.unscaledTime);
    }

    public static bool Process(Player player, TombStone target, bool valid, bool down, float now)
    {
        TombStone armed = pending;
        // The gesture is cancelled if the player looks away from the armed grave.
        HoldGesture.Result result = gesture.Step(down, valid && armed && armed == target, now);
        if (result == HoldGesture.Result.Tap)
        {
            Reset();
            // A tap replays the vanilla interaction unchanged.
            replay = true;
            try { armed.Interact(player, false, alternate); }
            finally { replay = false; }
        }
        else if (result == HoldGesture.Result.Cancelled || !down)
        {
            Reset();
        }
        return result == HoldGesture.Result.Hold;
    }
}
