// The stand-in game's executable: it builds the scene and the prefabs, starts and ends sessions, runs the frame, and
// takes the player's input and shows the screen for the host (example/).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public sealed class GameHost : Wire.IGameHost
{
    private readonly Transform prefabs;
    private PlayerProfile profile;

    public GameHost()
    {
        new GameObject("_MusicMan").AddComponent<MusicMan>();
        var hugin = new GameObject("Hugin");
        var raven = Make("Visual", hugin.transform, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        raven.sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.forward }, triangles = new[] { 0, 1, 2 }, boneWeights = new BoneWeight[3], bindposes = new[] { Matrix4x4.identity } };
        raven.bones = new[] { raven.transform };
        raven.sharedMaterial = new Material(Shader.Find("Custom/Creature"));
        hugin.AddComponent<Raven>();
        prefabs = new GameObject("_Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        var grave = Networked("Player_tombstone", typeof(TombStone));
        Part(grave, "Stone", new Vector3(0, 0.5f, 0), new Vector3(0.6f, 1, 0.2f), "Custom/Piece");
        var player = Networked("Player", typeof(Rigidbody), typeof(VisEquipment), typeof(Player));
        player.GetComponent<Player>().m_tombstone = grave.gameObject;
        Body(player);
        var portal = Networked("portal_wood");
        Part(portal, "Post_left", new Vector3(-1.2f, 1.5f, 0), new Vector3(0.3f, 3, 0.3f), "Custom/Piece");
        Part(portal, "Post_right", new Vector3(1.2f, 1.5f, 0), new Vector3(0.3f, 3, 0.3f), "Custom/Piece");
        Part(portal, "Lintel", new Vector3(0, 3, 0), new Vector3(2.7f, 0.3f, 0.3f), "Custom/Piece");
        Make("Swirl", portal, typeof(ParticleSystem)).transform.localPosition = new Vector3(0, 1.5f, 0);
        var fire = Networked("fire_pit");
        Part(fire, "Stones", new Vector3(0, 0.1f, 0), new Vector3(1, 0.2f, 1), "Custom/Piece");
        Make("flames", fire, typeof(ParticleSystem)).transform.localPosition = new Vector3(0, 0.3f, 0);
        Part(Networked("stone_floor_2x2"), "Floor", new Vector3(0, -0.25f, 0), new Vector3(2, 0.5f, 2), "Custom/Piece");
    }

    private static GameObject Make(string name, Transform parent, params Type[] types)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        foreach (var type in types) go.AddComponent(type);
        return go;
    }

    private Transform Networked(string name, params Type[] types)
    {
        var go = Make(name, prefabs, typeof(ZNetView));
        go.GetComponent<ZNetView>().m_prefabName = name;
        foreach (var type in types) go.AddComponent(type);
        return go.transform;
    }

    private static void Part(Transform parent, string name, Vector3 position, Vector3 scale, string shader)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        part.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader));
    }

    // A plain skinned body: a few named bones, each with a small tetrahedron weighted to it.
    private static void Body(Transform player)
    {
        var visual = Make("Visual", player);
        var bones = new List<Transform>();
        Transform Bone(string name, Transform parent, Vector3 position)
        {
            var bone = Make(name, parent).transform;
            bone.position = player.position + position;
            bones.Add(bone);
            return bone;
        }
        var hips = Bone("Hips", visual.transform, new Vector3(0, 1, 0));
        var spine = Bone("Spine", hips, new Vector3(0, 1.3f, 0));
        Bone("Head", spine, new Vector3(0, 1.65f, 0));
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Bone(side + "Hand", Bone(side + "ForeArm", Bone(side + "Arm", spine, new Vector3(x * 0.2f, 1.45f, 0)), new Vector3(x * 0.45f, 1.45f, 0)), new Vector3(x * 0.7f, 1.45f, 0));
            Bone(side + "Foot", Bone(side + "Leg", Bone(side + "UpLeg", hips, new Vector3(x * 0.1f, 0.95f, 0)), new Vector3(x * 0.1f, 0.5f, 0)), new Vector3(x * 0.1f, 0.08f, 0));
        }
        var skin = Make("Body", visual.transform, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        var corners = new[] { new Vector3(0.05f, 0, 0), new Vector3(-0.05f, 0, 0.05f), new Vector3(-0.05f, 0, -0.05f), new Vector3(0, 0.08f, 0) };
        var mesh = new Mesh
        {
            name = "PlayerBody",
            vertices = bones.SelectMany(b => corners.Select(c => skin.transform.InverseTransformPoint(b.position + c))).ToArray(),
            triangles = bones.SelectMany((b, i) => new[] { 0, 1, 2, 0, 3, 1, 1, 3, 2, 2, 3, 0 }.Select(k => k + i * 4)).ToArray(),
            boneWeights = bones.SelectMany((b, i) => Enumerable.Repeat(new BoneWeight { boneIndex0 = i, weight0 = 1 }, 4)).ToArray(),
            bindposes = bones.Select(b => b.worldToLocalMatrix * skin.transform.localToWorldMatrix).ToArray()
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        skin.sharedMesh = mesh;
        skin.bones = bones.ToArray();
        skin.rootBone = hips;
        skin.sharedMaterial = new Material(Shader.Find("Custom/Player"));
        var vis = player.GetComponent<VisEquipment>();
        vis.m_bodyModel = skin;
        vis.m_helmet = bones[2];
        vis.m_models = new[] { new VisEquipment.PlayerModel { m_mesh = mesh, m_baseMaterial = skin.sharedMaterial }, new VisEquipment.PlayerModel { m_mesh = mesh, m_baseMaterial = skin.sharedMaterial } };
    }

    public bool InSession => ZNet.instance;

    public void Serve() => Session(null);

    public void Join(string name, float[] point)
    {
        profile ??= new PlayerProfile(name, Wire.Net.NewId());
        if (point != null) profile.SetCustomSpawnPoint(new Vector3(point[0], point[1], point[2]));
        Session(profile);
    }

    // The session's scene: networking, the networked objects, the game, and for a player the HUD, camera and chat.
    private void Session(PlayerProfile player)
    {
        var root = new GameObject("_GameMain");
        root.SetActive(false);
        root.AddComponent<ZNet>().m_isServer = player == null;
        root.AddComponent<ZNetScene>().m_prefabs = prefabs.Cast<Transform>().Select(t => t.gameObject).ToList();
        root.AddComponent<Game>().m_playerProfile = player;
        if (player != null)
        {
            var hud = Make("Hud", root.transform, typeof(Hud)).GetComponent<Hud>();
            hud.m_loadingScreen = Make("LoadingScreen", hud.transform, typeof(CanvasGroup)).GetComponent<CanvasGroup>();
            Make("GameCamera", root.transform, typeof(Camera), typeof(GameCamera));
            Make("Chat", root.transform, typeof(Chat));
        }
        root.SetActive(true);
    }

    public void Logout() => Game.instance?.Logout();

    public void Shutdown() => Game.instance?.Shutdown();
    public void Close() => Engine.DestroyAll();

    public void Frame()
    {
        ZRoutedRpc.instance?.Deliver();
        Engine.Frame();
    }

    private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    public string Act(string verb, string[] args)
    {
        if (verb is "down" or "up")
        {
            KeyCode key = args[0] == "use" ? KeyCode.E : args[0] == "r" ? KeyCode.R : KeyCode.None;
            if (key == KeyCode.None) return "unknown key " + args[0];
            if (verb == "down") Engine.Keys.Add(key);
            else Engine.Keys.Remove(key);
            return null;
        }
        var player = Player.m_localPlayer;
        if (!player) return "no player in the world";
        switch (verb)
        {
            case "look" when args[0] == "none":
                player.m_hovering = null;
                return null;
            case "look" when args[0] == "grave":
                var grave = UnityEngine.Object.FindObjectsOfType<TombStone>().Where(t => t.GetOwnerName() == args[1])
                    .OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position)).FirstOrDefault();
                if (!grave) return "no grave of " + args[1];
                player.m_hovering = grave.gameObject;
                return null;
            case "look" when args[0] == "hel":
                var body = UnityEngine.Object.FindObjectsOfType<Collider>().FirstOrDefault(c => c.enabled && c.GetComponentInParent<Hoverable>()?.GetHoverName() == "Hel");
                if (!body) return "no Hel in sight";
                player.m_hovering = body.gameObject;
                return null;
            case "move":
                var position = player.transform.position + new Vector3(Number(args[0]), Number(args[1]), Number(args[2]));
                player.transform.position = position;
                player.GetComponent<Rigidbody>().position = position;
                return null;
            case "hurt":
                player.Damage(new HitData { m_damage = Number(args[0]) });
                return null;
            case "hit" when args[0] == "hel":
                var hel = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().OfType<IDestructible>().FirstOrDefault(d => (d as Hoverable)?.GetHoverName() == "Hel");
                if (hel == null) return "no Hel to hit";
                hel.Damage(new HitData { m_damage = 10, m_attacker = player.GetZDOID() });
                return null;
            case "give":
                player.Give(int.Parse(args[0], CultureInfo.InvariantCulture));
                return null;
        }
        return $"cannot {verb} {string.Join(" ", args)}";
    }

    public string[] Show()
    {
        var player = Player.m_localPlayer;
        if (!player) return new[] { "not in the world" };
        var lines = new List<string>
        {
            $"position {player.transform.position}",
            player.IsDead() ? "dead" : $"health {player.GetHealth().ToString("0.##", CultureInfo.InvariantCulture)}"
        };
        var hover = player.GetHoverObject() ? player.GetHoverObject().GetComponentInParent<Hoverable>() : null;
        if (hover != null) lines.Add("hover " + Localization.instance.Localize(hover.GetHoverText()).Replace("\n", " / "));
        foreach (var text in UnityEngine.Object.FindObjectsOfType<Text>().Where(t => t.text != ""))
            lines.Add("text " + text.text.Replace("\n", " / "));
        if (Hud.instance) lines.Add($"black screen {Hud.instance.m_loadingScreen.alpha.ToString("0.00", CultureInfo.InvariantCulture)}");
        foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
            lines.Add($"audio {source.clip.name} {source.volume.ToString("0.00", CultureInfo.InvariantCulture)}{(source.mute ? " muted" : "")}");
        if (Chat.instance && Chat.instance.m_npcLine != "") lines.Add("npc " + Chat.instance.m_npcLine);
        if (player.InEmote()) lines.Add("emote " + player.m_emote);
        if (GameCamera.instance) lines.Add($"camera {GameCamera.instance.transform.position}");
        var rendered = Engine.Rendered;
        lines.Add($"fog {(rendered.fog ? "on" : "off")} {rendered.fogColor} density {rendered.fogDensity.ToString("0.###", CultureInfo.InvariantCulture)}");
        lines.Add($"warm {player.m_warm}, sheltered {player.m_sheltered}, comfort {player.m_comfort}");
        return lines.ToArray();
    }
}
