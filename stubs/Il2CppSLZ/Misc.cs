// Plain stand-in for the game's own boot scene type, written from the mod's calls.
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
