// Stand-in for Unity's lights, camera, render settings and particle systems: the values a renderer would read.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel,
        ForceVertex
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10;
        public float intensity { get; set; } = 1;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
    }

    public sealed class Camera : Behaviour
    {
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Light sun { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        private bool looping = true;
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);

        public void Play(bool withChildren)
        {
            foreach (var system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) system.isPlaying = true;
        }

        /// <summary>
        /// This stops only this one system, unlike Unity, whose Stop with no arguments also stops
        /// child particle systems.
        /// </summary>
        public void Stop() => isPlaying = false;

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool loop
            {
                get => system.looping;
                set => system.looping = value;
            }
        }
    }
}
