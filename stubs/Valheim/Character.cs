// Stand-in for the game's characters: damage and death, the local player's input, hover and interaction, emotes,
// graves, and the environment checks (fire, shelter, comfort).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public enum DestructibleType
{
    None = 0,
    Default = 1,
    Character = 2
}

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public sealed class HitData
{
    public float m_damage;
    public ZDOID m_attacker;

    public Character GetAttacker() => ZNetScene.instance?.FindInstance(m_attacker)?.GetComponent<Character>();
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected float m_health = 100;
    private float m_maxAirAltitude;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_maxAirAltitude = transform.position.y;
    }

    public ZDOID GetZDOID() => m_nview.GetZDO()?.m_uid ?? ZDOID.None;
    public bool IsDead() => m_nview.GetZDO()?.GetBool(ZDOVars.s_dead) ?? false;
    public float GetHealth() => m_health;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    /// <summary>
    /// Calls RPC_Damage in-process, passing the owner's id as sender, where the game sends it as a
    /// network call to the owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(m_nview.GetZDO()?.GetOwner() ?? 0, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        ApplyDamage(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit)
    {
        SetHealth(GetHealth() - hit.m_damage);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health) => m_health = health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckDeath()
    {
        if (!IsDead() && GetHealth() <= 0) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
    }
}

public class Humanoid : Character
{
    protected List<ItemDrop.ItemData> m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new List<ItemDrop.ItemData>();
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData;
    public GameObject m_tombstone;
    public Vector3 m_hairColor = new Vector3(0.8f, 0.6f, 0.35f);
    internal GameObject m_hovering;
    internal string m_emote = "";
    internal bool m_warm, m_sheltered;
    internal int m_comfort;
    private float m_nearFireTimer, m_lastHoldInteract;
    private bool m_useHeld;

    protected override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>();
        m_nearFireTimer = 10;
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_nview.GetZDO()?.GetString("playerName", "") ?? "";
    public long GetPlayerID() => m_nview.GetZDO()?.GetLong(ZDOVars.s_playerID) ?? 0;
    public Vector3 GetHairColor() => m_hairColor;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.7f;
    public GameObject GetHoverObject() => m_hovering;
    // Nothing in the stand-in world teleports a player.
    public bool IsTeleporting() => false;
    public bool InEmote() => m_emote != "";
    public void StartEmote(string emote, bool oneshot = true) => m_emote = emote;
    private void StopEmote() => m_emote = "";

    internal void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set("playerName", name);
        m_nview.GetZDO().Set(ZDOVars.s_hairColor, m_hairColor);
    }

    internal void Give(int count)
    {
        for (var i = 0; i < count; i++) m_inventory.Add(new ItemDrop.ItemData());
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        // What the crosshair rests on stays hovered only within reach.
        if (m_hovering && Vector3.Distance(GetEyePoint(), m_hovering.GetComponent<Collider>() is Collider c && c.enabled ? c.bounds.ClosestPoint(GetEyePoint()) : m_hovering.transform.position) > 5) m_hovering = null;
        UpdateEnvStatusEffects(Time.deltaTime);
        if (IsDead()) return;
        // Use: a press interacts once, holding it interacts again at most every 0.2 s.
        var down = ZInput.GetButton("Use");
        if (down && !m_useHeld)
        {
            Interact(m_hovering, false, false);
            m_lastHoldInteract = Time.time;
        }
        else if (down && Time.time - m_lastHoldInteract >= 0.2f)
        {
            Interact(m_hovering, true, false);
            m_lastHoldInteract = Time.time;
        }
        m_useHeld = down;
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go) return;
        go.GetComponentInParent<Interactable>()?.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        StopEmote();
        Wire.Log.Write($"{GetPlayerName()} died");
        CreateTombStone();
        Game.instance.RequestRespawn(10f, afterDeath: true);
    }

    // A grave is made only when the inventory holds items, which move into it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        if (m_inventory.Count == 0) return;
        var grave = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation).GetComponent<TombStone>();
        grave.Store(m_inventory.Count);
        m_inventory.Clear();
        grave.Setup(GetPlayerName(), GetPlayerID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => Wire.Log.Write($"{GetPlayerName()} spawned at {transform.position}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNearFire(Vector3 point) => m_nearFireTimer = 0;

    // The stand-in world has no building pieces, so nothing gives cover or comfort.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InShelter() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetComfortLevel() => 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEnvStatusEffects(float dt)
    {
        m_warm = m_nearFireTimer < 0.25f || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat | EffectArea.Type.Fire);
        m_nearFireTimer += dt;
        m_sheltered = InShelter();
        m_comfort = GetComfortLevel();
    }
}

public sealed class TombStone : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView m_nview;
    private float m_nextDespawnCheck;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    internal void Store(int items) => m_nview.GetZDO().Set("items", items);
    internal string GetOwnerName() => m_nview.GetZDO()?.GetString("ownerName", "") ?? "";
    private int Items => m_nview.GetZDO()?.GetInt("items") ?? 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set("ownerName", ownerName);
        m_nview.GetZDO().Set("owner", ownerUID);
    }

    private void Update()
    {
        if (!m_nview.IsOwner() || Time.time < m_nextDespawnCheck) return;
        m_nextDespawnCheck = Time.time + 1;
        UpdateDespawn();
    }

    // An empty grave goes; no inventory screen keeps a container open in the stand-in, so it is never in use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDespawn()
    {
        if (!m_nview.IsOwner() || Items > 0) return;
        Wire.Log.Write($"the grave of {GetOwnerName()} despawned");
        ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverName() => "Grave";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(GetOwnerName() + "\n[$KEY_Use] Open");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Wire.Log.Write($"{(character as Player)?.GetPlayerName()} opened the grave of {GetOwnerName()} ({Items} items)");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public sealed class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        WarmCozyArea = 4
    }

    private static readonly List<EffectArea> s_all = new List<EffectArea>();
    public Type m_type;

    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type) =>
        s_all.FirstOrDefault(a => a && (a.m_type & type) != 0 && a.GetComponent<Collider>() is Collider c && c.bounds.Contains(p));
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();

        public sealed class SharedData
        {
            public Material m_armorMaterial;
        }
    }
}

public sealed class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;
    public PlayerModel[] m_models = new PlayerModel[0];

    public sealed class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public sealed class Raven : MonoBehaviour
{
}
