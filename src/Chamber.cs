/*
 * Builds and tears down a walled hall made of tinted, stone-textured cubes around a given center,
 * then fills its ten altar slots with static copies of the bodies of waiting souls. Create wipes
 * any previous hall through Destroy and places geometry in stages, and some of those stages are
 * later shifted by name, so the order of its steps matters. Pose keeps the altar bodies in step
 * with Client.Souls: it bakes each dead character's skinned meshes in a relaxed bind pose and
 * hides that character's own renderers. Shared static state (Root, bodies, the Assets list and the
 * stone material and mesh cache) lives until Destroy clears it. Nested Harmony patches steer the
 * camera, fade the loading screen and give the local player comfort, shelter and warmth while in
 * the chamber.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HelResurrection
{
    public static class Chamber
    {
        /// <summary>
        /// Parent of every generated object, and null when no hall exists; InExitPortal, Pose and
        /// HideBody check it before doing anything. Its rotation is never set, so the local offsets
        /// used below map to world offsets unchanged.
        /// </summary>
        public static GameObject Root;
        /// <summary>
        /// Local offset of the return portal from Root, 2.5 units inside the front wall at z = -22.
        /// It is used both to place the portal and to test whether a point stands in it.
        /// </summary>
        public static readonly Vector3 ExitPosition = new(0f, 0f, -19.5f);
        /// <summary>
        /// Runtime meshes and materials made for the hall. They are not GameObjects, so destroying
        /// Root does not free them; Destroy releases them from this list.
        /// </summary>
        private static readonly List<Object> Assets = new();
        /// <summary>
        /// Altar bodies keyed by the soul's grave ID, the same key that Pose checks against
        /// Client.Souls and that HideBody removes from it.
        /// </summary>
        private static readonly Dictionary<ZDOID, GameObject> bodies = new();
        /// <summary>
        /// Cached by the first Block call after a reset; Destroy clears both fields so the next
        /// hall looks them up again.
        /// </summary>
        private static Material stoneMaterial;
        private static Mesh stoneMesh;
        /// <summary>
        /// Number of limb joints that the last CreateBody managed to aim in Relax, from 0 to 8.
        /// </summary>
        public static int RelaxedLimbs;
        /// <summary>
        /// Count of particle objects copied by AddFire since Create last reset it to zero.
        /// </summary>
        public static int FireEffects;

        /// <summary>
        /// Slots alternate sides and fill rows of two from the front. Even slots sit at x = -5.2
        /// and odd ones at 5.2, and integer division slot / 2 picks the row, with rows 5 units
        /// apart starting at z = -11. For example, slot 3 gives (5.2, 1, -6) and slot 9 gives (5.2,
        /// 1, 9). The result is relative to Root.
        /// </summary>
        public static Vector3 AltarPosition(int slot)
        {
            return new Vector3(slot % 2 == 0 ? -5.2f : 5.2f, 1f, -11f + slot / 2 * 5);
        }

        /// <summary>
        /// Tests a point against the hall interior relative to a given center: within 14 units on
        /// x, within 22 on z, and between -0.5 and 14 above it. This matches the 28 by 44 floor and
        /// walls built in Create. All bounds are exclusive.
        /// </summary>
        public static bool Contains(Vector3 point, Vector3 center)
        {
            var local = point - center;
            return Mathf.Abs(local.x) < 14f && Mathf.Abs(local.z) < 22f && local.y > -0.5f && local.y < 14f;
        }

        /// <summary>
        /// Returns false when no hall exists. Otherwise it checks a small box about 2.2 wide, 1.4
        /// deep and 3.5 tall around the portal's base, measured from Root plus ExitPosition.
        /// </summary>
        public static bool InExitPortal(Vector3 point)
        {
            if (!Root) return false;
            var local = point - Root.transform.position - ExitPosition;
            return Mathf.Abs(local.x) < 1.1f && Mathf.Abs(local.z) < 0.7f && local.y > -0.3f && local.y < 3.2f;
        }

        /// <summary>
        /// Builds a fresh hall at center. Calling Destroy first means at most one hall exists and
        /// the stone cache is read again. Requires ZNetScene.instance, because Block and the portal
        /// and fire builders fetch prefabs from it.
        /// </summary>
        public static void Create(Vector3 center, ZDOID dead)
        {
            Destroy();
            FireEffects = 0;
            Root = new GameObject("HelChamber");
            Root.transform.position = center;

            // Floor, roof and four walls enclose the 28 by 44 volume that Contains tests. Block
            // sizes are full extents, so a wall at x = 14 with width 1 spans 13.5 to 14.5.
            Block("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(28f, 1f, 44f), new Color(0.09f, 0.085f, 0.085f));
            Block("Roof", new Vector3(0f, 12f, 0f), new Vector3(28f, 1f, 44f), new Color(0.025f, 0.025f, 0.03f));
            Block("Back", new Vector3(0f, 6f, 22f), new Vector3(28f, 12f, 1f), new Color(0.04f, 0.035f, 0.04f));
            Block("Front", new Vector3(0f, 6f, -22f), new Vector3(28f, 12f, 1f), new Color(0.04f, 0.035f, 0.04f));
            Block("Left", new Vector3(-14f, 6f, 0f), new Vector3(1f, 12f, 44f), new Color(0.04f, 0.035f, 0.04f));
            Block("Right", new Vector3(14f, 6f, 0f), new Vector3(1f, 12f, 44f), new Color(0.04f, 0.035f, 0.04f));
            // One step/base/slab/headstone group per slot. Position only that group.
            for (var slot = 0; slot < 10; slot++)
            {
                // The Block positions below treat the altar as if it sat at the origin with y and
                // z shifted by one; adding this offset moves them to the slot. For slot 3 the
                // offset is (5.2, 0, -7), so the SoulSlab lands at (5.2, 0.89, -6), centred under
                // AltarPosition.
                var offset = AltarPosition(slot) - new Vector3(0f, 1f, 1f);
                Block("AltarStep", new Vector3(0f, 0.12f, 1f), new Vector3(3.8f, 0.24f, 4.6f), new Color(0.14f, 0.16f, 0.17f));
                Block("AltarBase", new Vector3(0f, 0.48f, 1f), new Vector3(1.7f, 0.72f, 2.9f), new Color(0.10f, 0.12f, 0.14f));
                Block("SoulSlab", new Vector3(0f, 0.89f, 1f), new Vector3(2.1f, 0.26f, 3.3f), new Color(0.27f, 0.29f, 0.30f));
                Block("HeadStone", new Vector3(0f, 1.035f, 2.18f), new Vector3(1.3f, 0.025f, 0.45f), new Color(0.23f, 0.26f, 0.28f));
                // Children are enumerated in creation order, and earlier slots already own slot *
                // 4 of the matching names, so skipping those leaves exactly the four blocks just
                // made. This depends on no other child using these four names before the loop
                // ends.
                foreach (Transform child in Root.transform.Cast<Transform>().Where(t => t.name is "AltarStep" or "AltarBase" or "SoulSlab" or "HeadStone").Skip(slot * 4))
                    child.localPosition += offset;
            }
            // Builds two rows of three pillars at x = ±6 and z = -5, 0 and 5, plus the two gate
            // posts and the tilted lintel halves. AddHallDetails later moves every Pillar* block
            // out to x = ±11 and every Gate* block 10 units back.
            for (var side = -1; side <= 1; side += 2)
            {
                for (var i = 0; i < 3; i++)
                {
                    var z = -5 + i * 5;
                    Block("PillarFoot", new Vector3(side * 6f, 0.25f, z), new Vector3(1.7f, 0.5f, 1.7f), new Color(0.12f, 0.14f, 0.16f));
                    Block("Pillar", new Vector3(side * 6f, 3.1f, z), new Vector3(1.1f, 5.8f, 1.1f), new Color(0.16f, 0.18f, 0.20f));
                    Block("PillarCrown", new Vector3(side * 6f, 6.1f, z), new Vector3(1.7f, 0.45f, 1.7f), new Color(0.13f, 0.15f, 0.18f));
                }
                Block("GatePost", new Vector3(side * 2.3f, 3.1f, 8.6f), new Vector3(0.8f, 6.2f, 1f), new Color(0.17f, 0.19f, 0.21f));
                var lintel = Block("GateLintel", new Vector3(side * 1.1f, 6.5f, 8.6f), new Vector3(2.7f, 0.65f, 1.1f), new Color(0.19f, 0.21f, 0.23f));
                // The tilt sign flips with side, so the inner end of each lintel half rises toward
                // the centre.
                lintel.transform.localRotation = Quaternion.Euler(0f, 0f, side * -22f);
            }
            Block("SealedGate", new Vector3(0f, 3.2f, 9.3f), new Vector3(4f, 6.4f, 0.4f), new Color(0.012f, 0.017f, 0.024f));
            // The dais, seat, back, arms and crown are laid out around z = 4 to 9 here; the
            // Throne-name shift further down moves them all 10 units back toward the rear wall.
            Block("ThroneDais", new Vector3(0f, 0.2f, 6.5f), new Vector3(5f, 0.4f, 4f), new Color(0.13f, 0.1f, 0.105f));
            Block("ThroneStep", new Vector3(0f, 0.1f, 4.2f), new Vector3(4f, 0.2f, 0.8f), new Color(0.18f, 0.13f, 0.12f));
            Block("ThroneSeat", new Vector3(0f, 0.95f, 6.8f), new Vector3(2.1f, 1.1f, 1.9f), new Color(0.18f, 0.15f, 0.15f));
            Block("ThroneBack", new Vector3(0f, 2.5f, 7.55f), new Vector3(2.3f, 3.8f, 0.45f), new Color(0.14f, 0.115f, 0.12f));
            for (var side = -1; side <= 1; side += 2)
            {
                Block("ThroneArm", new Vector3(side * 1.1f, 1.5f, 6.75f), new Vector3(0.4f, 1.3f, 2.1f), new Color(0.22f, 0.17f, 0.16f));
                var tip = Block("ThroneCrown", new Vector3(side * 0.7f, 4.35f, 7.55f), new Vector3(0.42f, 1.2f, 0.55f), new Color(0.20f, 0.15f, 0.15f));
                tip.transform.localRotation = Quaternion.Euler(0f, 0f, side * -18f);
                // Thin glowing strips 4 units either side of the centre line, each 14 long and
                // centred on the hall's middle.
                Block("EmberChannel", new Vector3(side * 4f, 0.025f, 0f), new Vector3(0.16f, 0.04f, 14f), new Color(0.65f, 0.075f, 0.015f));
            }
            // Six thin slabs from z = -7 to -1.5 form a path. With centre y = 0.018 and thickness
            // 0.035, their bottoms sit just above the floor top at y = 0.
            for (var i = 0; i < 6; i++)
                Block("ProcessionalStone", new Vector3(0f, 0.018f, -7f + i * 1.1f), new Vector3(2.3f, 0.035f, 0.85f), new Color(0.18f, 0.2f, 0.22f));

            // Three per-pixel lights: a warm overall light at the hall centre, a red glow by the
            // throne and a small cool fill. The latter two end up 10 units further back, the glow
            // through the Throne-name shift and the fill through AddHallDetails.
            var light = new GameObject("SoulLight", typeof(Light)).GetComponent<Light>();
            light.transform.SetParent(Root.transform, false);
            light.transform.localPosition = new Vector3(0f, 4f, 0f);
            light.color = new Color(0.8f, 0.42f, 0.32f);
            light.range = 12f;
            light.intensity = 1.6f;
            light.renderMode = LightRenderMode.ForcePixel;
            var throne = new GameObject("ThroneGlow", typeof(Light)).GetComponent<Light>();
            throne.transform.SetParent(Root.transform, false);
            throne.transform.localPosition = new Vector3(0f, 3f, 7.9f);
            throne.color = new Color(1f, 0.13f, 0.035f);
            throne.range = 8f;
            throne.intensity = 0.8f;
            throne.renderMode = LightRenderMode.ForcePixel;
            var faceFill = new GameObject("HelFaceLight", typeof(Light)).GetComponent<Light>();
            faceFill.transform.SetParent(Root.transform, false);
            faceFill.transform.localPosition = new Vector3(0f, 2.8f, 5.2f);
            faceFill.color = new Color(0.45f, 0.48f, 0.55f);
            faceFill.range = 4f;
            faceFill.intensity = 3f;
            faceFill.renderMode = LightRenderMode.ForcePixel;
            // Adds HelAtmosphere to the game camera at most once and leaves an existing one in
            // place.
            if (GameCamera.instance && !GameCamera.instance.GetComponent<HelAtmosphere>())
                GameCamera.instance.gameObject.AddComponent<HelAtmosphere>();
            // This shifts every root child whose name starts with "Throne" 10 units back,
            // including the ThroneGlow light, which ends at z = 17.9 behind the throne.
            foreach (var child in Root.transform.Cast<Transform>().Where(t => t.name.StartsWith("Throne")))
                child.localPosition += Vector3.forward * 10f;
            // Runs after the Throne shift, so its own ThroneGuardian and ThroneRelief blocks,
            // whose names also start with Throne, keep the positions it gives them.
            AddHallDetails();
            CreateExitPortal();
            HelFigure.Create(Root.transform);
            // Pushes the new transforms to the physics scene at once, so the cube primitives'
            // colliders are in place for queries made before the next physics step.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Rebuilds the look of the game's wooden portal from plain meshes and particles under a
        /// ReturnPortal object at ExitPosition, without instantiating the prefab itself, and adds
        /// an orange point light. Falls back to three plain blocks when the prefab is missing.
        /// </summary>
        private static void CreateExitPortal()
        {
            var portal = new GameObject("ReturnPortal");
            portal.transform.SetParent(Root.transform, false);
            portal.transform.localPosition = ExitPosition;
            var template = ZNetScene.instance.GetPrefab("portal_wood");
            if (template)
            {
                foreach (var mesh in template.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = mesh.GetComponent<MeshRenderer>();
                    if (!renderer || !mesh.sharedMesh) continue;
                    var copy = new GameObject("Portal_" + mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
                    copy.transform.SetParent(portal.transform, false);
                    // Positions and rotations are taken relative to the template root, so each
                    // piece keeps its place in the prefab wherever the template object sits.
                    // lossyScale carries over the piece's accumulated scale.
                    copy.transform.localPosition = template.transform.InverseTransformPoint(mesh.transform.position);
                    copy.transform.localRotation = Quaternion.Inverse(template.transform.rotation) * mesh.transform.rotation;
                    copy.transform.localScale = mesh.transform.lossyScale;
                    copy.GetComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                    copy.GetComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                }
                foreach (var originalParticles in template.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Particle objects whose subtree holds any script component are left out, so
                    // no prefab behaviour runs in the copy.
                    if (originalParticles.GetComponentsInChildren<MonoBehaviour>(true).Length > 0) continue;
                    var particles = Object.Instantiate(originalParticles.gameObject, portal.transform, false);
                    particles.transform.localPosition = template.transform.InverseTransformPoint(originalParticles.transform.position);
                    particles.transform.localRotation = Quaternion.Inverse(template.transform.rotation) * originalParticles.transform.rotation;
                    particles.SetActive(true);
                    // The main module is a handle onto the system, so setting loop through this
                    // local applies to the copy. Looping keeps the effect running for the hall's
                    // lifetime.
                    var main = particles.GetComponent<ParticleSystem>().main;
                    main.loop = true;
                    particles.GetComponent<ParticleSystem>().Play(true);
                }
            }
            else
            {
                // Fallback frame if the wood portal prefab is unavailable.
                Block("PortalLeft", ExitPosition + new Vector3(-1.4f, 1.6f, 0f), new Vector3(0.5f, 3.2f, 0.6f), new Color(0.2f, 0.14f, 0.1f));
                // These fallback blocks are children of Root rather than of the portal object,
                // which is why ExitPosition is added to each position.
                Block("PortalRight", ExitPosition + new Vector3(1.4f, 1.6f, 0f), new Vector3(0.5f, 3.2f, 0.6f), new Color(0.2f, 0.14f, 0.1f));
                Block("PortalLintel", ExitPosition + new Vector3(0f, 3.2f, 0f), new Vector3(3.3f, 0.5f, 0.6f), new Color(0.2f, 0.14f, 0.1f));
            }
            var light = portal.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.40f, 0.08f);
            light.range = 6f;
            light.intensity = 1.5f;
        }

        /// <summary>
        /// Copies the flame, spark and ember particle objects of the fire pit prefab, or of the
        /// ground torch when the fire pit is missing, into a BrazierFire object at a Root-local
        /// position. Nothing is added when neither prefab exists. Each copy is stripped of scripts,
        /// scaled to 0.8, set to loop, started and counted in FireEffects.
        /// </summary>
        private static void AddFire(Vector3 position)
        {
            var template = ZNetScene.instance.GetPrefab("fire_pit");
            if (!template) template = ZNetScene.instance.GetPrefab("piece_groundtorch");
            if (!template) return;
            var fire = new GameObject("BrazierFire");
            fire.transform.SetParent(Root.transform, false);
            fire.transform.localPosition = position;
            foreach (var child in template.GetComponentsInChildren<ParticleSystem>(true))
            {
                var name = child.name.ToLowerInvariant();
                // Matching ignores case because the name is lowered first; particle objects with
                // any other name are skipped.
                if (!(name.Contains("flame") || name.Contains("fire") || name.Contains("spark") ||
                      name.Contains("sparc") || name.Contains("ember"))) continue;
                // Skip effects that carry a ZNetView.
                if (child.GetComponentsInChildren<ZNetView>(true).Length > 0) continue;
                var copy = Object.Instantiate(child.gameObject, fire.transform, false);
                // Copied scripts are disabled first so they do nothing this frame, because
                // Object.Destroy only takes effect at the end of the frame.
                foreach (var source in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    source.enabled = false;
                    Object.Destroy(source);
                }
                copy.name = "HelFire_" + child.name;
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one * 0.8f;
                copy.SetActive(true);
                foreach (var particles in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particles.main;
                    main.loop = true;
                    particles.Play(true);
                }
                FireEffects++;
            }
        }

        /// <summary>
        /// Makes a cube primitive, which brings its own BoxCollider, under Root with the given
        /// local position and full-size scale. It gets a private material copy tinted with color.
        /// Root must already exist.
        /// </summary>
        private static GameObject Block(string name, Vector3 pos, Vector3 scale, Color color)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = name;
            o.layer = LayerMask.NameToLayer("Default");
            o.transform.SetParent(Root.transform, false);
            o.transform.localPosition = pos;
            o.transform.localScale = scale;
            // On the first call after a reset, looks up the stone piece material by its
            // Custom/Piece shader in the stone_floor_2x2 prefab, along with the mesh that uses
            // that material.
            if (!stoneMaterial)
            {
                var prefab = ZNetScene.instance.GetPrefab("stone_floor_2x2");
                stoneMaterial = prefab
                    ? prefab.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials)
                        .FirstOrDefault(m => m && m.shader.name == "Custom/Piece")
                    : null;
                var stoneRenderer = prefab
                    ? prefab.GetComponentsInChildren<MeshRenderer>(true)
                        .FirstOrDefault(r => r.sharedMaterial == stoneMaterial && r.GetComponent<MeshFilter>())
                    : null;
                if (stoneRenderer)
                {
                    // Normalize one stone-piece proportion; scale carries structural proportions.
                    stoneMesh = Object.Instantiate(stoneRenderer.GetComponent<MeshFilter>().sharedMesh);
                    var bounds = stoneMesh.bounds;
                    var vertices = stoneMesh.vertices;
                    // Recentres each vertex on the bounds centre and divides it by the bounds
                    // size, so the mesh spans -0.5 to 0.5 on every axis like a unit cube. For
                    // example, a 2 by 0.5 by 2 tile becomes 1 by 1 by 1, so a Block scale of (28,
                    // 1, 44) yields a 28 by 1 by 44 slab. The 0.001 floor avoids dividing by zero
                    // on a flat axis.
                    for (var v = 0; v < vertices.Length; v++)
                    {
                        var local = vertices[v] - bounds.center;
                        vertices[v] = new Vector3(local.x / Mathf.Max(0.001f, bounds.size.x),
                            local.y / Mathf.Max(0.001f, bounds.size.y),
                            local.z / Mathf.Max(0.001f, bounds.size.z));
                    }
                    stoneMesh.vertices = vertices;
                    stoneMesh.RecalculateNormals();
                    stoneMesh.RecalculateBounds();
                    Assets.Add(stoneMesh);
                }
                // Last resort when the prefab or its Custom/Piece material is missing: the first
                // loaded material that has a shader. First throws if no such material exists.
                if (!stoneMaterial)
                    stoneMaterial = Resources.FindObjectsOfTypeAll<Material>().First(m => m && m.shader);
            }
            // Each block gets its own material copy so tints don't leak between blocks. The colour
            // is blended 15% toward white; for example (0.09, 0.085, 0.085) becomes about (0.23,
            // 0.22, 0.22).
            var material = new Material(stoneMaterial);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.Lerp(color, Color.white, 0.15f));
            // Without a stone mesh the primitive keeps its own cube mesh, which has the same unit
            // size.
            if (stoneMesh) o.GetComponent<MeshFilter>().sharedMesh = stoneMesh;
            Assets.Add(material);
            o.GetComponent<Renderer>().sharedMaterial = material;
            return o;
        }

        /// <summary>
        /// Brings the altar bodies in line with Client.Souls. It first hides the dead characters'
        /// renderers, then destroys bodies whose grave is no longer a soul key, then creates bodies
        /// for souls that lack one. Does nothing without a hall or a ZNetScene. A soul whose dead
        /// instance is not loaded yet gets no body, so a later call tries again.
        /// </summary>
        public static void Pose()
        {
            if (!Root || !ZNetScene.instance) return;
            UpdateWaitingVisuals();
            // Iterates a snapshot so entries can be removed from bodies inside the loop.
            foreach (var pair in bodies.ToArray())
                if (!Client.Souls.ContainsKey(pair.Key))
                {
                    Object.Destroy(pair.Value);
                    bodies.Remove(pair.Key);
                }

            foreach (var soul in Client.Souls.Values)
                if (!bodies.ContainsKey(soul.Grave))
                    CreateBody(soul);
        }

        /// <summary>
        /// Builds a static copy of a dead character for its altar. It poses the live skeleton in
        /// bind pose, relaxes the limbs, bakes every enabled skinned mesh into dead-local space
        /// under a WaitingSoul object, and then puts the bones back. The copy is then laid along z,
        /// shrunk to fit the slab and placed on the altar of soul.Slot.
        /// </summary>
        private static void CreateBody(Client.Soul soul)
        {
            var dead = ZNetScene.instance.FindInstance(soul.Dead);
            if (!dead) return;
            var body = new GameObject("WaitingSoul");
            body.transform.SetParent(Root.transform, false);
            var skinned = dead.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Bones from all skinned meshes, with destroyed entries dropped and shared bones
            // counted once.
            var bones = skinned.SelectMany(s => s.bones).Where(b => b)
                .Distinct().ToArray();
            // The current local pose is saved so the finally block can restore the live character
            // after baking.
            var rotations = bones.ToDictionary(b => b, b => b.localRotation);
            var positions = bones.ToDictionary(b => b, b => b.localPosition);
            // For each bone, mesh localToWorld times the inverse bindpose gives the bone's
            // bind-time world matrix relative to the mesh's current placement. The first mesh that
            // lists a bone decides its matrix. When applied, column 3 gives the position and
            // columns 2 and 1 give forward and up, so any scale is ignored.
            var bindMatrices = new Dictionary<Transform, Matrix4x4>();
            foreach (var mesh in skinned)
            {
                if (!mesh.sharedMesh) continue;
                var bindposes = mesh.sharedMesh.bindposes;
                for (var i = 0; i < mesh.bones.Length && i < bindposes.Length; i++)
                    if (mesh.bones[i] && !bindMatrices.ContainsKey(mesh.bones[i]))
                        bindMatrices.Add(mesh.bones[i], mesh.transform.localToWorldMatrix * bindposes[i].inverse);
            }
            // Parents are posed before their children.
            foreach (var pair in bindMatrices.OrderBy(p => BoneDepth(p.Key)))
                pair.Key.SetPositionAndRotation(pair.Value.GetColumn(3),
                    Quaternion.LookRotation(pair.Value.GetColumn(2), pair.Value.GetColumn(1)));
            // Relax runs after the bind pose is applied, so it aims the limbs starting from bind
            // positions.
            RelaxedLimbs = Relax(bones);
            var head = bones.FirstOrDefault(b => b.name.Equals("Head", System.StringComparison.OrdinalIgnoreCase));
            // The head position is taken in the dead root's local space, the same space the baked
            // vertices are moved into, so it can later be mapped through the body's transform. It
            // is null when no bone is named Head.
            var headLocal = head ? dead.transform.InverseTransformPoint(head.position) : (Vector3?)null;
            try
            {
                foreach (var mesh in skinned)
                {
                    if (!mesh.sharedMesh || !mesh.enabled) continue;
                    var copy = new Mesh();
                    // Snapshots the current, relaxed pose in the skinned renderer's own space.
                    mesh.BakeMesh(copy, false);
                    Assets.Add(copy);
                    // Maps renderer space into the dead root's local space so all parts share one
                    // frame. Normals use the inverse transpose so that non-uniform scale does not
                    // skew them.
                    var matrix = dead.transform.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
                    var vertices = copy.vertices;
                    for (var i = 0; i < vertices.Length; i++) vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
                    copy.vertices = vertices;
                    var normals = copy.normals;
                    var normalMatrix = matrix.inverse.transpose;
                    for (var i = 0; i < normals.Length; i++) normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
                    copy.normals = normals;
                    copy.RecalculateBounds();
                    var visual = new GameObject("SoulMesh", typeof(MeshFilter), typeof(MeshRenderer));
                    visual.transform.SetParent(body.transform, false);
                    visual.GetComponent<MeshFilter>().sharedMesh = copy;
                    var renderer = visual.GetComponent<MeshRenderer>();
                    renderer.sharedMaterials = mesh.sharedMaterials;
                    var player = dead.GetComponent<Player>();
                    // When Plugin.Data yields null the colour is white. Otherwise the stored value
                    // is read, with the live player's hair colour as default, or white when there
                    // is no Player.
                    var hair = Plugin.Data(player)?.GetVec3(ZDOVars.s_hairColor,
                        player ? player.GetHairColor() : Vector3.one) ?? Vector3.one;
                    // The source renderer's property block is copied so its overrides carry over.
                    // _HairColor is set on the whole-renderer block and on each material slot's
                    // block.
                    var block = new MaterialPropertyBlock();
                    mesh.GetPropertyBlock(block);
                    block.SetColor("_HairColor", new Color(hair.x, hair.y, hair.z, 1f));
                    renderer.SetPropertyBlock(block);
                    for (var i = 0; i < mesh.sharedMaterials.Length; i++)
                    {
                        mesh.GetPropertyBlock(block, i);
                        block.SetColor("_HairColor", new Color(hair.x, hair.y, hair.z, 1f));
                        renderer.SetPropertyBlock(block, i);
                    }
                }
            }
            finally
            {
                // Runs even if baking throws, so the live character never stays in bind pose;
                // destroyed bones are skipped.
                foreach (var pair in rotations)
                    if (pair.Key) pair.Key.localRotation = pair.Value;
                foreach (var pair in positions)
                    if (pair.Key) pair.Key.localPosition = pair.Value;
            }
            var renderers = body.GetComponentsInChildren<Renderer>();
            // A dead character with no enabled skinned mesh yields no renderers. The empty body is
            // discarded and bodies is left unchanged, so Pose tries again later.
            if (renderers.Length == 0)
            {
                Object.Destroy(body);
                return;
            }
            // World bounds over all parts. At this point body sits at Root's position with no
            // rotation, so localCenter is the mesh centre in dead-local space.
            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            var localCenter = body.transform.InverseTransformPoint(bounds.center);
            // A mesh taller than it is deep is treated as standing and tipped 90 degrees about x,
            // which swings its up axis to +z. Otherwise it is rolled 180 degrees about z, and the
            // roll added below cancels that. The head test then turns it 180 degrees about y when
            // the head lies nearer -z than the centre, so the head points toward +z, the headstone
            // end.
            body.transform.localRotation = bounds.size.y > bounds.size.z
                ? Quaternion.Euler(90f, 0f, 0f)
                : Quaternion.Euler(0f, 0f, 180f);
            if (headLocal.HasValue)
            {
                var headPoint = body.transform.TransformPoint(headLocal.Value);
                var chest = body.transform.TransformPoint(localCenter);
                if (headPoint.z < chest.z)
                    body.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * body.transform.localRotation;
            }
            // A final 180 degree roll about z turns the body over without changing its length
            // axis.
            body.transform.localRotation = Quaternion.Euler(0f, 0f, 180f) * body.transform.localRotation;
            bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            // Shrinks the body but never enlarges it, so its z length fits within 2.15 units,
            // inside the 3.3-long slab. For example, a length of 2.5 gives scale 0.86, while 1.8
            // stays at 1. The 0.1 floor keeps a zero length from dividing by zero.
            var scale = 2.15f / Mathf.Max(0.1f, bounds.size.z);
            body.transform.localScale = Vector3.one * Mathf.Min(1f, scale);
            // Bounds are measured again after each transform change. The move centres the body
            // over the altar in x and z and rests its lowest point 1.04 above Root, 2 cm above the
            // slab top at 0.89 + 0.13 = 1.02.
            bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            var target = Root.transform.position + AltarPosition(soul.Slot);
            body.transform.position += new Vector3(target.x - bounds.center.x,
                Root.transform.position.y + 1.04f - bounds.min.y, target.z - bounds.center.z);
            bodies[soul.Grave] = body;
        }

        /// <summary>
        /// Counts ancestors up to the scene root, so sorting by this value poses parents before
        /// children; a top-level bone gives 0.
        /// </summary>
        internal static int BoneDepth(Transform bone)
        {
            var depth = 0;
            for (var parent = bone.parent; parent; parent = parent.parent) depth++;
            return depth;
        }

        /// <summary>
        /// Hangs the arms and legs of a humanoid skeleton down along the body. The body frame comes
        /// from hips to head (axis), from left arm to right arm (across), and from their cross
        /// product. Each limb joint is aimed at a direction mostly along -axis, spread slightly by
        /// side. Returns how many of the eight joints were turned, or 0 when Hips, Head, LeftArm or
        /// RightArm is missing.
        /// </summary>
        private static int Relax(Transform[] bones)
        {
            // Matches a bone by its exact name, or by a name ending in ':' plus that name,
            // ignoring case; this is the same rule as the static Find below.
            Transform Find(string name) => bones.FirstOrDefault(b => b.name.Equals(name, System.StringComparison.OrdinalIgnoreCase) ||
                b.name.EndsWith(":" + name, System.StringComparison.OrdinalIgnoreCase));

            var hips = Find("Hips");
            var head = Find("Head");
            var left = Find("LeftArm");
            var right = Find("RightArm");
            if (!hips || !head || !left || !right) return 0;
            var axis = (head.position - hips.position).normalized;
            var across = (right.position - left.position).normalized;
            var palmNormal = Vector3.Cross(across, axis).normalized;
            var relaxed = 0;
            // Upper segments are aimed before lower ones, so each Aim reads child positions
            // already moved by its parent's turn. sideSign is -1 on the left, so the arm leans
            // 0.24 of across toward its own side and the thigh 0.07. The forearm and shin tilt
            // slightly along palmNormal in opposite senses.
            foreach (var leftSide in new[] { true, false })
            {
                var side = leftSide ? "Left" : "Right";
                var sideSign = leftSide ? -1f : 1f;
                Aim(side + "Arm", side + "ForeArm", -axis + across * (sideSign * 0.24f), bones, ref relaxed);
                Aim(side + "ForeArm", side + "Hand", -axis + palmNormal * 0.08f, bones, ref relaxed);
                Aim(side + "UpLeg", side + "Leg", -axis + across * (sideSign * 0.07f), bones, ref relaxed);
                Aim(side + "Leg", side + "Foot", -axis - palmNormal * 0.04f, bones, ref relaxed);
            }
            return relaxed;
        }

        private static Transform Find(string name, Transform[] bones)
        {
            return bones.FirstOrDefault(b => b.name.Equals(name, System.StringComparison.OrdinalIgnoreCase) ||
                b.name.EndsWith(":" + name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Turns the joint in world space by the smallest rotation that carries the joint-to-child
        /// vector onto direction, and counts each success in relaxed. Skips a missing bone, or a
        /// child closer than about 0.003 units, where the vector has no usable direction.
        /// </summary>
        private static void Aim(string jointName, string childName, Vector3 direction, Transform[] bones, ref int relaxed)
        {
            var joint = Find(jointName, bones);
            var child = Find(childName, bones);
            if (!joint || !child) return;
            var current = child.position - joint.position;
            if (current.sqrMagnitude < 0.00001f) return;
            joint.rotation = Quaternion.FromToRotation(current, direction) * joint.rotation;
            relaxed++;
        }

        /// <summary>
        /// Gives the dead characters their renderers back, destroys the hall and every tracked mesh
        /// and material, and clears the caches. Bodies are children of Root and are destroyed with
        /// it, so only the dictionary needs clearing. It also runs when no hall exists, in which
        /// case Root is simply skipped.
        /// </summary>
        public static void Destroy()
        {
            RestoreWaitingVisuals();
            if (Root) Object.Destroy(Root);
            Root = null;
            bodies.Clear();
            foreach (var asset in Assets)
                if (asset) Object.Destroy(asset);
            Assets.Clear();
            stoneMaterial = null;
            stoneMesh = null;
        }

        /// <summary>
        /// Removes the altar body for one grave, or for every grave when none is given. It also
        /// drops the soul from Client.Souls so Pose does not rebuild it. The body is deactivated
        /// first because Object.Destroy only acts at the end of the frame.
        /// </summary>
        public static void HideBody(ZDOID? grave = null)
        {
            if (!Root) return;
            foreach (var pair in bodies.ToArray())
                if (!grave.HasValue || pair.Key == grave.Value)
                {
                    pair.Value.SetActive(false);
                    Object.Destroy(pair.Value);
                    bodies.Remove(pair.Key);
                    Client.Souls.Remove(pair.Key);
                }
        }

        /// <summary>
        /// Shifts part of the first layout and adds the long hall: columns, vault ribs, buttresses
        /// and niches along both walls, lit fire plinths, a central path with floor runes, guardian
        /// spires and reliefs by the throne, and a warm trigger zone. It moves children by name, so
        /// it must run after the first blocks exist and before anything else named Gate or Pillar
        /// is added.
        /// </summary>
        private static void AddHallDetails()
        {
            // Moves the gate pieces 10 units back to about z = 18.6 to 19.3, pushes every pillar
            // piece out to x = ±11 on its own side, and moves the face light back to z = 15.2.
            foreach (var child in Root.transform.Cast<Transform>())
            {
                if (child.name.StartsWith("Gate") || child.name == "SealedGate")
                    child.localPosition += Vector3.forward * 10f;
                if (child.name.StartsWith("Pillar"))
                    child.localPosition = new Vector3(Mathf.Sign(child.localPosition.x) * 11f, child.localPosition.y, child.localPosition.z);
                if (child.name == "HelFaceLight")
                    child.localPosition += Vector3.forward * 10f;
            }
            for (var side = -1; side <= 1; side += 2)
            {
                // Five bays per side at z = -16, -8, 0, 8 and 16. Bays 1 and 3, at z = -8 and 8,
                // also get a plinth with a fire and a light.
                for (var i = 0; i < 5; i++)
                {
                    var z = -16f + i * 8f;
                    Block("HallColumn", new Vector3(side * 11f, 5.5f, z), new Vector3(0.9f, 11f, 0.9f), new Color(0.10f, 0.12f, 0.15f));
                    Block("HallCapital", new Vector3(side * 11f, 10.7f, z), new Vector3(1.8f, 0.55f, 1.8f), new Color(0.22f, 0.23f, 0.24f));
                    Block("VaultRib", new Vector3(side * 7f, 11f, z), new Vector3(8f, 0.45f, 0.5f), new Color(0.10f, 0.11f, 0.13f))
                        .transform.localRotation = Quaternion.Euler(0f, 0f, side * 12f);
                    Block("WallButtress", new Vector3(side * 13.2f, 4f, z), new Vector3(1.1f, 8f, 1.4f), new Color(0.12f, 0.10f, 0.13f));
                    Block("WallNiche", new Vector3(side * 13.4f, 5f, z), new Vector3(0.15f, 3.8f, 2.2f), new Color(0.015f, 0.022f, 0.045f));
                    if (i == 1 || i == 3)
                    {
                        Block("RunePlinth", new Vector3(side * 10f, 1f, z), new Vector3(0.5f, 2f, 0.5f), new Color(0.12f, 0.15f, 0.20f));
                        AddFire(new Vector3(side * 10f, 2.2f, z));
                        // Shadows are off for these four strong plinth lights.
                        var soulFlame = new GameObject("Hall soul flame", typeof(Light)).GetComponent<Light>();
                        soulFlame.transform.SetParent(Root.transform, false);
                        soulFlame.transform.localPosition = new Vector3(side * 10f, 2.8f, z);
                        soulFlame.color = new Color(1f, 0.48f, 0.20f);
                        soulFlame.range = 18f;
                        soulFlame.intensity = 3f;
                        soulFlame.shadows = LightShadows.None;
                        soulFlame.renderMode = LightRenderMode.ForcePixel;
                    }
                    Block("NicheFrameTop", new Vector3(side * 13.25f, 7f, z), new Vector3(0.3f, 0.3f, 2.7f), new Color(0.20f, 0.14f, 0.13f));
                    Block("NicheFrameBottom", new Vector3(side * 13.25f, 3f, z), new Vector3(0.3f, 0.3f, 2.7f), new Color(0.20f, 0.14f, 0.13f));
                    for (var frameSide = -1; frameSide <= 1; frameSide += 2)
                        Block("NicheFrameSide", new Vector3(side * 13.25f, 5f, z + frameSide * 1.3f), new Vector3(0.3f, 4f, 0.25f), new Color(0.20f, 0.14f, 0.13f));
                    for (var r = 0; r < 3; r++)
                        Block("WallRune", new Vector3(side * 13.15f, 4.1f + r * 0.75f, z), new Vector3(0.07f, 0.50f, 0.09f), new Color(0.6f, 0.16f, 0.045f))
                            .transform.localRotation = Quaternion.Euler(r % 2 == 0 ? 35f : -35f, 0f, 0f);
                }
            }
            // Fourteen path stones run from z = -18 to 11.9 in steps of 2.3, each flanked by a
            // rune strip at x = ±2.2.
            for (var i = 0; i < 14; i++)
            {
                var z = -18f + i * 2.3f;
                Block("HallProcessionalStone", new Vector3(0f, 0.018f, z), new Vector3(3f, 0.035f, 1.8f), new Color(0.14f, 0.15f, 0.18f));
                for (var side = -1; side <= 1; side += 2)
                    Block("FloorRune", new Vector3(side * 2.2f, 0.035f, z), new Vector3(0.12f, 0.02f, 0.50f), new Color(0.4f, 0.12f, 0.025f));
            }

            // Guardian spires stand beside the moved throne at z = 17, with an 8 degree tilt
            // mirrored by side.
            for (var side = -1; side <= 1; side += 2)
            {
                Block("ThroneGuardianBase", new Vector3(side * 4f, 0.5f, 17f), new Vector3(1.5f, 1f, 1.5f), new Color(0.08f, 0.09f, 0.11f));
                Block("ThroneGuardianSpire", new Vector3(side * 4f, 3.7f, 17f), new Vector3(0.7f, 5.8f, 0.7f), new Color(0.16f, 0.15f, 0.18f))
                    .transform.localRotation = Quaternion.Euler(0f, 0f, side * -8f);
            }
            for (var side = -1; side <= 1; side += 2)
            {
                Block("ThroneRelief", new Vector3(side * 6f, 4f, 21.2f), new Vector3(3.2f, 5f, 0.3f), new Color(0.12f, 0.075f, 0.08f));
                for (var r = 0; r < 4; r++)
                    Block("ThroneReliefCarving", new Vector3(side * 6f, 2.5f + r, 21f), new Vector3(2f, 0.12f, 0.15f), new Color(0.25f, 0.12f, 0.09f))
                        .transform.localRotation = Quaternion.Euler(0f, 0f, side * (r % 2 == 0 ? 20f : -20f));
            }
            // A trigger box 27 by 9 by 43, centred 4 up, covers nearly the whole floor from y =
            // -0.5 to 8.5. The EffectArea on it flags the volume as heat, fire and warm cozy area
            // for the game's EffectArea checks.
            var cozyArea = new GameObject("HelWarmCozyArea", typeof(BoxCollider));
            cozyArea.transform.SetParent(Root.transform, false);
            cozyArea.transform.localPosition = new Vector3(0f, 4f, 0f);
            var zone = cozyArea.GetComponent<BoxCollider>();
            zone.size = new Vector3(27f, 9f, 43f);
            zone.isTrigger = true;
            cozyArea.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.WarmCozyArea;
        }

        /// <summary>
        /// Builds a fire altar at a Root-local point: a stone base and stem, a flattened sphere as
        /// the bowl, glowing coals, four slanted prongs, a copied fire effect and a red light.
        /// </summary>
        private static void AddRitualBrazier(Vector3 point)
        {
            Block("RitualFireAltarBase", point + Vector3.up * 0.18f, new Vector3(1.3f, 0.36f, 1.3f), new Color(0.12f, 0.075f, 0.075f));
            Block("RitualFireAltarStem", point + Vector3.up * 0.8f, new Vector3(0.65f, 1.25f, 0.65f), new Color(0.15f, 0.11f, 0.10f));
            var bowl = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bowl.name = "RitualFireBowl";
            bowl.transform.SetParent(Root.transform, false);
            bowl.transform.localPosition = point + Vector3.up * 1.4f;
            bowl.transform.localScale = new Vector3(1.25f, 0.14f, 1.25f);
            // stoneMaterial is already loaded by the two Block calls above. The bowl is not made
            // by Block, so it gets its own copy, which is tracked in Assets.
            var bowlMaterial = new Material(stoneMaterial);
            bowlMaterial.color = new Color(0.23f, 0.11f, 0.065f);
            bowl.GetComponent<Renderer>().sharedMaterial = bowlMaterial;
            Assets.Add(bowlMaterial);
            var glowRing = Block("RitualCoals", point + Vector3.up * 1.57f, new Vector3(0.86f, 0.08f, 0.86f), new Color(0.9f, 0.18f, 0.025f));
            var glowMaterial = glowRing.GetComponent<Renderer>().sharedMaterial;
            // Emission is only turned on when the stone shader has an _EmissionColor property.
            if (glowMaterial.HasProperty("_EmissionColor"))
            {
                glowMaterial.EnableKeyword("_EMISSION");
                glowMaterial.SetColor("_EmissionColor", new Color(0.8f, 0.08f, 0.005f));
            }
            for (var i = 0; i < 4; i++)
            {
                // Prongs sit every 90 degrees on a 0.5 radius. Angle 0 gives (0, 1.7, 0.5) tilted
                // about x, and angle π/2 gives (0.5, 1.7, 0) tilted about z; each leans 12 degrees
                // in line with its offset.
                var angle = i * Mathf.PI * 0.5f;
                var crown = Block("BrazierCrown", point + new Vector3(Mathf.Sin(angle) * 0.5f, 1.7f, Mathf.Cos(angle) * 0.5f),
                    new Vector3(0.14f, 0.5f, 0.14f), new Color(0.24f, 0.14f, 0.08f));
                crown.transform.localRotation = Quaternion.Euler(Mathf.Cos(angle) * -12f, 0f, Mathf.Sin(angle) * 12f);
            }
            AddFire(point + Vector3.up * 1.66f);
            var flame = new GameObject("RitualFireLight", typeof(Light)).GetComponent<Light>();
            flame.transform.SetParent(Root.transform, false);
            flame.transform.localPosition = point + Vector3.up * 2f;
            flame.color = new Color(1f, 0.18f, 0.035f);
            flame.range = 9f;
            flame.intensity = 1.8f;
        }

        /// <summary>
        /// Maps each renderer this class has hidden to its forceRenderingOff value from before
        /// hiding, so that value can be put back exactly.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> hiddenWaitingRenderers = new();
        /// <summary>
        /// Hides every renderer of each waiting soul's dead character and records the earlier flag
        /// the first time a renderer is seen. Renderers no longer in that set get their flag back
        /// and are forgotten. Destroyed renderers are just forgotten. Renderers of a dead player
        /// standing inside the hall around Client.Room stay hidden and tracked.
        /// </summary>
        private static void UpdateWaitingVisuals()
        {
            var waitingRenderers = new HashSet<Renderer>();
            foreach (var soul in Client.Souls.Values)
            {
                var dead = ZNetScene.instance.FindInstance(soul.Dead);
                if (!dead) continue;
                foreach (var renderer in dead.GetComponentsInChildren<Renderer>(true))
                {
                    waitingRenderers.Add(renderer);
                    if (!hiddenWaitingRenderers.ContainsKey(renderer))
                        hiddenWaitingRenderers.Add(renderer, renderer.forceRenderingOff);
                    renderer.forceRenderingOff = true;
                }
            }
            foreach (var pair in hiddenWaitingRenderers.ToArray())
            {
                if (!pair.Key)
                {
                    hiddenWaitingRenderers.Remove(pair.Key);
                    continue;
                }
                if (waitingRenderers.Contains(pair.Key)) continue;
                // Keep a dead player's body hidden while it is inside the chamber.
                var player = pair.Key.GetComponentInParent<Player>();
                if (player && player.IsDead() && Contains(player.transform.position, Client.Room))
                {
                    pair.Key.forceRenderingOff = true;
                    continue;
                }
                pair.Key.forceRenderingOff = pair.Value;
                hiddenWaitingRenderers.Remove(pair.Key);
            }
        }

        /// <summary>
        /// Puts every tracked renderer back to its recorded flag and forgets all of them; Destroy
        /// calls this.
        /// </summary>
        private static void RestoreWaitingVisuals()
        {
            foreach (var pair in hiddenWaitingRenderers)
                if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
            hiddenWaitingRenderers.Clear();
        }

        /// <summary>
        /// Runs after the game positions its camera each frame and overrides it while the local
        /// client waits in the chamber. The camera goes 4 right, 3 up and 6 toward the front of its
        /// altar, looking at the altar point.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class DeadCamera
        {
            private static void Postfix(GameCamera __instance)
            {
                if (!Client.Waiting || !Client.InChamber) return;
                var altar = AltarPosition(Client.AltarSlot);
                __instance.transform.position = Client.Room + altar + new Vector3(4.0f, 3.0f, -6.0f);
                __instance.transform.rotation = Quaternion.LookRotation(
                    Client.Room + altar - __instance.transform.position);
            }
        }

        /// <summary>
        /// Drives the loading-screen overlay while waiting. Before the chamber, it stays clear for
        /// 1.25 s after death and then fades in over 1.25 s; for example, alpha is 0.5 at 1.875 s.
        /// In the chamber, it fades out over 0.8 s from ChamberEntered; for example, alpha is 0.5
        /// after 0.4 s. The overlay is deactivated when fully clear, and unscaled time keeps the
        /// fade independent of the game's time scale.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
        private static class WaitScreen
        {
            private static void Postfix(Hud __instance)
            {
                if (!Client.Waiting) return;
                var alpha = Client.InChamber
                    ? 1f - Mathf.Clamp01((Time.unscaledTime - Client.ChamberEntered) / 0.8f)
                    : Mathf.Clamp01((Time.unscaledTime - Client.DeathStarted - 1.25f) / 1.25f);
                __instance.m_loadingScreen.alpha = alpha;
                __instance.m_loadingScreen.gameObject.SetActive(alpha > 0f);
            }
        }

        /// <summary>
        /// Sets the local player's comfort result to 1 while in the chamber and not waiting; other
        /// players and states keep the game's value.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetComfortLevel))]
        private static class Comfort
        {
            private static void Postfix(Player __instance, ref int __result)
            {
                if (Client.InChamber && __instance == Player.m_localPlayer && !Client.Waiting)
                    __result = 1;
            }
        }

        /// <summary>
        /// Reports the local player as sheltered under the same condition as Comfort.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.InShelter))]
        private static class Shelter
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (Client.InChamber && __instance == Player.m_localPlayer && !Client.Waiting) __result = true;
            }
        }

        /// <summary>
        /// Before the game updates environment effects, calls the player's near-fire handler at the
        /// player's own position. This happens when the local, non-waiting player is inside the
        /// hall bounds around Client.Room, so the update runs as if the player were beside a fire.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        private static class Warmth
        {
            private static void Prefix(Player __instance)
            {
                if (Client.InChamber && __instance == Player.m_localPlayer && !Client.Waiting &&
                    Contains(__instance.transform.position, Client.Room))
                {
                    __instance.OnNearFire(__instance.transform.position);
                }
            }
        }
    }
}
