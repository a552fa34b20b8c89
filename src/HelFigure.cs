/*
 * Builds a seated, speaking figure under a room transform and animates it every frame. Create runs
 * Build, which loads an avatar rig, meshes, pose frames and texture from embedded resources, poses
 * the legs and arms with two-bone IK, and stores the rest rotations. BuildBodyTarget then bakes
 * the posed meshes into one MeshCollider for interaction. LateUpdate drives breathing, sampled
 * seated motion, limb re-solving, head gaze, blinking and a jaw blend shape that follows the
 * loudness of the voice clip playing. Interact and WelcomeRescuer pick lines from static no-repeat
 * pools, play the matching WAV and show its text, while FixedUpdate pushes the local player out of
 * a box around the figure and OnDestroy frees the runtime objects listed in owned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace HelResurrection
{
    public sealed class HelFigure : MonoBehaviour, Hoverable, Interactable, IDestructible
    {
        /// <summary>
        /// Runtime Materials, Meshes, Textures and AudioClips are added here so that OnDestroy can
        /// destroy them together with the figure.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new();
        /// <summary>
        /// Maps each source bone to its copy, so CopyBone clones a transform only once even when
        /// several bones share that ancestor.
        /// </summary>
        private readonly Dictionary<Transform, Transform> map = new();
        /// <summary>
        /// CopyBone stops its recursion at this transform and maps it to the figure's own
        /// transform.
        /// </summary>
        private Transform sourceRoot;
        private Transform head;
        private Transform chest;
        private Transform[] bones;
        /// <summary>
        /// Rest values are captured after posing. UpdateGaze rebuilds the head from headRest every
        /// frame and Animate resets the chest from chestRest and chestPosition, so per-frame
        /// offsets never add up across frames.
        /// </summary>
        private Quaternion headRest;
        private Quaternion chestRest;
        private Vector3 chestPosition;
        private SkinnedMeshRenderer body;
        /// <summary>
        /// Unscaled time before which Interact refuses another line. PlayVoice sets it to the
        /// clip's length plus 0.15 s.
        /// </summary>
        private float nextTalk;
        public int WingTriangles { get; private set; }
        public bool Female { get; private set; }
        /// <summary>
        /// A negative value means animation has not started; the first LateUpdate stores its time,
        /// so animation time starts at zero.
        /// </summary>
        private float lifeStarted = -1f;
        private SkinnedMeshRenderer[] facialSkins = Array.Empty<SkinnedMeshRenderer>();
        private float nextBlink;
        /// <summary>
        /// Starting far in the past clamps blink progress to 1, where sin(pi) gives roughly zero
        /// weight, so the eyes stay open until the first scheduled blink.
        /// </summary>
        private float blinkStarted = -100f;
        private float idleDuration;
        private float talkDuration;
        public float BlinkAmount { get; private set; }
        public const string ArrivalText = "Ah, a mortal steps into my realm. Tell me, did you come willingly, or has someone sent you to your death?";
        /// <summary>
        /// Each index also names the voice resource "talk-N" that PlayVoice loads for it.
        /// </summary>
        public static readonly string[] TalkTexts =
            ["A mortal before my throne. You have either lost your way or your senses.", "There is no need to kneel. Sooner or later, everyone lies down in my realm.", "Odin promises you glory. I offer you rest.", "You may leave this time. Treasure the time you have left. You will get no more from me.", "Speak, mortal. I have all eternity, but very little patience."];
        /// <summary>
        /// Shared by every figure because it is static. It holds the talk indices not yet used in
        /// the current cycle and is refilled with all of them once it is empty.
        /// </summary>
        private static readonly List<int> remainingTalks = [];
        /// <summary>
        /// Holds the last four talk indices chosen; ChooseTalk excludes them. With five texts, a
        /// refill therefore leaves exactly one eligible index.
        /// </summary>
        private static readonly Queue<int> recentTalks = new();
        public static readonly string[] ReturnTexts =
            ["Another visit. Tell me, what could you possibly want badly enough to return?", "The mortal returns. I had hoped you would make better use of your remaining years.", "Has Odin sent you back? Or must I blame your curiosity?", "Are you here for yourself this time? Or for someone you cannot bear to lose?"];
        /// <summary>
        /// Return indices not yet used in the current cycle; lastReturn keeps the newest one from
        /// being repeated right after a refill.
        /// </summary>
        private static readonly List<int> remainingReturns = [];
        private static int lastReturn = -1;
        /// <summary>
        /// Per-side leg IK data recorded at build time, so Animate can re-solve each leg against
        /// the same targets and restore the foot's rest rotation.
        /// </summary>
        private readonly List<(Transform thigh, Transform shin, Transform foot, Vector3 target, Vector3 pole, Quaternion restingFoot)> restingLegs = [];
        /// <summary>
        /// Per-side arm IK data recorded at build time. Animate re-solves each arm against its
        /// target plus a small motion offset, then restores the hand from restingHand.
        /// </summary>
        private readonly List<(Transform shoulder, Transform elbow, Transform hand, Vector3 target, Vector3 pole, Quaternion restingHand)> restingArms = [];
        private AudioSource dialogue;
        /// <summary>
        /// Stays -2 until something is spoken. PlayVoice then sets it to -1 for arrival and return
        /// lines and to the talk index otherwise.
        /// </summary>
        public int LastVoiceIndex { get; private set; } = -2;
        /// <summary>
        /// Counts the ancestors up to the scene root. Build sorts bones by this value so that
        /// parents are posed before their children.
        /// </summary>
        internal static int Depth(Transform t)
        {
            var depth = 0;
            for (; t.parent; t = t.parent) depth++;
            return depth;
        }
        /// <summary>
        /// Skins the mesh on the CPU. Each bone matrix is the bone's localToWorld times its
        /// bindpose, and each vertex is the weighted sum of its four bone-transformed positions,
        /// which gives world-space points in the current pose.
        /// </summary>
        internal static Vector3[] WorldVertices(SkinnedMeshRenderer renderer)
        {
            var source = renderer.sharedMesh;
            var weights = source.boneWeights;
            var vertices = source.vertices;
            var bind = source.bindposes;
            var matrices = renderer.bones.Select((bone, i) => bone.localToWorldMatrix * bind[i]).ToArray();
            return vertices.Select((v, i) =>
            {
                var weight = weights[i];
                return matrices[weight.boneIndex0].MultiplyPoint3x4(v) * weight.weight0 + matrices[weight.boneIndex1].MultiplyPoint3x4(v) * weight.weight1 + matrices[weight.boneIndex2].MultiplyPoint3x4(v) * weight.weight2 + matrices[weight.boneIndex3].MultiplyPoint3x4(v) * weight.weight3;
            }).ToArray();
        }

        /// <summary>
        /// Copies a bone chain from the top down. The parent is copied first through recursion, so
        /// SetParent with worldPositionStays false keeps the copied local position, rotation and
        /// scale.
        /// </summary>
        private Transform CopyBone(Transform source)
        {
            if (source == sourceRoot) return transform;
            if (map.TryGetValue(source, out var copy)) return copy;
            copy = new GameObject(source.name).transform;
            copy.SetParent(CopyBone(source.parent), false);
            copy.localPosition = source.localPosition;
            copy.localRotation = source.localRotation;
            copy.localScale = source.localScale;
            map.Add(source, copy);
            return copy;
        }

        /// <summary>
        /// Clones the material so that tinting never changes the shared asset. The tint is applied
        /// only when the shader has _Color, and the clone goes into owned.
        /// </summary>
        private Material Material(Material original, Color? tint = null)
        {
            var material = new Material(original);
            owned.Add(material);
            if (tint is Color color && material.HasProperty("_Color")) material.SetColor("_Color", color);
            return material;
        }

        private void Build()
        {
            // The imported avatar is built first; when it reports success, the player-derived
            // build below is skipped.
            if (BuildImportedAvatar()) return;
            var player = ZNetScene.instance.GetPrefab("Player");
            sourceRoot = player.transform;
            var vis = player.GetComponentInChildren<VisEquipment>(true);
            var original = vis.m_bodyModel;
            // Copying the bones in the renderer's bone order keeps every index aligned with the
            // mesh's bone weights and bindposes.
            bones = original.bones.Select(CopyBone).ToArray();
            var skin = CopyBone(original.transform);
            body = skin.gameObject.AddComponent<SkinnedMeshRenderer>();
            // The mesh comes from the second m_models entry, and Female is set together with it.
            body.sharedMesh = vis.m_models[1].m_mesh;
            Female = true;
            body.bones = bones;
            body.rootBone = CopyBone(original.rootBone);
            body.updateWhenOffscreen = true;
            // All body materials are cloned, and the first one takes _MainTex and _SkinBumpMap
            // from the same model entry's base material when it has them.
            var materials = original.sharedMaterials.Select(m => Material(m)).ToArray();
            foreach (var name in new[] { "_MainTex", "_SkinBumpMap" }) if (vis.m_models[1].m_baseMaterial.HasProperty(name)) materials[0].SetTexture(name, vis.m_models[1].m_baseMaterial.GetTexture(name));
            foreach (var material in materials)
            {
                if (material.HasProperty("_SkinColor")) material.SetColor("_SkinColor", new Color(.88f, .90f, .9f));
                if (material.HasProperty("_HairColor")) material.SetColor("_HairColor", new Color(.045f, .045f, .055f));
            }
            body.sharedMaterials = materials;
            // Moves every copied bone into its bind pose. A bone's world matrix is the renderer's
            // localToWorld times the inverse bindpose; column 3 is its position and columns 2 and
            // 1 are its forward and up axes.
            var poses = body.sharedMesh.bindposes;
            // Depth order matters: placing a parent moves its children, so each child is set after
            // its parent to end up at its own bind pose.
            foreach (var i in Enumerable.Range(0, bones.Length).OrderBy(i => Depth(bones[i])))
            {
                var pose = body.transform.localToWorldMatrix * poses[i].inverse;
                bones[i].SetPositionAndRotation(pose.GetColumn(3), Quaternion.LookRotation(pose.GetColumn(2), pose.GetColumn(1)));
            }
            // The chest and legs items also copy their armor textures into the body material, and
            // the hair flag darkens both hair and skin colors in Styled.
            Attach("ArmorMageChest", vis, false);
            Attach("ArmorMageLegs", vis, false);
            Attach("CapeFeather", vis, false);
            Attach("Hair6", vis, true);
            head = Bone("Head");
            chest = Bone("Spine2");
            // Runs once per side, with -1 for Left and 1 for Right. The vectors passed to Aim are
            // world-space directions taken before the figure is turned a half turn below, which
            // then carries the posed limbs with it.
            foreach (var side in new[] { -1, 1 })
            {
                var prefix = side < 0 ? "Left" : "Right";
                Aim(Bone(prefix + "UpLeg"), Bone(prefix + "Leg"), new(side * .12f, 0, 1));
                Aim(Bone(prefix + "Leg"), Bone(prefix + "Foot"), Vector3.down);
                Aim(Bone(prefix + "Arm"), Bone(prefix + "ForeArm"), new(side * .12f, -1, .15f));
                Aim(Bone(prefix + "ForeArm"), Bone(prefix + "Hand"), new(-side * .45f, -.32f, 1));
                var hand = Bone(prefix + "Hand");
                Aim(hand, Bone(prefix + "HandMiddle1"), new(-side * .35f, -.15f, 1));
                // The palm normal is perpendicular to both the hand-to-middle-finger direction and
                // world down. Finger joints are bent about it by 12 degrees at the first joint and
                // 18 at the second and third.
                var palmNormal = Vector3.Cross((Bone(prefix + "HandMiddle1").position - hand.position).normalized, Vector3.down).normalized;
                foreach (var finger in new[] { "Index", "Middle", "Ring", "Pinky" })
                    for (var i = 1; i <= 3; i++)
                    {
                        var bone = Bone(prefix + "Hand" + finger + i);
                        bone.rotation = Quaternion.AngleAxis(i == 1 ? 12 : 18, palmNormal) * bone.rotation;
                    }
            }
            AddCrown();
            AddSkullHalf();
            AddWings();
            // Rotation and scale are set before the Hips position is measured, so the translation
            // that follows places Hips exactly on the room-local point (0, 1.58, 16.65).
            transform.localRotation = Quaternion.Euler(0, 180, 0);
            transform.localScale = Vector3.one * 1.35f;
            transform.position += transform.parent.TransformPoint(new Vector3(0, 1.58f, 16.65f)) - Bone("Hips").position;
            // Captured after all posing, these become the rest values that Animate and UpdateGaze
            // build on.
            headRest = head.localRotation;
            chestRest = chest.localRotation;
            chestPosition = chest.localPosition;
            // Adds a child box at the chest; its size is in the figure's local units, so the 1.35
            // scale enlarges it.
            var target = new GameObject("HelTalkTarget");
            target.transform.SetParent(transform, false);
            target.transform.position = chest.position;
            target.AddComponent<BoxCollider>().size = new(.5f, .65f, .4f);
        }
        /// <summary>
        /// Names must match exactly. First throws when no copied bone has the name.
        /// </summary>
        private Transform Bone(string name) => bones.First(b => b.name == name);

        /// <summary>
        /// Applies the smallest rotation that turns the bone-to-child direction onto the given
        /// direction, leaving the bone's twist about that line as it was.
        /// </summary>
        private static void Aim(Transform bone, Transform child, Vector3 direction) => bone.rotation = Quaternion.FromToRotation((child.position - bone.position), direction.normalized) * bone.rotation;

        /// <summary>
        /// Copies the item's chest or legs armor textures into the body material when both
        /// materials have the property; other names copy no textures. It then rebuilds the
        /// renderers under the prefab's "attach_skin" and "attach" children on the figure, and
        /// returns early when the prefab is missing.
        /// </summary>
        private void Attach(string name, VisEquipment vis, bool hair)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (!prefab) return;
            var armorMaterial = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial;
            var textures = name.Contains("Chest") ? new[] { "_ChestTex", "_ChestBumpMap", "_ChestMetal" } : name.Contains("Legs") ? new[] { "_LegsTex", "_LegsBumpMap", "_LegsMetal" } : Array.Empty<string>();
            if (armorMaterial) foreach (var property in textures) if (armorMaterial.HasProperty(property) && body.sharedMaterial.HasProperty(property)) body.sharedMaterial.SetTexture(property, armorMaterial.GetTexture(property));
            foreach (Transform attach in prefab.transform)
            {
                if (attach.name != "attach_skin" && attach.name != "attach") continue;
                // Skinned item parts sit beside the body under its parent, while "attach" parts
                // hang under the copied helmet bone.
                var owner = attach.name == "attach_skin" ? body.transform.parent : CopyBone(vis.m_helmet);
                var itemRoot = new GameObject(name).transform;
                itemRoot.SetParent(owner, false);
                foreach (var child in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var part = new GameObject(child.name, typeof(SkinnedMeshRenderer));
                    part.transform.SetParent(itemRoot, false);
                    // Position and rotation are taken relative to the attach transform, and the
                    // child's lossyScale becomes the local scale of the copy.
                    part.transform.localPosition = attach.InverseTransformPoint(child.transform.position);
                    part.transform.localRotation = Quaternion.Inverse(attach.rotation) * child.transform.rotation;
                    part.transform.localScale = child.transform.lossyScale;
                    var renderer = part.GetComponent<SkinnedMeshRenderer>();
                    renderer.sharedMesh = child.sharedMesh;
                    // The parts reuse the figure's bone array and root bone, so their meshes must
                    // be weighted against the same bone order as the body.
                    renderer.rootBone = body.rootBone;
                    renderer.bones = bones;
                    renderer.updateWhenOffscreen = true;
                    renderer.sharedMaterials = child.sharedMaterials.Select(m => Styled(m, hair)).ToArray();
                }
                foreach (var child in attach.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = child.GetComponent<MeshRenderer>();
                    if (!renderer) continue;
                    var part = new GameObject(child.name, typeof(MeshFilter), typeof(MeshRenderer));
                    part.transform.SetParent(itemRoot, false);
                    part.transform.localPosition = attach.InverseTransformPoint(child.transform.position);
                    part.transform.localRotation = Quaternion.Inverse(attach.rotation) * child.transform.rotation;
                    part.transform.localScale = child.transform.lossyScale;
                    part.GetComponent<MeshFilter>().sharedMesh = child.sharedMesh;
                    part.GetComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials.Select(m => Styled(m, hair)).ToArray();
                }
            }
        }

        /// <summary>
        /// Hair gets a near-black tint, everything else a grey tint. Any _HairColor is forced dark,
        /// and for hair _SkinColor is too.
        /// </summary>
        private Material Styled(Material source, bool hair)
        {
            var material = Material(source, hair ? new Color(.08f, .08f, .095f) : new Color(.24f, .24f, .28f));
            if (material.HasProperty("_HairColor")) material.SetColor("_HairColor", new Color(.045f, .045f, .055f));
            if (hair && material.HasProperty("_SkinColor")) material.SetColor("_SkinColor", new Color(.045f, .045f, .055f));
            return material;
        }
        private Material DetailMaterial(Color color)
        {
            var source = ZNetScene.instance.GetPrefab("stone_floor_2x2").GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).First(m => m.shader.name == "Custom/Piece");
            return Material(source, color);
        }
        /// <summary>
        /// Makes a primitive without collision. Destroy is deferred to the end of the frame, so the
        /// collider still exists while the calling method runs.
        /// </summary>
        private GameObject Detail(string name, Transform parent, Vector3 position, Vector3 scale, Material material, PrimitiveType shape = PrimitiveType.Cube)
        {
            var result = GameObject.CreatePrimitive(shape);
            result.name = name;
            result.transform.SetParent(parent, false);
            result.transform.localPosition = position;
            result.transform.localScale = scale;
            UnityEngine.Object.Destroy(result.GetComponent<Collider>());
            result.GetComponent<Renderer>().sharedMaterial = material;
            return result;
        }
        /// <summary>
        /// Creates a mount at the head position, turned like the figure. Its scale is the inverse
        /// of the head's lossy scale, so children's local sizes roughly match world units.
        /// </summary>
        private Transform HeadMount(string name)
        {
            var result = new GameObject(name).transform;
            result.SetParent(head, false);
            result.position = head.position;
            result.rotation = transform.rotation;
            var size = head.lossyScale;
            result.localScale = new(1 / Mathf.Abs(size.x), 1 / Mathf.Abs(size.y), 1 / Mathf.Abs(size.z));
            return result;
        }
        /// <summary>
        /// Slices the body and hair meshes at horizontal planes near the top of the head, fits an
        /// ellipse around the cut points, builds a band and spikes, then merges them into one
        /// skinned mesh bound only to the head.
        /// </summary>
        private void AddCrown()
        {
            var mount = HeadMount("HelCrown");
            var vertices = WorldVertices(body);
            // The band sits 0.055 below the highest body vertex.
            var bandY = vertices.Max(v => v.y) - .055f;
            var outline = new List<Vector3>();
            // Every skinned renderer except the body adds its triangles; the body adds them only
            // when its parent's name starts with "Hair".
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>())
                if (renderer != body || renderer.transform.parent.name.StartsWith("Hair"))
                    Add(renderer == body ? vertices : WorldVertices(renderer), renderer.sharedMesh.triangles);
            // Unskinned meshes count only when their parent's name starts with "Hair", which
            // matches the root objects that Attach creates for hair items.
            foreach (var filter in GetComponentsInChildren<MeshFilter>()) if (filter.transform.parent.name.StartsWith("Hair")) Add(filter.sharedMesh.vertices.Select(filter.transform.TransformPoint).ToArray(), filter.sharedMesh.triangles);
            // For each of three heights, every triangle edge that crosses the plane adds its
            // interpolated crossing point. For example, a.y = 0, b.y = 0.1 and a height of 0.025
            // give a point one quarter of the way from a to b.
            void Add(Vector3[] points, int[] indices)
            {
                foreach (var height in new[] { bandY, bandY + .0125f, bandY + .025f })
                    for (var i = 0; i < indices.Length; i += 3)
                        for (var j = 0; j < 3; j++)
                        {
                            var a = points[indices[i + j]];
                            var b = points[indices[i + (j + 1) % 3]];
                            if (a.y <= height && b.y > height || b.y <= height && a.y > height) outline.Add(Vector3.Lerp(a, b, (height - a.y) / (b.y - a.y)));
                        }
            }
            // The outline's bounding box gives the centre and half-extents. An empty outline makes
            // Min throw.
            var minX = outline.Min(v => v.x);
            var maxX = outline.Max(v => v.x);
            var minZ = outline.Min(v => v.z);
            var maxZ = outline.Max(v => v.z);
            var centerX = (minX + maxX) * .5f;
            var centerZ = (minZ + maxZ) * .5f;
            var radiusX = (maxX - minX) * .5f;
            var radiusZ = (maxZ - minZ) * .5f;
            // Returns the normalized elliptical radius, which is 1 on the box-fitted ellipse.
            float Ellipse(Vector3 v) => Mathf.Sqrt(Mathf.Pow((v.x - centerX) / radiusX, 2) + Mathf.Pow((v.z - centerZ) / radiusZ, 2));
            // Scaling both radii by the largest normalized radius makes the ellipse enclose every
            // outline point.
            var half = outline.Max(Ellipse);
            // Adds a 0.003 margin and divides by 0.92 so that the band's inner edge, at 0.92 of
            // the radius, clears the head. For example, 0.1 with half = 1 becomes about 0.112.
            radiusX = (radiusX * half + .003f) / .92f;
            radiusZ = (radiusZ * half + .003f) / .92f;
            mount.position = new(centerX, bandY, centerZ);
            var metalPrefab = ObjectDB.instance.GetItemPrefab("HelmetIron");
            // Uses the first material found on HelmetIron's mesh renderers, tinted, with a grey
            // main texture and no emission.
            var metal = Material(metalPrefab.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).SelectMany(r => r.sharedMaterials).Where(m => m).First(), new Color(.45f, .43f, .39f));
            if (metal.HasProperty("_MainTex")) metal.SetTexture("_MainTex", Texture2D.grayTexture);
            if (metal.HasProperty("_EmissionColor")) metal.SetColor("_EmissionColor", Color.black);
            var bandMesh = new Mesh { name = "HelCrownBand" };
            var bandVertices = new List<Vector3>();
            var indices = new List<int>();
            // Each of the 24 angle steps adds four vertices: outer bottom, outer top, inner bottom
            // and inner top, with a height of 0.025 and the inner ring at 0.92 of the radius.
            for (var i = 0; i < 24; i++)
            {
                var angle = i * Mathf.PI * 2 / 24;
                foreach (var edge in new[] { new Vector2(1, 0), new Vector2(1, .025f), new Vector2(.92f, 0), new Vector2(.92f, .025f) })
                    bandVertices.Add(new(Mathf.Sin(angle) * radiusX * edge.x, edge.y, Mathf.Cos(angle) * radiusZ * edge.x));
            }
            // Joins step i to step i + 1, and the modulo closes the ring.
            for (var i = 0; i < 24; i++)
            {
                var outer = i * 4;
                var next = ((i + 1) % 24) * 4;
                // Vertex pairs 0-1, 1-3, 3-2 and 2-0 make the outer wall, top, inner wall and
                // bottom. Each pair becomes two triangles, 192 in total.
                foreach (var quad in new[] { new[] { 0, 1 }, new[] { 1, 3 }, new[] { 3, 2 }, new[] { 2, 0 } })
                {
                    var a = quad[0];
                    var b = quad[1];
                    indices.AddRange(new[] { outer + a, next + a, outer + b, outer + b, next + a, next + b });
                }
            }
            bandMesh.SetVertices(bandVertices);
            bandMesh.SetTriangles(indices, 0);
            bandMesh.RecalculateNormals();
            bandMesh.RecalculateBounds();
            owned.Add(bandMesh);
            var band = new GameObject("CrownBand", typeof(MeshFilter), typeof(MeshRenderer));
            band.transform.SetParent(mount, false);
            band.GetComponent<MeshFilter>().sharedMesh = bandMesh;
            band.GetComponent<MeshRenderer>().sharedMaterial = metal;
            // Nine positions 40 degrees apart. Only i = 0, 1, 2, 7 and 8 get spikes, a group of
            // five centred on i = 0, and the centre spike is taller at 0.14 against 0.09.
            for (var i = 0; i < 9; i++)
            {
                var angle = i * Mathf.PI * 2 / 9;
                var outer = new Vector3(Mathf.Sin(angle) * radiusX * .96f, .022f, Mathf.Cos(angle) * radiusZ * .96f);
                if (i is < 3 or > 6)
                {
                    var spike = Detail("CrownSpike", mount, outer + Vector3.up * (i == 0 ? .065f : .04f), new(.025f, i == 0 ? .14f : .09f, .025f), metal);
                    // A square pyramid in the unit cube, base at y = -0.5 and apex at y = 0.5. It
                    // replaces the cube's mesh, so the primitive's scale sizes it.
                    var spikeMesh = new Mesh { name = "HelCrownSpike", vertices = new Vector3[] { new(-.5f, -.5f, -.5f), new(.5f, -.5f, -.5f), new(.5f, -.5f, .5f), new(-.5f, -.5f, .5f), new(0, .5f, 0) }, triangles = new[] { 0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0, 0, 1, 2, 0, 2, 3 } };
                    spikeMesh.RecalculateNormals(); spikeMesh.RecalculateBounds(); owned.Add(spikeMesh);
                    spike.GetComponent<MeshFilter>().sharedMesh = spikeMesh;
                }
            }
            // Every band and spike part under the mount is collected here before being merged.
            var fixedParts = mount.GetComponentsInChildren<MeshFilter>();
            var combined = new Mesh { name = "HelHeadBoundCrown" };
            // Parts are baked into the body renderer's local space, the space its bindpose
            // expects.
            combined.CombineMeshes(fixedParts.Select(part => new CombineInstance { mesh = part.sharedMesh, transform = body.transform.worldToLocalMatrix * part.transform.localToWorldMatrix }).ToArray(), true, true);
            // A single bindpose taken from the current head pose, with every vertex fully weighted
            // to bone 0, makes the crown follow the head, including gaze and nod rotations.
            combined.bindposes = new[] { head.worldToLocalMatrix * body.transform.localToWorldMatrix };
            combined.boneWeights = Enumerable.Repeat(new BoneWeight { boneIndex0 = 0, weight0 = 1 }, combined.vertexCount).ToArray();
            combined.RecalculateBounds();
            owned.Add(combined);
            // Renderers are disabled at once because Destroy takes effect only at the end of the
            // frame.
            foreach (var part in fixedParts)
            {
                part.GetComponent<MeshRenderer>().enabled = false;
                UnityEngine.Object.Destroy(part.gameObject);
            }
            var deformed = new GameObject("CrownBand", typeof(SkinnedMeshRenderer));
            deformed.transform.SetParent(body.transform, false);
            var crown = deformed.GetComponent<SkinnedMeshRenderer>();
            crown.sharedMesh = combined;
            crown.bones = new[] { head };
            crown.rootBone = body.rootBone;
            crown.sharedMaterial = metal;
            crown.updateWhenOffscreen = true;
        }
        /// <summary>
        /// Splits the body's triangles by which side of the figure's world x each triangle centroid
        /// lies on. Triangles on the lower-x side move into extra submeshes whose materials use a
        /// greyscale copy of the skin texture and a pale skin color.
        /// </summary>
        private void AddSkullHalf()
        {
            var original = body.sharedMesh;
            var fullWorld = new Mesh();
            // BakeMesh without scale gives vertices in the renderer's local space at the current
            // pose; TransformPoint then turns each centroid into world space.
            body.BakeMesh(fullWorld, false);
            var world = fullWorld.vertices;
            var partial = UnityEngine.Object.Instantiate(original);
            partial.name = "HelHalfDeadFace";
            owned.Add(partial);
            var materials = body.sharedMaterials;
            var list = new List<Material>(materials);
            var discardedSections = new List<int[]>();
            for (var i = 0; i < original.subMeshCount; i++)
            {
                var visible = new List<int>();
                var discarded = new List<int>();
                var triangles = original.GetTriangles(i);
                for (var j = 0; j < triangles.Length; j += 3)
                {
                    var a = triangles[j];
                    var b = triangles[j + 1];
                    var c = triangles[j + 2];
                    var center = body.transform.TransformPoint((world[a] + world[b] + world[c]) / 3);
                    (center.x < transform.position.x ? discarded : visible).AddRange(new[] { a, b, c });
                }
                partial.SetTriangles(visible, i);
                if (discarded.Count == 0) continue;
                // When the mesh has more submeshes than materials, the last material is reused.
                var skinMaterial = Material(materials[Mathf.Min(i, materials.Length - 1)]);
                if (skinMaterial.HasProperty("_SkinColor")) skinMaterial.SetColor("_SkinColor", new Color(.65f, .78f, .71f));
                if (skinMaterial.HasProperty("_MainTex") && skinMaterial.GetTexture("_MainTex") is Texture texture)
                {
                    // Reads the texture back through a temporary RenderTexture, because ReadPixels
                    // copies from the active one. The finally block restores the previous active
                    // target and releases the temporary texture even if the copy throws.
                    var previous = RenderTexture.active;
                    var bleached = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
                    try
                    {
                        Graphics.Blit(texture, bleached);
                        RenderTexture.active = bleached;
                        var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, true);
                        copy.ReadPixels(new(0, 0, bleached.width, bleached.height), 0, 0);
                        copy.Apply();
                        var pixels = copy.GetPixels();
                        for (var p = 0; p < pixels.Length; p++)
                        {
                            var pixel = pixels[p];
                            // Remaps grey so that 0.12 becomes 0 and about 0.89 becomes 1. For
                            // example, 0.5 gives (0.38) x 1.3 = 0.494.
                            var luminance = Mathf.Clamp01((pixel.grayscale - .12f) * 1.3f);
                            // u and v are pixel-centre texture coordinates. Pixels inside the
                            // rectangle with u from 0.45 to 0.55 and v from 0.885 to 0.935 are set
                            // to black; alpha is kept.
                            var u = (p % copy.width + .5f) / copy.width;
                            var v = (p / copy.width + .5f) / copy.height;
                            if (u > .45f && u < .55f && v > .885f && v < .935f) luminance = 0;
                            pixels[p] = new(luminance, luminance, luminance, pixel.a);
                        }
                        copy.SetPixels(pixels);
                        // Apply(true) rebuilds the mip chain the texture was created with, after
                        // the pixel edits.
                        copy.Apply(true);
                        copy.name = "HelDeadSkin";
                        owned.Add(copy);
                        skinMaterial.SetTexture("_MainTex", copy);
                    }
                    finally
                    {
                        RenderTexture.active = previous;
                        RenderTexture.ReleaseTemporary(bleached);
                    }
                }
                list.Add(skinMaterial);
                discardedSections.Add(discarded.ToArray());
            }
            // Extra submeshes are appended after the original ones, in the same order as the
            // materials added to list, so submesh i still matches material i.
            partial.subMeshCount = original.subMeshCount + discardedSections.Count;
            for (var i = 0; i < discardedSections.Count; i++) partial.SetTriangles(discardedSections[i], original.subMeshCount + i);
            body.sharedMesh = partial;
            body.sharedMaterials = list.ToArray();
            // The baked mesh is temporary and not in owned, so it is destroyed here.
            UnityEngine.Object.Destroy(fullWorld);
        }
        /// <summary>
        /// Copies the triangles that the Raven named Hugin has weighted mostly to wing bones,
        /// rescales them to 2.5 units wide, remaps their axes and places the result behind the
        /// chest. The method returns without building anything when that raven, its skinned mesh or
        /// any wing triangle is missing.
        /// </summary>
        private void AddWings()
        {
            var hugin = Resources.FindObjectsOfTypeAll<Raven>().FirstOrDefault(r => r.name == "Hugin");
            if (!hugin) return;
            var skin = hugin.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (!skin || !skin.sharedMesh) return;
            var source = skin.sharedMesh;
            var weights = source.boneWeights;
            var original = source.vertices;
            var uv = source.uv;
            var vertices = new List<Vector3>();
            var tex = new List<Vector2>();
            var indices = new List<int>();
            var remap = new Dictionary<int, int>();
            var matrix = hugin.transform.worldToLocalMatrix * skin.transform.localToWorldMatrix;
            // A vertex counts as wing when the summed weights of its bones whose names contain
            // "wing" (case-insensitive) exceed 0.45. Bone indices outside the bone array are
            // ignored.
            bool Wing(int vertex)
            {
                var w = weights[vertex];
                var wing = 0f;
                foreach (var influence in new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) })
                    if (influence.Item1 < skin.bones.Length && skin.bones[influence.Item1].name.ToLowerInvariant().Contains("wing")) wing += influence.Item2;
                return wing > .45f;
            }
            // Gives each used source vertex one compact new index and transforms it into the raven
            // root's local space. Missing UVs become zero.
            int Vertex(int old)
            {
                if (remap.TryGetValue(old, out var output)) return output;
                output = vertices.Count;
                remap.Add(old, output);
                vertices.Add(matrix.MultiplyPoint3x4(original[old]));
                tex.Add(uv.Length > old ? uv[old] : Vector2.zero);
                return output;
            }
            var triangles = source.triangles;
            for (var i = 0; i < triangles.Length; i += 3)
            {
                var a = triangles[i];
                var b = triangles[i + 1];
                var c = triangles[i + 2];
                // A triangle is kept only when all three corners are wing. It is emitted in both
                // windings so the wings show from both sides.
                if (!Wing(a) || !Wing(b) || !Wing(c)) continue;
                indices.Add(Vertex(a));
                indices.Add(Vertex(b));
                indices.Add(Vertex(c));
                indices.Add(Vertex(c));
                indices.Add(Vertex(b));
                indices.Add(Vertex(a));
            }
            // With no wing triangles nothing is built and WingTriangles stays 0.
            if (vertices.Count == 0) return;
            var bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
            // Scales the copy to 2.5 units across x; the 0.01 floor avoids dividing by a near-zero
            // width. A 0.5-wide wing set gives a scale of 5.
            var scale = 2.5f / Mathf.Max(.01f, bounds.size.x);
            for (var i = 0; i < vertices.Count; i++)
            {
                var p = (vertices[i] - bounds.center) * scale;
                // Source z becomes height, lowered by 0.35 times the distance from the centre in
                // x. Source y becomes depth, negated and halved.
                vertices[i] = new(p.x, p.z - Mathf.Abs(p.x) * .35f, -p.y * .5f);
            }
            var mesh = new Mesh { name = "HelRavenWings" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, tex);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            owned.Add(mesh);
            var wings = new GameObject("RavenWings", typeof(MeshFilter), typeof(MeshRenderer));
            wings.transform.SetParent(transform, false);
            // Placed 0.4 above the chest and 0.24 behind it along the figure's forward axis.
            wings.transform.position = chest.position + Vector3.up * .4f - transform.forward * .24f;
            wings.GetComponent<MeshFilter>().sharedMesh = mesh;
            wings.GetComponent<MeshRenderer>().sharedMaterial = Material(skin.sharedMaterial, new Color(.30f, .30f, .34f));
            WingTriangles = indices.Count / 3;
        }
        /// <summary>
        /// Voice volume follows the SFX setting every frame. Animation uses unscaled time, so
        /// changes to Time.timeScale do not slow or freeze it.
        /// </summary>
        private void LateUpdate()
        {
            if (dialogue) dialogue.volume = Mathf.Clamp01(AudioMan.GetSFXVolume());
            if (lifeStarted < 0) lifeStarted = Time.unscaledTime;
            Animate(Time.unscaledTime - lifeStarted);
            AnimateFace(Time.unscaledTime);
        }
        /// <summary>
        /// Runs the body animation in a fixed order: breath and speech ramp, sampled seated pose
        /// with re-read rests and re-solved legs, chest offset and sway, arm IK, gaze, then nod.
        /// The nod comes after gaze because UpdateGaze overwrites the head rotation.
        /// </summary>
        private void Animate(float t)
        {
            if (!head || !chest) return;
            // A breath cycle of about 5.5 s, its phase wobbling slightly with a slower sine.
            var breath = Mathf.Sin(t * Mathf.PI * 2 / 5.5f + .12f * Mathf.Sin(t * .37f));
            // speechMotion rises to 1 in about 0.63 s while a clip plays and falls back to 0 in
            // about 0.91 s.
            speechMotion = Mathf.MoveTowards(speechMotion, Speaking ? 1 : 0, Time.unscaledDeltaTime * (Speaking ? 1.6f : 1.1f));
            if (NewAvatar)
            {
                SampleSeatedPose(t);
                // Rests are re-read from the sampled pose, so chest sway and gaze build on the
                // animated pose rather than on the build-time one.
                headRest = head.localRotation;
                chestRest = chest.localRotation;
                foreach (var (thigh, shin, foot, target, pole, restingFoot) in restingLegs)
                {
                    SolveArm(thigh, shin, foot, target, pole);
                    foot.rotation = restingFoot;
                }
            }
            // Breath lifts the chest by up to 0.018 for the imported avatar and 0.002 otherwise.
            // InverseTransformVector converts the offset into the chest parent's space.
            var bodyOffset = transform.up * (breath * (ImportedAvatar ? .018f : .002f));
            chest.localPosition = chestPosition + chest.parent.InverseTransformVector(bodyOffset);
            // The chest rotation is reset before sway is added, so rotations do not accumulate
            // from frame to frame.
            chest.localRotation = chestRest;
            if (ImportedAvatar)
            {
                var room = transform.parent;
                var sway = Mathf.Sin(t * .43f) * .55f;
                var speech = Mathf.Sin(t * 2.7f) * speechMotion * .65f;
                // The sway angles are in degrees: about ±0.6 yaw, ±0.55 roll, and pitch from
                // breath times 1.05 plus up to ±0.65 while speaking.
                chest.rotation = Quaternion.AngleAxis(Mathf.Sin(t * .61f) * .6f, room.up) * Quaternion.AngleAxis(sway, room.forward) * Quaternion.AngleAxis(breath * 1.05f + speech, room.right) * chest.rotation;
                foreach (var (shoulder, elbow, hand, target, pole, restingHand) in restingArms)
                {
                    // The hand target drifts vertically by ±0.003; with a seated pose, speech adds
                    // up to ±0.012 vertical and ±0.015 sideways.
                    var offset = room.up * (Mathf.Sin(t * .67f) * .003f);
                    if (NewAvatar) offset += room.up * (Mathf.Sin(t * 1.8f) * speechMotion * .012f) + room.right * (Mathf.Sin(t * 1.15f) * speechMotion * .015f);
                    SolveArm(shoulder, elbow, hand, target + offset, pole);
                    // The hand is restored from its rest rotation and tilted by up to ±2 degrees
                    // while speaking.
                    hand.rotation = Quaternion.AngleAxis(Mathf.Sin(t * 1.4f) * speechMotion * 2f, room.right) * restingHand;
                    if (NewAvatar) RelaxFingers(hand, hand.name.StartsWith("Left") ? "Left" : "Right", t);
                }
            }
            UpdateGaze(Time.unscaledDeltaTime);
            if (ImportedAvatar)
            {
                // A slow ±0.5-degree nod, plus up to ±1.1 degrees at a faster rate while speaking.
                var nod = Mathf.Sin(t * .83f) * .5f + Mathf.Sin(t * 3.1f) * speechMotion * 1.1f;
                head.rotation = Quaternion.AngleAxis(nod, transform.parent.right) * head.rotation;
            }
        }
        private void OnDestroy()
        {
            // Unity's bool check skips objects that are already destroyed.
            foreach (var o in owned) if (o) UnityEngine.Object.Destroy(o);
            owned.Clear();
        }

        /// <summary>
        /// Counts the vertices that RepairLowerDress moved and rebound.
        /// </summary>
        public int RepairedDressVertices { get; private set; }
        /// <summary>
        /// For vertices below hip height that lie outside the leg capsules and are not mostly foot-
        /// or toe-weighted, this skins each one to world space in the current pose, pushes it into
        /// a room-local region, and rebinds it fully to Hips so it stays there. It edits the shared
        /// mesh of the first skinned renderer not named "Hel mouth interior".
        /// </summary>
        private void RepairLowerDress()
        {
            var skin = GetComponentsInChildren<SkinnedMeshRenderer>().First(s => s.name != "Hel mouth interior");
            var mesh = skin.sharedMesh;
            var vertices = mesh.vertices;
            var weights = mesh.boneWeights;
            var uv = mesh.uv;
            var room = transform.parent;
            // Current skinning matrix per bone. Its inverse for Hips maps a world point back to
            // the bind-space position that Hips would skin onto that same point.
            Matrix4x4 Pose(Transform bone, int i) => bone.localToWorldMatrix * mesh.bindposes[i];
            var bonePoses = skin.bones.Select(Pose).ToArray();
            var hip = Array.FindIndex(skin.bones, b => b.name == "Hips");
            var hipPose = bonePoses[hip].inverse;
            // Each entry is a from-bone, a to-bone and a capsule radius in bind space.
            var legBone = new[] { ("LeftUpLeg", "LeftLeg", .030f), ("LeftLeg", "LeftFoot", .022f), ("RightUpLeg", "RightLeg", .048f), ("RightLeg", "RightFoot", .034f) };
            Vector3 BindPosition(string name)
            {
                var i = Array.FindIndex(skin.bones, b => b.name == name);
                // The inverse bindpose's column 3 gives the joint position in the mesh's bind
                // space.
                return mesh.bindposes[i].inverse.GetColumn(3);
            }
            var segments = legBone.Select(b => (BindPosition(b.Item1), BindPosition(b.Item2), b.Item3)).ToArray();
            // Up runs from Hips toward Head. minHeight is the height of the hips above the
            // midpoint of the feet, and vertices higher than that are left alone.
            var up = (BindPosition("Head") - BindPosition("Hips")).normalized;
            var feet = (BindPosition("LeftFoot") + BindPosition("RightFoot")) * .5f;
            var minHeight = Vector3.Dot(BindPosition("Hips") - feet, up);
            bool Leg(Vector3 p)
            {
                foreach (var segment in segments)
                {
                    var axis = segment.Item2 - segment.Item1;
                    // Finds the closest point on the segment by clamped projection; a vertex
                    // within the capsule radius counts as leg.
                    var nearest = segment.Item1 + axis * Mathf.Clamp01(Vector3.Dot(p - segment.Item1, axis) / axis.sqrMagnitude);
                    if (Vector3.Distance(p, nearest) < segment.Item3) return true;
                }
                return false;
            }
            for (var i = 0; i < vertices.Length; i++)
            {
                if (Vector3.Dot(vertices[i] - feet, up) > minHeight || Leg(vertices[i])) continue;
                var weight = weights[i];
                var influenced = false;
                // A vertex with any single Foot or Toe influence above 0.5 is kept as it is.
                foreach (var item in new[] { (weight.boneIndex0, weight.weight0), (weight.boneIndex1, weight.weight1), (weight.boneIndex2, weight.weight2), (weight.boneIndex3, weight.weight3) })
                    if (item.Item2 > .5f && (skin.bones[item.Item1].name.Contains("Foot") || skin.bones[item.Item1].name.Contains("Toe"))) influenced = true;
                if (influenced) continue;
                var oldWorld = bonePoses[weight.boneIndex0].MultiplyPoint3x4(vertices[i]) * weight.weight0 + bonePoses[weight.boneIndex1].MultiplyPoint3x4(vertices[i]) * weight.weight1 + bonePoses[weight.boneIndex2].MultiplyPoint3x4(vertices[i]) * weight.weight2 + bonePoses[weight.boneIndex3].MultiplyPoint3x4(vertices[i]) * weight.weight3;
                var local = room.InverseTransformPoint(oldWorld);
                // Points beyond room-local z 16.15 or above y 1.75 stay where they are.
                if (local.z > 16.15f || local.y > 1.75f) continue;
                // The z floor rises from 15.05 at y = 0 to 15.45 at y = 1.75 or higher; y = 0.875
                // gives 15.25. y is raised to at least 0.43.
                local.z = Mathf.Max(local.z, 15.05f + Mathf.Clamp01(local.y / 1.75f) * .4f);
                local.y = Mathf.Max(local.y, .43f);
                // Converting through hipPose and weighting only to Hips keeps the vertex at its
                // adjusted position in the current pose.
                vertices[i] = hipPose.MultiplyPoint3x4(room.TransformPoint(local));
                weights[i] = new() { boneIndex0 = hip, weight0 = 1 };
                RepairedDressVertices++;
            }
            // The edited data is written back to the shared mesh that the renderer already uses.
            mesh.vertices = vertices;
            mesh.boneWeights = weights;
            mesh.RecalculateBounds();
        }
        private void BuildLapDrape()
        {
            var source = GetComponentsInChildren<SkinnedMeshRenderer>().First(s => s.name != "Hel mouth interior");
            var baked = new Mesh();
            source.BakeMesh(baked);
            var vertices = baked.vertices;
            var uv = source.sharedMesh.uv;
            var room = transform.parent;
            var lining = new Vector2(.5f, .5f);
            var best = float.MaxValue;
            for (var i = 0; i < vertices.Length; i++)
            {
                var p = room.InverseTransformPoint(source.transform.TransformPoint(vertices[i]));
                if (Mathf.Abs(p.x) > .8f || p.y < 1.4f || p.y > 2.3f) continue;
                float sample(float du, float dv) { var c = avatarTexture.GetPixelBilinear(uv[i].x + du, uv[i].y + dv); return (c.r + c.g + c.b) / 3; }
                var brightest = 0f;
                var total = 0f;
                for (var y = -2; y <= 2; y++)
                    for (var x = -2; x <= 2; x++)
                    {
                        var value = sample(x * .0075f, y * .01125f);
                        brightest = Mathf.Max(brightest, value);
                        total += value;
                    }
                // A candidate is rejected if any sample in its 5×5 block is brighter than 0.28.
                // Among the rest, the lowest total wins.
                if (brightest > .28f || total >= best) continue;
                best = total;
                lining = uv[i];
            }
            UnityEngine.Object.Destroy(baked);

            var points = new List<Vector3>();
            var tex = new List<Vector2>();
            var indices = new List<int>();
            var rings = new[] { (1.86f, .43f, .46f, 16.35f), (1.55f, .46f, .54f, 16.34f), (1.07f, .36f, .47f, 16.34f) };
            for (var ring = 0; ring < rings.Length; ring++)
                for (var i = 0; i < 24; i++)
                {
                    var angle = i * Mathf.PI * 2 / 24;
                    var r = rings[ring];
                    var local = new Vector3(Mathf.Sin(angle) * r.Item2, r.Item1 + .008f * Mathf.Cos(angle * 6), r.Item4 + Mathf.Cos(angle) * r.Item3);
                    points.Add(transform.InverseTransformPoint(room.TransformPoint(local)));
                    tex.Add(lining + new Vector2(Mathf.Sin(angle) * .015f, (ring - 1) * .018f));
                    if (ring == 0) continue;
                    var lower = (ring - 1) * 24 + i;
                    var nextLower = (ring - 1) * 24 + (i + 1) % 24;
                    var upper = ring * 24 + i;
                    var nextUpper = ring * 24 + (i + 1) % 24;
                    indices.AddRange(new[] { lower, nextLower, upper, upper, nextLower, nextUpper });
                }
            var topIndex = points.Count;
            points.Add(transform.InverseTransformPoint(room.TransformPoint(new(0, 1.07f, 16.34f))));
            tex.Add(lining);
            for (var i = 0; i < 24; i++)
                indices.AddRange(new[] { topIndex, 48 + i, 48 + (i + 1) % 24 });
            var lowerIndex = points.Count;
            points.Add(transform.InverseTransformPoint(room.TransformPoint(new(0, 1.86f, 16.35f))));
            tex.Add(lining);
            for (var i = 0; i < 24; i++)
                indices.AddRange(new[] { lowerIndex, (i + 1) % 24, i });
            var mesh = new Mesh { name = "Hel fitted modesty lining" };
            mesh.SetVertices(points);
            mesh.SetUVs(0, tex);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            var count = indices.Count;
            for (var i = 0; i < count; i += 3) indices.AddRange(new[] { indices[i + 2], indices[i + 1], indices[i] });
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            owned.Add(mesh);
            var drape = new GameObject("HelLapDrape", typeof(MeshFilter), typeof(MeshRenderer));
            drape.transform.SetParent(transform, false);
            drape.GetComponent<MeshFilter>().sharedMesh = mesh;
            var sheet = Material(source.sharedMaterial, new(.80f, .80f, .80f));
            drape.GetComponent<MeshRenderer>().sharedMaterial = sheet;
            BuildHangingSkirt(source.sharedMaterial);
        }
        private void BuildHangingSkirt(Material original)
        {
            var room = transform.parent;
            var sit = Mathf.Max(room.InverseTransformPoint(Bone("LeftLeg").position).y, room.InverseTransformPoint(Bone("RightLeg").position).y) + .26f;
            var rings = new[] { (1.9f, 16.57f, .50f), (sit, 16.27f, .68f), (sit, 15.87f, .76f), (sit, 15.48f, .76f), (1.47f, 15.40f, .75f), (1.08f, 15.38f, .73f) };
            var positions = new List<Vector3>();
            var uv = new List<Vector2>();
            var indices = new List<int>();
            const int columns = 25;
            for (var ring = 0; ring < rings.Length; ring++)
                for (var column = 0; column < columns; column++)
                {
                    var dimension = column / (columns - 1f) * 2 - 1;
                    var r = rings[ring];
                    var arc = Mathf.Cos(dimension * Mathf.PI * 4) * .032f;
                    var local = new Vector3(dimension * r.Item3, r.Item1 - .08f * dimension * dimension + (ring < 4 ? arc : 0), r.Item2 + (ring >= 3 ? arc : 0));
                    positions.Add(transform.InverseTransformPoint(room.TransformPoint(local)));
                    uv.Add(new(column / (columns - 1f), ring / (rings.Length - 1f)));
                    if (ring == 0 || column == 0) continue;
                    var i = ring * columns + column;
                    indices.AddRange(new[] { i - columns - 1, i - columns, i - 1, i - 1, i - columns, i });
                }
            var mesh = new Mesh { name = "Hel folded hanging skirt" };
            mesh.SetVertices(positions);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            var count = indices.Count;
            for (var i = 0; i < count; i += 3) indices.AddRange(new[] { indices[i + 2], indices[i + 1], indices[i] });
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            owned.Add(mesh);
            var skirt = new GameObject("HelHangingSkirt", typeof(MeshFilter), typeof(MeshRenderer));
            skirt.transform.SetParent(transform, false);
            skirt.GetComponent<MeshFilter>().sharedMesh = mesh;
            var stone = room.GetComponentsInChildren<Renderer>().First(r => r.name == "ThroneSeat");
            var skirtMaterial = Material(stone.sharedMaterial, new(.28f, .29f, .34f));
            skirtMaterial.mainTexture = Texture2D.whiteTexture;
            skirtMaterial.DisableKeyword("_NORMALMAP");
            if (skirtMaterial.HasProperty("_BumpMap")) skirtMaterial.SetTexture("_BumpMap", null);
            if (skirtMaterial.HasProperty("_Glossiness")) skirtMaterial.SetFloat("_Glossiness", .08f);
            skirt.GetComponent<MeshRenderer>().sharedMaterial = skirtMaterial;
        }
        /// <summary>
        /// Rotates the hand about the smallest arc so that the normal of the finger spread, flipped
        /// for the left hand, points along the room's up direction projected off the hand axis. The
        /// rotation is skipped when either vector collapses toward zero.
        /// </summary>
        private void AlignPalm(Transform hand, string side)
        {
            var inward = (Bone(side + "HandMiddle1").position - hand.position).normalized;
            var fingerSide = Vector3.Cross(Bone(side + "HandIndex1").position - Bone(side + "HandPinky1").position, inward).normalized * (side == "Right" ? 1 : -1);
            var orientation = Vector3.ProjectOnPlane(transform.parent.up, inward).normalized;
            if (fingerSide.sqrMagnitude > .1f && orientation.sqrMagnitude > .1f)
                hand.rotation = Quaternion.FromToRotation(fingerSide, orientation) * hand.rotation;
        }
        /// <summary>
        /// Curls each finger joint about the axis perpendicular to the hand direction and room
        /// down, by 8, 9 and 5 degrees. The first joint also gets a ±1.3-degree idle sway and up to
        /// ±2 degrees while speaking. Because the curl is applied on top of the current rotation,
        /// the fingers must be re-posed between calls or the curl adds up.
        /// </summary>
        private void RelaxFingers(Transform hand, string side, float time)
        {
            var normal = (Bone(side + "HandMiddle1").position - hand.position);
            normal = Vector3.Cross(normal.normalized, -transform.parent.up);
            var axis = normal.normalized;
            foreach (var finger in new[] { "Index", "Middle", "Ring", "Pinky" })
                for (var i = 1; i <= 3; i++)
                {
                    var bone = Bone(side + "Hand" + finger + i);
                    var curl = (i == 1 ? 8f : i == 2 ? 9f : 5f) + (i == 1 ? Mathf.Sin(time * .8f) * 1.3f + Mathf.Sin(time * 1.5f) * speechMotion * 2.0f : 0);
                    bone.rotation = Quaternion.AngleAxis(curl, axis) * bone.rotation;
                }
        }
        private void PrepareFace()
        {
            // Only renderers whose mesh has the HelSpeechJaw blend shape are driven. The first
            // blink comes 2.5 to 5.5 s from now.
            facialSkins = GetComponentsInChildren<SkinnedMeshRenderer>().Where(s => s.sharedMesh.GetBlendShapeIndex("HelSpeechJaw") >= 0).ToArray();
            nextBlink = Time.unscaledTime + UnityEngine.Random.Range(2.5f, 5.5f);
        }
        /// <summary>
        /// Updates the mouth, then schedules blinks 3 to 6.5 s apart. Each blink lasts 0.22 s, with
        /// weight sin(pi x progress), so the eyes are fully shut at 0.11 s. HelNaturalBlink is set
        /// only on meshes that have it.
        /// </summary>
        private void AnimateFace(float time)
        {
            UpdateSpeechMouth();
            if (time >= nextBlink)
            {
                blinkStarted = time;
                nextBlink = time + UnityEngine.Random.Range(3f, 6.5f);
            }
            var progress = Mathf.Clamp01((time - blinkStarted) / .22f);
            BlinkAmount = Mathf.Sin(progress * Mathf.PI);
            foreach (var skin in facialSkins)
            {
                // Weight 100 matches the frame weight that ReadFaceMesh gives every blend shape,
                // so MouthSpeech = 1 applies the full delta.
                skin.SetBlendShapeWeight(skin.sharedMesh.GetBlendShapeIndex("HelSpeechJaw"), MouthSpeech * 100);
                var blink = skin.sharedMesh.GetBlendShapeIndex("HelNaturalBlink");
                if (blink >= 0) skin.SetBlendShapeWeight(blink, BlinkAmount * 100);
            }
        }
        /// <summary>
        /// Reads the following in order: vertex count, which must be 3 to 100000; positions;
        /// normals; UVs; four index-weight pairs per vertex; triangle indices with their count;
        /// bindposes with their count; then the blend shapes as name plus per-vertex position
        /// deltas. Invalid counts and short data throw.
        /// </summary>
        private Mesh ReadFaceMesh(BinaryReader reader, string name)
        {
            Vector3 Vector() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var vertices = reader.ReadInt32();
            if (vertices is < 3 or > 100000) throw new InvalidDataException("Invalid Hel face mesh");
            var positions = new Vector3[vertices];
            var normals = new Vector3[vertices];
            var uvs = new Vector2[vertices];
            var weights = new BoneWeight[vertices];
            for (var i = 0; i < vertices; i++) positions[i] = Vector();
            for (var i = 0; i < vertices; i++) normals[i] = Vector();
            for (var i = 0; i < vertices; i++) uvs[i] = new(reader.ReadSingle(), reader.ReadSingle());
            for (var i = 0; i < vertices; i++)
                weights[i] = new()
                {
                    boneIndex0 = reader.ReadInt32(), weight0 = reader.ReadSingle(),
                    boneIndex1 = reader.ReadInt32(), weight1 = reader.ReadSingle(),
                    boneIndex2 = reader.ReadInt32(), weight2 = reader.ReadSingle(),
                    boneIndex3 = reader.ReadInt32(), weight3 = reader.ReadSingle()
                };
            var triangles = new int[reader.ReadInt32()];
            for (var i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
            var bindposes = new Matrix4x4[reader.ReadInt32()];
            // The 16 floats fill each matrix through its single-index indexer, which Unity orders
            // column-major, even though the loop variable is named row.
            for (var i = 0; i < bindposes.Length; i++) for (var row = 0; row < 16; row++) bindposes[i][row] = reader.ReadSingle();
            // 32-bit indices allow more than 65535 vertices, up to the 100000 the reader accepts.
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            owned.Add(mesh);
            mesh.vertices = positions;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.boneWeights = weights;
            mesh.bindposes = bindposes;
            // Triangles are assigned after the vertices, because the mesh checks indices against
            // the current vertex count.
            mesh.triangles = triangles;
            var shapeCount = reader.ReadInt32();
            for (var shape = 0; shape < shapeCount; shape++)
            {
                var shapeName = reader.ReadString();
                var deltas = new Vector3[vertices];
                for (var i = 0; i < vertices; i++) deltas[i] = Vector();
                // Each shape becomes one frame at weight 100 that moves positions only.
                mesh.AddBlendShapeFrame(shapeName, 100, deltas, null, null);
            }
            mesh.RecalculateBounds();
            return mesh;
        }
        public Player GazeTarget { get; private set; }
        public float GazeYaw { get; private set; }
        public float GazePitch { get; private set; }
        /// <summary>
        /// Picks the nearest living player within 8 m of the head (64 is 8 squared). It eases yaw
        /// at up to 25 degrees per second and pitch at up to 15, with the step capped at 0.05 s, so
        /// a long frame moves at most 1.25 and 0.75 degrees. It then fully replaces the head
        /// rotation with yaw, pitch and the current rest.
        /// </summary>
        private void UpdateGaze(float delta)
        {
            var room = transform.parent;
            GazeTarget = Player.GetAllPlayers()
                .Where(player => player && !player.IsDead() && (player.transform.position - head.position).sqrMagnitude <= 64)
                .OrderBy(player => (player.transform.position - head.position).sqrMagnitude)
                .FirstOrDefault();
            // With no target, both angles ease back to zero.
            var yaw = 0f;
            var pitch = 0f;
            if (GazeTarget)
            {
                var local = GazeTarget.GetEyePoint() - head.position;
                var horizontal = Vector3.ProjectOnPlane(local, room.up);
                // Yaw is measured from the direction the figure faces, -room.forward, and limited
                // to ±35°. Pitch is limited to -14° to +10°.
                yaw = Mathf.Clamp(Vector3.SignedAngle(-room.forward, horizontal, room.up), -35, 35);
                pitch = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(local, room.up), horizontal.magnitude) * Mathf.Rad2Deg, -14, 10);
            }
            var smoothing = Mathf.Clamp(delta, 0f, .05f);
            GazeYaw = Mathf.MoveTowardsAngle(GazeYaw, yaw, 25 * smoothing);
            GazePitch = Mathf.MoveTowardsAngle(GazePitch, pitch, 15 * smoothing);
            var restingHead = head.parent.rotation * headRest;
            head.rotation = Quaternion.AngleAxis(GazeYaw, room.up) * Quaternion.AngleAxis(GazePitch, room.right) * restingHead;
        }

        public bool ImportedAvatar { get; private set; }
        public Transform LeftPalm { get; private set; }
        public Transform RightPalm { get; private set; }

        /// <summary>
        /// Loads the embedded avatar, scales it so the head stands 4.15 units above the lowest
        /// foot, and places Hips on a fixed room-local point. It gives every renderer a clone of
        /// the raven's Custom/Creature material, IK-poses legs and arms, records the rests and talk
        /// target, then prepares the face and adjusts the lower dress. A missing bone, raven or
        /// material makes it throw.
        /// </summary>
        private bool BuildImportedAvatar()
        {
            var root = LoadNewAvatar();
            bones = root.GetComponentsInChildren<Transform>();
            head = Bone("Head");
            chest = Bone("Spine2");
            var bareRoot = Bone("Hips");
            var sourceHeight = Mathf.Abs(head.position.y - Mathf.Min(Bone("LeftFoot").position.y, Bone("RightFoot").position.y));
            if (sourceHeight < .001f) throw new InvalidOperationException("Hel avatar rig has no usable height");
            transform.localRotation = Quaternion.Euler(0, 180, 0);
            // For example, a source height of 1.66 gives a scale of 2.5.
            transform.localScale = Vector3.one * (4.15f / sourceHeight);
            // Hips are measured after rotation and scale, so they land exactly on the room point.
            transform.position += transform.parent.TransformPoint(new Vector3(0, 1.58f, 16.65f)) - bareRoot.position;
            var hugin = Resources.FindObjectsOfTypeAll<Raven>().First(r => r.name == "Hugin");
            var native = hugin.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).First(m => m.shader.name == "Custom/Creature");
            foreach (var skin in root.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                skin.updateWhenOffscreen = true;
                var inner = skin.name == "Hel mouth interior";
                // Each renderer ends up with exactly one material, whatever it had before.
                skin.sharedMaterials = new[] { native }.Select(original =>
                {
                    // The mouth interior gets a near-black tint on a white texture; every other
                    // renderer gets the avatar texture without a tint.
                    var material = Material(native, inner ? new Color(.018f, .004f, .005f) : Color.white);
                    material.mainTexture = inner ? Texture2D.whiteTexture : avatarTexture;
                    // Every shader property whose name contains "emiss" in any case is zeroed
                    // according to its type, and the _EMISSION keyword is turned off.
                    for (var property = 0; property < material.shader.GetPropertyCount(); property++)
                    {
                        var name = material.shader.GetPropertyName(property);
                        if (name.IndexOf("emiss", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        switch (material.shader.GetPropertyType(property))
                        {
                            case ShaderPropertyType.Color: material.SetColor(name, Color.black); break;
                            case ShaderPropertyType.Vector: material.SetVector(name, Vector4.zero); break;
                            case ShaderPropertyType.Float:
                            case ShaderPropertyType.Range: material.SetFloat(name, 0); break;
                            case ShaderPropertyType.Texture: material.SetTexture(name, Texture2D.blackTexture); break;
                        }
                    }
                    material.DisableKeyword("_EMISSION");
                    return material;
                }).ToArray();
            }
            // The seated pose at time 0 is applied before IK, so the limbs are solved from the
            // seated base.
            SampleSeatedPose(0);
            foreach (var side in new[] { "Left", "Right" })
            {
                var thigh = Bone(side + "UpLeg");
                var shin = Bone(side + "Leg");
                var foot = Bone(side + "Foot");
                // The side sign comes from the thigh's actual room-local x, not from its name, so
                // the targets follow where each leg sits after the half turn.
                var sign = Mathf.Sign(transform.parent.InverseTransformPoint(thigh.position).x);
                // Puts the foot at room point (±0.24, 0.68, 14.75) with the knee bending toward a
                // pole higher and farther back, then aims the foot toward the toe along room -z,
                // tipped slightly down.
                SolveArm(thigh, shin, foot, transform.parent.TransformPoint(new(sign * .24f, .68f, 14.75f)), transform.parent.TransformPoint(new(sign * .24f, 1.55f, 15.4f)));
                Aim(foot, Bone(side + "ToeBase"), transform.parent.TransformDirection(new(0, -.12f, -1)));
                restingLegs.Add((thigh, shin, foot, transform.parent.TransformPoint(new(sign * .24f, .68f, 14.75f)), transform.parent.TransformPoint(new(sign * .24f, 1.55f, 15.4f)), foot.rotation));
                var hand = Bone(side + "Hand");
                var right = side == "Right";
                // The value held in shoulder is the hand target, not the shoulder joint;
                // elbowTarget is the pole the elbow bends toward.
                var shoulder = transform.parent.TransformPoint(new(sign * 1.10f, right ? 2.2f : 2.19f, 16.25f));
                var upperArm = Bone(side + "Arm");
                var elbow = Bone(side + "ForeArm");
                var elbowTarget = transform.parent.TransformPoint(new(sign * 1.10f, 2.25f, 16.9f));
                SolveArm(upperArm, elbow, hand, shoulder, elbowTarget);
                // The hand is aimed, its palm aligned and its fingers curled at time 0, and only
                // then is its rotation stored as the rest that Animate restores.
                Aim(hand, Bone(side + "HandMiddle1"), transform.parent.TransformDirection(new(0, -.035f, -1)));
                AlignPalm(hand, side);
                RelaxFingers(hand, side, 0);
                if (side == "Left") LeftPalm = hand; else RightPalm = hand;
                restingArms.Add((upperArm, elbow, hand, shoulder, elbowTarget, hand.rotation));
            }
            headRest = head.localRotation;
            chestRest = chest.localRotation;
            chestPosition = chest.localPosition;
            var target = new GameObject("HelTalkTarget");
            target.transform.SetParent(transform, false);
            target.transform.position = chest.position;
            // Dividing by the x component of the figure's lossy scale cancels a uniform scale, so
            // the box size is in world units.
            target.transform.localScale = Vector3.one / transform.lossyScale.x;
            target.AddComponent<BoxCollider>().size = new(.6f, .8f, .5f);
            ImportedAvatar = true;
            Female = true;
            PrepareFace();
            // Runs after posing because RepairLowerDress skins vertices with the current bone
            // matrices.
            RepairLowerDress();
            return true;
        }
        /// <summary>
        /// Two-bone IK by the law of cosines. The reach is clamped so a triangle always exists;
        /// along is the distance from the start to the elbow's projection on the start-target axis,
        /// and the elbow is lifted off that axis toward the pole. With upper = lower = 1 and reach
        /// 1, along is 0.5 and the lift is about 0.866. A target out of reach leaves the end short
        /// along the axis.
        /// </summary>
        private static void SolveArm(Transform shoulder, Transform elbow, Transform hand, Vector3 target, Vector3 pole)
        {
            var start = shoulder.position;
            var upper = Vector3.Distance(start, elbow.position);
            var lower = Vector3.Distance(elbow.position, hand.position);
            var axis = (target - start).normalized;
            var reach = Mathf.Clamp(Vector3.Distance(start, target), Mathf.Abs(upper - lower) + .001f, upper + lower - .001f);
            var along = (upper * upper - lower * lower + reach * reach) / (2 * reach);
            var bend = Vector3.ProjectOnPlane(pole - start, axis).normalized;
            var newElbow = start + axis * along + bend * Mathf.Sqrt(Mathf.Max(0, upper * upper - along * along));
            // The elbow is aimed after the shoulder rotation has moved it, so the second Aim uses
            // its new position.
            Aim(shoulder, elbow, newElbow - start);
            Aim(elbow, hand, target - elbow.position);
        }
        /// <summary>
        /// Adds a kinematic rigidbody, turns off every collider already under the figure, and bakes
        /// all skinned renderers in their current pose into one MeshCollider in figure-local space.
        /// The collider keeps the pose it had at build time and does not follow the animation.
        /// </summary>
        private void BuildBodyTarget()
        {
            var body = gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            foreach (var collider in GetComponentsInChildren<Collider>()) collider.enabled = false;
            var parts = GetComponentsInChildren<SkinnedMeshRenderer>().Select(renderer =>
            {
                var mesh = UnityEngine.Object.Instantiate(renderer.sharedMesh);
                owned.Add(mesh);
                var source = renderer.sharedMesh;
                var weights = source.boneWeights;
                // Figure worldToLocal times bone localToWorld times bindpose skins vertices
                // directly into figure-local space, so every combine transform is the identity.
                var matrices = renderer.bones.Select((bone, i) => transform.worldToLocalMatrix * bone.localToWorldMatrix * source.bindposes[i]).ToArray();
                mesh.vertices = source.vertices.Select((vertex, i) =>
                {
                    var weight = weights[i];
                    return matrices[weight.boneIndex0].MultiplyPoint3x4(vertex) * weight.weight0 + matrices[weight.boneIndex1].MultiplyPoint3x4(vertex) * weight.weight1 + matrices[weight.boneIndex2].MultiplyPoint3x4(vertex) * weight.weight2 + matrices[weight.boneIndex3].MultiplyPoint3x4(vertex) * weight.weight3;
                }).ToArray();
                mesh.RecalculateBounds();
                return new CombineInstance { mesh = mesh, transform = Matrix4x4.identity };
            }).ToArray();
            var combined = new Mesh { name = "HelBodyInteraction", indexFormat = IndexFormat.UInt32 };
            combined.CombineMeshes(parts, true, true);
            combined.RecalculateBounds();
            owned.Add(combined);
            gameObject.AddComponent<MeshCollider>().sharedMesh = combined;
        }
        public bool Speaking => dialogue && dialogue.isPlaying;
        public float SpeechVolume => dialogue ? dialogue.volume : 0;
        public string GetHoverName() => "Hel";
        public float GetHoverOffset() => 0;
        /// <summary>
        /// Hover text is empty outside the chamber or while waiting; otherwise it shows the talk
        /// key.
        /// </summary>
        public string GetHoverText() => !Client.InChamber || Client.Waiting ? "" : $"Hel\n[<color=yellow>{UseInteraction.KeyLabel}</color>] Talk";
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        /// <summary>
        /// Only a tap by the local, living player counts, and only inside the chamber, when not
        /// waiting, after the cooldown and with a chat instance. Distance is measured to the
        /// closest point on the MeshCollider's axis-aligned bounds, or to the figure's origin
        /// without a collider, and must be at most 4.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer || !Client.InChamber || Client.Waiting || user.IsDead() || Time.unscaledTime < nextTalk || !Chat.instance) return false;
            var target = GetComponent<MeshCollider>();
            if (Vector3.Distance(user.transform.position, target ? target.bounds.ClosestPoint(user.transform.position) : transform.position) > 4) return false;
            var index = ChooseTalk();
            PlayVoice(index, false);
            return true;
        }
        public DestructibleType GetDestructibleType() => DestructibleType.None;
        /// <summary>
        /// The figure takes no damage. When ChamberSafety.Protected is true for whoever dealt the
        /// hit, their health drops by 1, but never below 1.
        /// </summary>
        public void Damage(HitData hit)
        {
            var attacker = hit.GetAttacker();
            if (attacker && ChamberSafety.Protected(attacker)) attacker.SetHealth(Mathf.Max(1f, attacker.GetHealth() - 1f));
        }
        /// <summary>
        /// Returns the input unchanged when it lies outside the room-local box x = -1.65 to 1.65, z
        /// = 14.65 to 18.35. Otherwise it moves the point to just past the nearest face with a 0.02
        /// margin, keeping y; ties go to the face checked first. For example, local (0.5, y, 15.0)
        /// is 0.35 from the front face, so z becomes 14.63.
        /// </summary>
        public Vector3 SafeVisitorPosition(Vector3 world)
        {
            var local = transform.parent.InverseTransformPoint(world);
            if (local.x <= -1.65f || local.x >= 1.65f || local.z <= 14.65f || local.z >= 18.35f) return world;
            var nearest = local.z - 14.65f; var side = 0;
            if (18.35f - local.z < nearest) { nearest = 18.35f - local.z; side = 1; }
            if (local.x - -1.65f < nearest) { nearest = local.x - -1.65f; side = 2; }
            if (1.65f - local.x < nearest) side = 3;
            if (side == 0) local.z = 14.63f; else if (side == 1) local.z = 18.37f; else if (side == 2) local.x = -1.67f; else local.x = 1.67f;
            return transform.parent.TransformPoint(local);
        }
        /// <summary>
        /// Applies the same push to the local player during physics steps, only when the move
        /// exceeds 1 mm. It also sets the rigidbody position and clears its velocity so the physics
        /// step does not carry the player back in.
        /// </summary>
        private void FixedUpdate()
        {
            var player = Player.m_localPlayer;
            if (!player || !Client.InChamber || Client.Waiting || player.IsDead()) return;
            var current = player.transform.position;
            var safe = SafeVisitorPosition(current);
            if ((current - safe).sqrMagnitude < .000001f) return;
            player.transform.position = safe;
            var rigidbody = player.GetComponent<Rigidbody>();
            if (rigidbody) { rigidbody.position = safe; rigidbody.linearVelocity = Vector3.zero; }
        }
        /// <summary>
        /// Sampling interpolates each frame with the next one, so both clips need at least two
        /// frames.
        /// </summary>
        public bool NewAvatar => seatedBones.Length != 0 && idleFrames.Length > 1 && talkFrames.Length > 1;
        private Transform[] seatedBones = Array.Empty<Transform>();
        private Quaternion[][] idleFrames = Array.Empty<Quaternion[]>();
        private Quaternion[][] talkFrames = Array.Empty<Quaternion[]>();
        private readonly Dictionary<string, AudioClip> voiceClips = new();
        private readonly Dictionary<string, float[]> voiceEnvelopes = new();
        /// <summary>
        /// Reads the embedded avatar in this order: version 1; transforms with name, parent index
        /// and local position, rotation and scale; face, mouth and root indices; the bone list; the
        /// face mesh; the mouth mesh and its single bone; the seated bones; then the idle and talk
        /// clips. The texture comes from a second resource. A missing resource gives a null stream,
        /// which the BinaryReader constructor rejects.
        /// </summary>
        private GameObject LoadNewAvatar()
        {
            using var stream = typeof(HelFigure).Assembly.GetManifestResourceStream("HelResurrection.NewAvatar.dat");
            using var reader = new BinaryReader(stream);
            if (reader.ReadInt32() != 1) throw new InvalidDataException("Unknown Hel avatar format");
            Vector3 ReadVector() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            Quaternion ReadRotation() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var transforms = new Transform[reader.ReadInt32()];
            for (var i = 0; i < transforms.Length; i++)
            {
                var result = new GameObject(reader.ReadString()).transform;
                // A negative parent index means the figure itself; any other index must point to
                // an earlier entry, which is already created.
                var parent = reader.ReadInt32(); result.SetParent(parent < 0 ? transform : transforms[parent], false);
                result.localPosition = ReadVector(); result.localRotation = ReadRotation(); result.localScale = ReadVector(); transforms[i] = result;
            }
            var faceIndex = reader.ReadInt32();
            var mouthIndex = reader.ReadInt32();
            var rootIndex = reader.ReadInt32();
            var referenced = new Transform[reader.ReadInt32()];
            for (var i = 0; i < referenced.Length; i++) referenced[i] = transforms[reader.ReadInt32()];
            var faceRenderer = transforms[faceIndex].gameObject.AddComponent<SkinnedMeshRenderer>();
            faceRenderer.sharedMesh = ReadFaceMesh(reader, "New Hel face and body");
            faceRenderer.bones = referenced;
            faceRenderer.rootBone = transforms[rootIndex];
            faceRenderer.updateWhenOffscreen = true;
            var mouthRenderer = transforms[mouthIndex].gameObject.AddComponent<SkinnedMeshRenderer>();
            mouthRenderer.sharedMesh = ReadFaceMesh(reader, "New Hel mouth interior");
            mouthRenderer.bones = new[] { transforms[reader.ReadInt32()] };
            mouthRenderer.rootBone = mouthRenderer.bones[0];
            mouthRenderer.updateWhenOffscreen = true;
            seatedBones = new Transform[reader.ReadInt32()];
            for (var i = 0; i < seatedBones.Length; i++) seatedBones[i] = transforms[reader.ReadInt32()];
            // Each clip is a duration, a frame count, and per frame one quaternion (x, y, z, w)
            // for every seated bone.
            Quaternion[][] ReadFrames(out float duration) { duration = reader.ReadSingle(); var frames = new Quaternion[reader.ReadInt32()][]; for (var frame = 0; frame < frames.Length; frame++) { frames[frame] = new Quaternion[seatedBones.Length]; for (var bone = 0; bone < seatedBones.Length; bone++) frames[frame][bone] = ReadRotation(); } return frames; }
            idleFrames = ReadFrames(out idleDuration);
            talkFrames = ReadFrames(out talkDuration);
            using var textureStream = typeof(HelFigure).Assembly.GetManifestResourceStream("HelResurrection.NewAvatar.jpg");
            using var textureBytes = new MemoryStream();
            textureStream.CopyTo(textureBytes);
            // A 2x2 placeholder. LoadImage replaces its size and contents with the decoded JPEG,
            // called through reflection with markNonReadable false so the pixels stay readable for
            // GetPixelBilinear.
            avatarTexture = new(2, 2, TextureFormat.RGB24, false);
            owned.Add(avatarTexture);
            typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })!.Invoke(null, new object[] { avatarTexture, textureBytes.ToArray(), false });
            // The first transform is returned as the avatar root.
            transforms[0].name = "HelNewAvatar";
            return transforms[0].gameObject;
        }
        private Texture2D avatarTexture;
        private float speechMotion;
        /// <summary>
        /// Wraps time into each clip and blends frame index and index + 1, with the last frame
        /// blending back to frame 0. The talk clip is mixed in by up to half while speaking, and
        /// the result is applied at 45% from the first idle frame. For example, a 4 s clip of 8
        /// frames at time 5.3 gives 1.3 s, then 2.6, so frame 2 is blended 60% toward frame 3.
        /// </summary>
        private void SampleSeatedPose(float time)
        {
            if (seatedBones.Length == 0) return;
            Quaternion Sample(Quaternion[][] frames, float duration, int bone)
            {
                var scaled = Mathf.Repeat(time, duration) / duration * frames.Length;
                var index = (int)scaled;
                return Quaternion.Slerp(frames[index][bone], frames[(index + 1) % frames.Length][bone], scaled - index);
            }
            for (var bone = 0; bone < seatedBones.Length; bone++)
            {
                var idle = Sample(idleFrames, idleDuration, bone);
                var talk = Sample(talkFrames, talkDuration, bone);
                var live = Quaternion.Slerp(idle, talk, speechMotion * .5f);
                seatedBones[bone].localRotation = Quaternion.Slerp(idleFrames[0][bone], live, .45f);
            }
        }

        /// <summary>
        /// Draws return lines without repeating any until all have been used, and never returns the
        /// previous one right after a refill. With four lines, a refill after choosing 2 leaves 0,
        /// 1 and 3 to pick from.
        /// </summary>
        public static int ChooseReturn()
        {
            if (remainingReturns.Count == 0) remainingReturns.AddRange(Enumerable.Range(0, ReturnTexts.Length));
            var choices = remainingReturns.Where(i => i != lastReturn).ToArray();
            var result = choices[UnityEngine.Random.Range(0, choices.Length)];
            remainingReturns.Remove(result);
            lastReturn = result;
            return result;
        }

        public float MouthSpeech { get; private set; }

        /// <summary>
        /// Draws without repeating until the pool is empty and skips the four most recent. After
        /// the first cycle, a refill leaves exactly one eligible index each time.
        /// </summary>
        public static int ChooseTalk()
        {
            if (remainingTalks.Count == 0) remainingTalks.AddRange(Enumerable.Range(0, TalkTexts.Length));
            var choices = remainingTalks.Where(i => !recentTalks.Contains(i)).ToArray();
            var result = choices[UnityEngine.Random.Range(0, choices.Length)];
            remainingTalks.Remove(result);
            recentTalks.Enqueue(result);
            while (recentTalks.Count > 4) recentTalks.Dequeue();
            return result;
        }

        /// <summary>
        /// The player's custom-data key marks that they have been welcomed; it is set before
        /// choosing, so only later calls count as a return. The first welcome plays the arrival
        /// line (-1), and later ones play a return line.
        /// </summary>
        public void WelcomeRescuer()
        {
            var player = Player.m_localPlayer;
            var returning = player && player.m_customData.ContainsKey("selbedor.helresurrection.welcomed");
            if (player) player.m_customData["selbedor.helresurrection.welcomed"] = "1";
            var index = returning ? ChooseReturn() : -1;
            PlayVoice(index, true);
        }

        /// <summary>
        /// Builds the resource key: "arrival" for arrival with index -1, "return-N" for arrival
        /// with an index, otherwise "talk-N". Each clip is loaded once and cached with its loudness
        /// envelope, then played in 2D. The cooldown and the chat text above the head use the same
        /// clip and index.
        /// </summary>
        private void PlayVoice(int index, bool arrival)
        {
            var key = arrival ? index < 0 ? "arrival" : "return-" + index : "talk-" + index;
            if (!voiceClips.TryGetValue(key, out var clip))
            {
                clip = ChamberMusic.LoadWav("HelResurrection.Voices." + key + ".wav", "Hel: " + key);
                voiceClips.Add(key, clip);
                owned.Add(clip);
                var samples = new float[clip.samples * clip.channels];
                // GetData is invoked through reflection to read every interleaved sample from
                // offset 0.
                typeof(AudioClip).GetMethod("GetData", new[] { typeof(float[]), typeof(int) })!.Invoke(clip, new object[] { samples, 0 });
                // Each window covers 1/50 s across all channels; at 48000 Hz stereo that is 960
                // frames, or 1920 samples.
                var windowSize = Mathf.Max(1, clip.frequency / 50) * clip.channels;
                // Ceiling division gives a trailing partial window its own entry; the RMS divides
                // by the actual number of samples in the window.
                var envelope = new float[(samples.Length + windowSize - 1) / windowSize];
                for (var i = 0; i < envelope.Length; i++)
                {
                    var sum = 0f;
                    var end = Mathf.Min(samples.Length, (i + 1) * windowSize);
                    for (var s = i * windowSize; s < end; s++) sum += samples[s] * samples[s];
                    // RMS is scaled by 4.5 and clamped, so an RMS of 0.1 gives 0.45 and anything
                    // above about 0.22 gives 1.
                    envelope[i] = Mathf.Clamp01(Mathf.Sqrt(sum / (end - i * windowSize)) * 4.5f);
                }
                voiceEnvelopes.Add(key, envelope);
            }
            if (!dialogue)
            {
                // Created once and kept without a mixer group, so its volume is set by hand from
                // the SFX volume here and in LateUpdate.
                dialogue = gameObject.AddComponent<AudioSource>();
                dialogue.playOnAwake = false;
                dialogue.loop = false;
                dialogue.spatialBlend = 0;
                dialogue.outputAudioMixerGroup = null;
            }
            dialogue.Stop();
            dialogue.clip = clip;
            currentEnvelope = voiceEnvelopes[key];
            dialogue.volume = Mathf.Clamp01(AudioMan.GetSFXVolume());
            dialogue.Play();
            LastVoiceIndex = arrival ? -1 : index;
            // Interact stays blocked until 0.15 s after the clip ends.
            nextTalk = Time.unscaledTime + clip.length + .15f;
            if (Chat.instance) Chat.instance.SetNpcText(gameObject, head.position - transform.position + Vector3.up * .4f, 50, clip.length + .5f, "Hel", arrival ? index < 0 ? ArrivalText : ReturnTexts[index] : TalkTexts[index], false);
        }
        private float[] currentEnvelope;
        private void UpdateSpeechMouth()
        {
            // The envelope index is playback time times 50, matching the 50 windows per second,
            // clamped to the last entry. With nothing playing, the target is zero.
            var target = 0f;
            if (Speaking && currentEnvelope != null)
                target = currentEnvelope[Mathf.Clamp((int)(dialogue.time * 50), 0, currentEnvelope.Length - 1)];
            // Moves at up to 8 per second, so the jaw opens fully in 0.125 s.
            MouthSpeech = Mathf.MoveTowards(MouthSpeech, target, Time.unscaledDeltaTime * 8f);
        }
        /// <summary>
        /// The host is parented to the room first, because every room-local placement uses
        /// transform.parent. BuildBodyTarget runs after Build so that it bakes the posed meshes.
        /// </summary>
        public static HelFigure Create(Transform room)
        {
            var host = new GameObject("HelOnThrone");
            host.transform.SetParent(room, false);
            var figure = host.AddComponent<HelFigure>();
            figure.Build();
            figure.BuildBodyTarget();
            return figure;
        }
    }
}
