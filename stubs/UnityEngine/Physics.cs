// Stand-in for Unity's colliders and rigidbodies: shapes with world bounds; there is no simulation to step.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Renderer.WorldBox(Renderer.Corners(new Bounds(center, size), transform.localToWorldMatrix));
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// The sphere's box is turned with the transform, so rotation enlarges it and non-uniform
        /// scale squashes it; Unity scales the radius by the largest scale axis.
        /// </summary>
        public override Bounds bounds => Renderer.WorldBox(Renderer.Corners(new Bounds(center, Vector3.one * radius * 2), transform.localToWorldMatrix));
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh ? Renderer.WorldBox(Renderer.Corners(sharedMesh.bounds, transform.localToWorldMatrix)) : base.bounds;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public static class Physics
    {
        // Transforms are read directly by the colliders above, so they are always in sync.
        public static void SyncTransforms()
        {
        }
    }
}
