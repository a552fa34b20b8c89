// Stand-in for the Jotunn modding library: its plug-in identity (so the loader finds the hard dependency), the
// network-compatibility attribute, the GUI manager's font, and one empty type in each namespace that src/ imports.
using BepInEx;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.24.3")]
    public sealed class Main : BaseUnityPlugin
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforcement, VersionStrictness strictness)
        {
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        private static GUIManager instance;
        private Font averiaSerif;
        public static GUIManager Instance => instance ??= new GUIManager();
        public Font AveriaSerif => averiaSerif ? averiaSerif : averiaSerif = new Font("AveriaSerifLibre-Regular");
    }
}

// src/ imports these namespaces without using a type from them.
namespace Jotunn.Configs
{
    public sealed class ItemConfig
    {
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomItem
    {
    }
}

namespace Jotunn.Extensions
{
    public static class ObjectExtension
    {
    }
}
