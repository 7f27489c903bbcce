// Stand-in for LethalLib (LethalLib.Modules), the library that makes network prefabs and adds modded
// enemies to the game's levels, which no registry serves.
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>An inactive object with a NetworkObject: a template that RoundManager instantiates.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Levels
    {
        [System.Flags]
        public enum LevelTypes { All = -1 }
    }

    public static class Enemies
    {
        public enum SpawnType { Default }

        /// <summary>The type joins the inside spawn list of every level (LevelTypes.All) with its rarity.</summary>
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType)
        {
            foreach (SelectableLevel level in StartOfRound.Instance.levels.Where(l => levelFlags == Levels.LevelTypes.All))
                level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = enemy, rarity = rarity });
        }
    }
}
