// Stand-in for the game's session flow (spawn, respawn, logout, shutdown), the saved profile, and the HUD, camera,
// chat, menus, input, localization and audio managers that the plug-in reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Profiles stay in memory in this stub, while the game saves them as files.
/// </summary>
public sealed class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;
    private Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private Vector3? m_logoutPoint, m_homePoint;

    internal PlayerProfile(string name, long id)
    {
        m_playerName = name;
        m_playerID = id;
    }

    internal string GetName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer) SetLogoutPoint(Player.m_localPlayer.transform.position);
    }

    public void SetLogoutPoint(Vector3 point) => m_logoutPoint = point;
    internal Vector3? GetLogoutPoint() => m_logoutPoint;
    internal void ClearLogoutPoint() => m_logoutPoint = null;
    internal void SetCustomSpawnPoint(Vector3 point) => m_homePoint = point;
    internal Vector3? GetCustomSpawnPoint() => m_homePoint;
    internal void SavePlayerData(Player player) => m_customData = new Dictionary<string, string>(player.m_customData);

    internal void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        player.m_customData = new Dictionary<string, string>(m_customData);
    }
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    internal PlayerProfile m_playerProfile;
    private bool m_requestRespawn;
    private float m_respawnWait, m_respawnDelay;

    // A player joining the world spawns at once.
    private void Awake()
    {
        instance = this;
        m_requestRespawn = m_playerProfile != null;
        UpdateRespawn(0);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnWait = 0;
        m_respawnDelay = delay;
    }

    private void Update() => UpdateRespawn(Time.deltaTime);

    private void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn) return;
        m_respawnWait += dt;
        if (m_respawnWait < m_respawnDelay || !FindSpawnPoint(out var point, out _, dt)) return;
        m_requestRespawn = false;
        SpawnPlayer(point);
    }

    // The profile's logout point while it has one, else the bed, else the world's spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        var logout = m_playerProfile.GetLogoutPoint();
        usedLogoutPoint = logout.HasValue;
        // With neither point set, the stub spawns at the origin, while the game uses the start
        // location.
        point = logout ?? m_playerProfile.GetCustomSpawnPoint() ?? Vector3.zero;
        if (!ZNetScene.instance.IsAreaReady(point)) return false;
        m_playerProfile.ClearLogoutPoint();
        return true;
    }

    private void SpawnPlayer(Vector3 point)
    {
        var old = Player.m_localPlayer;
        if (old)
        {
            m_playerProfile.SavePlayerData(old);
            ZNetScene.instance.Destroy(old.gameObject);
        }
        var player = Instantiate(ZNetScene.instance.GetPrefab("Player"), point, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        m_playerProfile.LoadPlayerData(player);
        player.OnSpawned();
    }

    // Saves, then leaves the world: the session's objects go, the game and its plug-ins stay loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        SavePlayerProfile();
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => SavePlayerProfile();

    private void SavePlayerProfile()
    {
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.SaveLogoutPoint();
        Wire.Log.Write($"saved {m_playerProfile.GetName()}, logout point {m_playerProfile.GetLogoutPoint()?.ToString() ?? "none"}");
    }
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    // Fades the black screen in while the local player is dead or missing, and out otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        var dark = !player || player.IsDead();
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, dark ? 1 : 0, dt);
        m_loadingScreen.gameObject.SetActive(m_loadingScreen.alpha > 0);
    }
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // A few metres behind and above the local player, looking at it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        transform.position = player.transform.position - player.transform.forward * 4 + Vector3.up * 2.5f;
        transform.rotation = Quaternion.LookRotation(player.GetEyePoint() - transform.position);
    }
}

public sealed class Chat : MonoBehaviour
{
    public static Chat instance;
    internal string m_npcLine = "";

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Nobody types in the stand-in game.
    public bool HasFocus() => false;

    /// <summary>
    /// Keeps only the latest topic and text and ignores the other arguments, while the game floats
    /// the text over the talker for a time.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) =>
        m_npcLine = topic + ": " + text;
}

// No menu is ever opened in the stand-in game.
public static class Menu
{
    public static bool IsVisible() => false;
}

public static class InventoryGui
{
    public static bool IsVisible() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class Minimap
{
    public static bool IsOpen() => false;
}

public static class ZInput
{
    /// <summary>
    /// Only Use is bound, to E, so other buttons never read as pressed, unlike the game's full
    /// bindings.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode> { ["Use"] = KeyCode.E };

    public static bool GetButton(string name) => buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    internal static string GetBoundKeyString(string name) => buttons.TryGetValue(name, out var key) ? key.ToString() : name;
}

public sealed class Localization
{
    public static Localization instance = new Localization();

    /// <summary>
    /// Only $KEY_ tokens change, to a key or button name, while the game also translates the other
    /// $ tokens.
    /// </summary>
    public string Localize(string text) => Regex.Replace(text, @"\$KEY_(\w+)", m => ZInput.GetBoundKeyString(m.Groups[1].Value));
}

public static class AudioMan
{
    private static float m_sfxVolume = 1;

    /// <summary>
    /// Fixed at full here, while the game follows the player's volume setting.
    /// </summary>
    public static float GetSFXVolume() => m_sfxVolume;
}

public sealed class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1;

    private void Awake()
    {
        instance = this;
        var music = new GameObject("Music").AddComponent<AudioSource>();
        music.transform.SetParent(transform, false);
        music.clip = AudioClip.Create("Music", 8000 * 60, 1, 8000, false);
        music.loop = true;
        music.Play();
    }
}
