/*
 * Hooks Valheim's local player death so that the respawn is held back until Client allows it,
 * while the gravestone is linked to the corpse and stores a return position. The death patches
 * share Creating and CreatedGrave. The OnDeath prefix sets Creating. The TombStone.Setup postfix
 * records and tags the grave. The CreateTombStone postfix supplies a grave when none was made. The
 * RequestRespawn prefix hands both to Client.Wait. Update rebinds Network whenever the routed RPC
 * instance changes, then ticks Network and Client. The rest of the file smooths hold and revival
 * progress and plays local and nearby ritual audio from server packets.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;

namespace HelResurrection;

// Core rewiring of Valheim's player respawn lifecycle.
[BepInPlugin(Id, "Hel Resurrection", "0.3.44")]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
[BepInIncompatibility("org.bepinex.plugins.resurrection")]
[Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "selbedor.helresurrection";
    /// <summary>
    /// Stored on the player ZDO as the uid of its grave, so the corpse can find its gravestone.
    /// </summary>
    public const string GraveKey = Id + ".grave";
    /// <summary>
    /// Stored on the grave as the corpse's ZDOID; KeepMarker also reads the same key as a bool on
    /// the corpse ZDO.
    /// </summary>
    public const string WaitingKey = Id + ".waiting";
    /// <summary>
    /// Stored on the grave as the death position raised 0.1 units.
    /// </summary>
    public const string ReturnKey = Id + ".returnFeet";
    public static Plugin Instance;

    private Harmony harmony;
    private ZRoutedRpc bound;
    /// <summary>
    /// Set only between the OnDeath prefix and its finalizer, so TagGrave, EmptyGrave and
    /// DelayRespawn act only on calls made during that window.
    /// </summary>
    internal static Player Creating;
    internal static TombStone CreatedGrave;

    public static ZDO Data(Component c)
    {
        // Null when the component is null or destroyed (Unity bool test) or has no ZNetView.
        return c ? c.GetComponent<ZNetView>()?.GetZDO() : null;
    }

    void Awake()
    {
        Instance = this;
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Hel Resurrection functional prototype loaded. Not a public release.");
    }

    void Update()
    {
        // When the instance changes, including to null, the revive point is dropped and handlers
        // are reset and registered once on the new instance.
        if (!ReferenceEquals(bound, ZRoutedRpc.instance))
        {
            Client.RevivePoint = null;
            bound = ZRoutedRpc.instance;
            Network.Reset();
            if (bound != null) Network.Register(bound);
        }
        Network.Tick();
        Client.Tick();
    }

    void LateUpdate()
    {
        // LateUpdate runs after every Update, so these see the state Client.Tick produced this
        // frame.
        Chamber.Pose();
        Overlay.Draw();
        ChamberMusic.Tick();
    }

    void OnDestroy()
    {
        Client.Reset();
        RitualAudio.Destroy();
        ChamberMusic.Destroy();
        // Removes only the patches registered under this Id.
        harmony?.UnpatchAll(Id);
        Overlay.Destroy();
    }

    internal static void Error(Exception e)
    {
        Instance.Logger.LogWarning(e.ToString());
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class Death
    {
        static bool Prefix(Player __instance)
        {
            // Other players' deaths run vanilla untouched.
            if (__instance != Player.m_localPlayer) return true;
            if (ChamberSafety.Protected(__instance))
            {
                // Skipping vanilla OnDeath leaves the player alive; the finalizer still clears
                // Creating.
                return false;
            }
            // A chamber visit that is not a wait is cancelled before the new death resets Client.
            if (Client.InChamber && !Client.Waiting) Client.Cancel();
            Client.Reset();
            Creating = __instance;
            CreatedGrave = null;
            return true;
        }

        /// <summary>
        /// Runs even when OnDeath throws, so Creating never leaks into unrelated tombstone setups.
        /// </summary>
        static void Finalizer() => Creating = null;
    }

    [HarmonyPatch(typeof(TombStone), "Setup")]
    static class TagGrave
    {
        static void Postfix(TombStone __instance)
        {
            // Tombstones set up outside a local death are left untagged.
            if (!Creating) return;
            CreatedGrave = __instance;
            // Links player to grave and grave to player, so either side can locate the other.
            Data(Creating).Set(GraveKey, Data(__instance).m_uid);
            Data(__instance).Set(WaitingKey, Creating.GetZDOID());
            Data(__instance).Set(ReturnKey, Creating.transform.position + Vector3.up * 0.1f);
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    static class EmptyGrave
    {
        static void Postfix(Player __instance)
        {
            // Acts only when vanilla made no tombstone for the dying local player. Setup on the
            // new instance then goes through TagGrave, because Creating is still set.
            if (__instance != Creating || CreatedGrave) return;
            GameObject prefab = (GameObject)AccessTools.Field(typeof(Player), "m_tombstone").GetValue(__instance);
            GameObject instance = GameObject.Instantiate(prefab, __instance.GetCenterPoint(), __instance.transform.rotation);
            instance.GetComponent<TombStone>().Setup(__instance.GetPlayerName(), __instance.GetPlayerID());
        }
    }

    [HarmonyPatch(typeof(Game), "RequestRespawn")]
    static class DelayRespawn
    {
        static bool Prefix(bool afterDeath)
        {
            // Vanilla respawn proceeds for requests not after death, when Client permits it, or
            // when no grave was tagged.
            if (!afterDeath || Client.AllowRespawn || !Creating || !CreatedGrave) return true;
            Client.Wait(Creating, CreatedGrave);
            return false;
        }
    }

    // Preserve the visible gravestone for the whole long wait after local despawn.
    [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
    static class KeepMarker
    {
        static bool Prefix(TombStone __instance)
        {
            ZDO grave = Data(__instance);
            ZDO corpse = grave == null ? null : ZDOMan.instance.GetZDO(grave.GetZDOID(WaitingKey));
            // Despawn is skipped only while the linked corpse ZDO exists, is flagged waiting and
            // is still dead.
            return corpse == null || !corpse.GetBool(WaitingKey) || !corpse.GetBool(ZDOVars.s_dead);
        }
    }

    [HarmonyPatch(typeof(TombStone), "GetHoverText")]
    static class Hover
    {
        static void Postfix(TombStone __instance, ref string __result)
        {
            // The prompt is added only when the local player is neither waiting nor in the chamber
            // and Network rates this grave eligible.
            if (Client.Waiting || Client.InChamber || !Network.Eligible(Data(__instance), out _)) return;
            __result += "\n[Hold " + UseInteraction.KeyLabel + "] Pray";
        }
    }

    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    static class ReviveSpawn
    {
        // Only this immediate spawn may use the distant chamber.
        static bool Prefix(ref Vector3 point, ref bool usedLogoutPoint, ref bool __result)
        {
            // Without a revive point the vanilla spawn search runs.
            if (!Client.RevivePoint.HasValue) return true;
            point = Client.RevivePoint.Value;
            usedLogoutPoint = true;
            // The reference position is moved first so the area around the point can load;
            // __result stays false until it is ready.
            ZNet.instance.SetReferencePosition(point);
            __result = ZNetScene.instance.IsAreaReady(point);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class Respawned
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Client.Spawned(__instance);
        }
    }

    // Keep the saved return point instead of the temporary altar as the logout point.
    [HarmonyPatch(typeof(PlayerProfile), "SaveLogoutPoint")]
    static class SafeLogoutPoint
    {
        static void Postfix(PlayerProfile __instance)
        {
            // Replaces whatever vanilla just saved, so the altar is never stored as the logout
            // point.
            if (Client.ReturnPoint.HasValue) __instance.SetLogoutPoint(Client.ReturnPoint.Value);
        }
    }

    [HarmonyPatch(typeof(Game), "Logout")]
    static class Logout
    {
        static void Prefix() => Client.PrepareLogout();
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    static class Shutdown
    {
        static void Prefix() => Client.PrepareLogout();
    }
}

/// <summary>Two-second hold-to-respawn timer with release discarding accumulated progress.</summary>
public sealed class RespawnHold
{
    public const float Seconds = 2;
    public float Progress { get; private set; }

    /// <summary>
    /// A started value of -1 means the hold has not begun.
    /// </summary>
    public void Reset() { started = -1; Progress = 0; }

    /// <summary>
    /// Example: held from t=5.0 gives Progress 0.5 at 6.0 and returns true at 7.0. One frame
    /// released or disallowed restarts from zero.
    /// </summary>
    public bool Step(bool down, bool allowed, float now)
    {
        if (!down || !allowed) { Reset(); return false; }
        if (started < 0) started = now;
        Progress = Mathf.Clamp01((now - started) / Seconds);
        return Progress >= 1;
    }

    float started = -1;
}

/// <summary>Freshness guard and interpolation for the server-authoritative fraction.</summary>
public sealed class RevivalProgress
{
    /// <summary>
    /// received is the local arrival time of the last sample, serverTime its send time, lastFrame
    /// the last Evaluate time; sample is -1 when there is none.
    /// </summary>
    float received, displayed, lastFrame;
    double serverTime;
    float sample = -1;

    /// <summary>
    /// A sample goes stale 0.7 s after it arrives.
    /// </summary>
    public bool Active(float now) { return sample >= 0 && now - received < 0.7f; }

    public void Reset() { sample = -1; displayed = 0; }

    public void Receive(float value, double sentAt, float now)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || double.IsNaN(sentAt) || double.IsInfinity(sentAt)) return;
        // A negative value is an explicit clear.
        if (value < 0) { Reset(); return; }
        // The display snaps when resuming from staleness or when the server drops by more than
        // 0.05 (e.g. 0.6 to 0.5); smaller changes stay smoothed.
        if (!Active(now) || value < sample - 0.05f) { displayed = value; lastFrame = now; }
        sample = Mathf.Clamp01(value);
        serverTime = sentAt;
        received = now;
    }

    public float Evaluate(float now, double networkTime)
    {
        if (!Active(now)) return 0;
        // Extrapolates at 0.25 per second of sample age, with age capped at 0.7 s. For example,
        // sample 0.4 at age 0.2 predicts 0.45. The cap of 0.99 keeps completion for the server,
        // and the display moves at most 0.75 per second.
        float age = (float)Math.Max(0, Math.Min(0.7, networkTime - serverTime));
        float predicted = Mathf.Clamp(sample + age / 4f, 0, 0.99f);
        displayed = Mathf.MoveTowards(displayed, predicted, Mathf.Max(0, now - lastFrame) * 0.75f);
        lastFrame = now;
        return displayed;
    }
}

/// <summary>Local and nearby ritual audio, with late joiners starting at the elapsed position.</summary>
public static class RitualAudio
{
    public const float HearingRange = 18;
    public const float FadeSeconds = 0.2f;
    static AudioClip prayer, revival;
    static AudioSource source;
    static GameObject root;
    static float gain;
    static bool ending;
    /// <summary>
    /// One positional voice per sender ZDOID.
    /// </summary>
    static readonly Dictionary<ZDOID, RemoteVoice> remote = new Dictionary<ZDOID, RemoteVoice>();
    static readonly HashSet<ZDOID> completedCues = new HashSet<ZDOID>();

    public static int RemotePlaying => remote.Values.Count(v => v.Source && v.Source.isPlaying);
    public static bool CompletionPlaying => remote.Values.Any(v => v.Stage == 3 && v.Source && v.Source.isPlaying);
    public static bool Active => source && source.isPlaying;
    public static bool Reviving { get; private set; }
    public static float Gain => gain;
    public static float Volume => source ? source.volume : 0;

    static void EnsureRoot()
    {
        if (!root)
        {
            root = new GameObject("Hel ritual audio");
            root.transform.SetParent(Plugin.Instance.transform, false);
            source = root.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0;
            root.AddComponent<RitualAudioPump>();
        }
    }

    /// <summary>
    /// Each clip is loaded once and cached until Destroy.
    /// </summary>
    static AudioClip Clip(bool revive)
    {
        return revive
            ? revival ? revival : revival = ChamberMusic.LoadWav("HelResurrection.Revival.wav", "Reviving on altar")
            : prayer ? prayer : prayer = ChamberMusic.LoadWav("HelResurrection.Prayer.wav", "Praying at gravestone");
    }

    public static void Start(bool revive)
    {
        EnsureRoot();
        source.Stop();
        source.clip = Clip(revive);
        source.outputAudioMixerGroup = null; // SFX slider applied to the finished level below.
        // Starts silent; Envelope ramps gain to 1 over 0.06 s.
        source.volume = 0;
        gain = 0;
        ending = false;
        Reviving = revive;
        source.Play();
    }

    /// <summary>Fades the local cue out.</summary>
    public static void End() => ending = true;

    internal static void Tick()
    {
        // With no mixer group, the SFX slider is applied by multiplying the envelope gain.
        float sfx = Mathf.Clamp01(AudioMan.GetSFXVolume());
        if (source)
        {
            // Fades the local cue out once there is no game or local player.
            if (!Game.instance || !Player.m_localPlayer) ending = true;
            gain = Envelope(source, gain, ending);
            source.volume = gain * sfx;
            // Stops only after the fade reaches zero, so the cue never cuts off abruptly.
            if (ending && gain <= 0) source.Stop();
        }
        // Iterates a copy because finished entries are removed inside the loop.
        foreach (KeyValuePair<ZDOID, RemoteVoice> entry in remote.ToArray())
        {
            RemoteVoice v = entry.Value;
            // A voice fades when there is no game or player, when the listener is beyond
            // HearingRange, or when a non-completion cue has gone 0.9 s without a refresh.
            bool apart = !Game.instance || !Player.m_localPlayer || v.Stage != 3 && Time.unscaledTime - v.Seen > 0.9f
                || Vector3.Distance(Player.m_localPlayer.transform.position, v.Source.transform.position) > HearingRange;
            if (apart) v.Ending = true;
            if (v.Stage == 3 && !v.Source.isPlaying) v.Ending = true;
            v.Gain = Envelope(v.Source, v.Gain, v.Ending);
            v.Source.volume = v.Gain * sfx;
            if (v.Ending && v.Gain <= 0) { UnityEngine.Object.Destroy(v.Source.gameObject); remote.Remove(entry.Key); }
        }
    }

    static float Envelope(AudioSource audio, float level, bool fade)
    {
        // Rises to 1 in 0.06 s and falls in 0.2 s; at deltaTime 0.02, a fade drops 0.1 per frame.
        level = Mathf.MoveTowards(level, fade ? 0 : 1, Time.unscaledDeltaTime / (fade ? FadeSeconds : 0.06f));
        // Also caps by remaining clip time, e.g. 0.1 s left caps at 0.5, so the clip's end fades
        // out.
        return audio.isPlaying && audio.clip ? Mathf.Min(level, Mathf.Clamp01((audio.clip.length - audio.time) / FadeSeconds)) : level;
    }

    // stage: 0 end, 1 prayer, 2 revival, 3 ordinary completion
    public static void Receive(long sender, ZPackage packet)
    {
        // Only packets sent by the server, at most 96 bytes long, are read.
        if (sender != Network.ServerId || packet.GetArray().Length > 96) return;
        try
        {
            ZDOID id = packet.ReadZDOID();
            int stage = packet.ReadInt();
            Vector3 point = packet.ReadVector3();
            double started = packet.ReadDouble();
            Player local = Player.m_localPlayer;
            // Drops the local player's own prayer and revival cues, ZDOID.None, unknown stages and
            // non-finite points.
            if (!local || id == local.GetZDOID() && stage != 3 || id == ZDOID.None || stage < 0 || stage > 3
                    || float.IsNaN(point.sqrMagnitude) || float.IsInfinity(point.sqrMagnitude)) return;
            // An end cue fades an existing voice regardless of distance.
            if (stage == 0) { if (remote.TryGetValue(id, out RemoteVoice old)) old.Ending = true; return; }
            if (Vector3.Distance(local.transform.position, point) > HearingRange) return;
            // Elapsed time on the network clock; up to 0.5 s negative is tolerated and clamped to
            // 0 when played.
            double position = ZNet.instance.GetTimeSeconds() - started;
            if (double.IsNaN(position) || double.IsInfinity(position) || position < -0.5) return;
            // A completion cue only notifies Client and records the id; it returns before any
            // voice is created.
            if (stage == 3) { Client.WakeSoundConfirmed(id); completedCues.Add(id); return; }
            EnsureRoot();
            if (!remote.TryGetValue(id, out RemoteVoice voice))
            {
                voice = new RemoteVoice();
                remote.Add(id, voice);
                GameObject gameObject = new GameObject("Nearby Hel ritual");
                gameObject.transform.SetParent(root.transform, false);
                voice.Source = gameObject.AddComponent<AudioSource>();
                voice.Source.playOnAwake = false;
                voice.Source.loop = false;
                voice.Source.spatialBlend = 1;
                voice.Source.rolloffMode = AudioRolloffMode.Linear;
                voice.Source.minDistance = 3;
                voice.Source.maxDistance = HearingRange;
                voice.Source.dopplerLevel = 0;
            }
            voice.Source.transform.position = point;
            voice.Seen = Time.unscaledTime;
            // A repeat of the same stage just moves the voice and renews Seen. A new stage
            // restarts from the elapsed position, e.g. 3.2 s into the clip; if that position is
            // past the clip's end, nothing is played.
            if (voice.Stage != stage || voice.Ending)
            {
                voice.Source.Stop();
                voice.Source.clip = Clip(stage == 2);
                voice.Stage = stage;
                voice.Gain = stage == 3 ? 1 : 0;
                voice.Ending = false;
                voice.Source.volume = voice.Gain * Mathf.Clamp01(AudioMan.GetSFXVolume());
                if (position < voice.Source.clip.length) { voice.Source.time = (float)Math.Max(0, position); voice.Source.Play(); }
            }
        }
        catch (Exception e) { Plugin.Error(e); }
    }

    /// <summary>Feeds a local completion cue for the grave through Receive.</summary>
    internal static void Awaken(ZDOID grave, Vector3 point)
    {
        // Writes fields in the order Receive reads them; SetPos(0) rewinds the packet, and
        // ServerId as sender passes Receive's check.
        ZPackage p = new ZPackage();
        p.Write(grave);
        p.Write(3);
        p.Write(point);
        p.Write(ZNet.instance.GetTimeSeconds());
        p.SetPos(0);
        Receive(Network.ServerId, p);
    }

    internal static void ClearRemote()
    {
        foreach (RemoteVoice voice in remote.Values) if (voice.Source) UnityEngine.Object.Destroy(voice.Source.gameObject);
        remote.Clear();
        completedCues.Clear();
    }

    public static void Destroy()
    {
        ClearRemote();
        if (source) source.Stop();
        if (root) UnityEngine.Object.Destroy(root);
        if (prayer) UnityEngine.Object.Destroy(prayer);
        if (revival) UnityEngine.Object.Destroy(revival);
        // Nulling lets EnsureRoot and Clip rebuild everything on next use.
        root = null; source = null; revival = null; prayer = null; gain = 0;
    }

    sealed class RemoteVoice
    {
        public AudioSource Source;
        public float Gain, Seen;
        public int Stage;
        public bool Ending;
    }
}

/// <summary>
/// Added to the audio root by EnsureRoot, so Tick runs each LateUpdate only once some audio has
/// started.
/// </summary>
public sealed class RitualAudioPump : MonoBehaviour
{
    void LateUpdate() => RitualAudio.Tick();
}
