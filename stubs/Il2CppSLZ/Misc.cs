// Plain stand-in for the game's own boot scene type and for namespaces the mod imports, written from the mod's calls.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Bonelab
{
    public class SceneBootstrapper_Bonelab : MonoBehaviour
    {
        public LevelCrateReference VoidG114CrateRef = new LevelCrateReference("Game.Level.VoidG114");
        public LevelCrateReference MenuHollowCrateRef = new LevelCrateReference("Game.Level.MenuHollow");
        internal static string LoadedLevel;

        // Boots the game: loads the level of VoidG114CrateRef (recorded in LoadedLevel).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { LoadedLevel = VoidG114CrateRef?.Barcode?.ID; }

        internal static void Reset() { LoadedLevel = null; }
    }
}

// Namespaces the mod imports without using anything in them.
namespace Il2CppSLZ.Marrow.VisualEffects { public sealed class VisualEffectsMarker { } }
namespace Il2CppSLZ.Marrow.Pool { public sealed class PoolNamespaceMarker { } }
namespace Il2CppSLZ.Marrow.Pool.MarrowPools { public sealed class PoolsNamespaceMarker { } }
namespace Il2CppSLZ.Marrow.Interaction { public sealed class InteractionMarker { } }
namespace Il2CppSLZ.Marrow.Audio { public sealed class AudioNamespaceMarker { } }
namespace Il2CppSLZ.Marrow.SceneStreaming { public sealed class SceneStreamingMarker { } }
namespace Il2CppSLZ.Marrow.Movement { public sealed class MovementMarker { } }
namespace Il2CppSLZ.VFX { public sealed class VfxNamespaceMarker { } }
namespace Il2CppSLZ.SFX { public sealed class SfxNamespaceMarker { } }
