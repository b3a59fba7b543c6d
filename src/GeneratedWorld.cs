/*
 * Stores a world's island spawn tree and generation limits as an asset. The tree in islands cannot
 * be serialized directly because children is non-serialized. OnBeforeSerialize flattens it
 * depth-first into _serializedIslands, giving each node its parent index, and OnAfterDeserialize
 * rebuilds the children lists and root islands from that flat list. flattenedIslands exposes the
 * flat form, which reflects changes to islands only after a serialization pass.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace ValdaLia {
    [CreateAssetMenu(menuName = "Data/WorldGen/World")]
    public class GeneratedWorld : ScriptableObject, ISerializationCallbackReceiver
    {
        public ushort width;
        public ushort height;
        
        public List<IslandSpawner> islands = new List<IslandSpawner>();
        
        [SerializeField]
        private List<IslandSpawner> _serializedIslands = new List<IslandSpawner>();
        
        public List<IslandSpawner> flattenedIslands => _serializedIslands;

        public uint maxBridgeDistance = 10;
        public uint maxIslandPackingIterations = 100;
        
        [Header("Feature-Specific Data")]
        public WorldRegionLimiter[] limitedObjects;

        /// <summary>
        /// Builds a spawner that spawns exactly once with probability 1 and has an empty, non-null
        /// children list.
        /// </summary>
        private IslandSpawner InitializeDefaultIslandSpawner()
        {
            return new IslandSpawner() {
                children = new List<IslandSpawner>(),
                minCount = 1,
                maxCount = 1,
                spawnProbability = 1f
            };
        }

        #region Serialization
        
        public void OnAfterDeserialize()
        {
            // An empty flat list leaves islands as it is instead of clearing it.
            if (_serializedIslands.Count == 0) {
                return;
            }

            islands.Clear();
            
            // Walks backwards because flattening places every child after its parent. By the time
            // a node is copied into its parent's list, its own children list already exists in its
            // slot, so the copy carries it. Inserting at index 0 while walking backwards restores
            // the original child order.
            for ( var i = _serializedIslands.Count - 1; i >= 0; --i ) {
                var island = _serializedIslands[i];
                if (island.parent < 0) {
                    continue;
                }
                
                var parent = _serializedIslands[island.parent];
                parent.children ??= new List<IslandSpawner>();
                    
                parent.children.Insert(0, island);
                // IslandSpawner is a struct, so the modified copy must be written back or a newly
                // created children list would be lost.
                _serializedIslands[island.parent] = parent;
            }

            // Roots are the entries with a negative parent (-1 from flattening), and they now
            // carry the children lists built above.
            for ( var i = 0; i < _serializedIslands.Count; ++i ) {
                if ( _serializedIslands[i].parent < 0 ) {
                    islands.Add(_serializedIslands[i]);    
                } 
            }
        }

        public void OnBeforeSerialize()
        {
            _serializedIslands.Clear();
            FlattenIslandsRecursive(islands, -1);
        }

        /// <summary>
        /// Pre-order flattening: roots A (children B, C) and D become A(-1), B(0), C(0), D(-1).
        /// </summary>
        private void FlattenIslandsRecursive(List<IslandSpawner> islands, int parentIndex)
        {
            if (islands == null) {
                return;
            }
            
            for ( var i = 0; i < islands.Count; ++i ) {
                var island = islands[i];
                var flattenedIsland = island;
                // The stored copy drops its children so the flat list holds no nested lists; the
                // recursion below still reads them from the original.
                flattenedIsland.children = null;
                flattenedIsland.parent = parentIndex;
                _serializedIslands.Add(flattenedIsland);
                FlattenIslandsRecursive(island.children, _serializedIslands.Count - 1);
            }
        }
        
        #endregion
    }
    
    [System.Serializable]
    public struct IslandSpawner
    {
        #region World Gen Specified
        
        // Data
        public Island           island;
        public Vector2          spawnPosition;
        public float            minRandomOffset;
        public float            maxRandomOffset;
        public int              minCount;
        public int              maxCount;
        public float            spawnProbability;
        [System.NonSerialized]
        public List<IslandSpawner> children;
        public int parent;
        
        #endregion
        
        #region Editor Only

        [Header("Non-functional")]
        public Color            handleColor;
        public string GetLabel()
        {
            if ( island != null ) {
                var childrenCount = children?.Count ?? 0;
                return childrenCount > 0 ? $"{island.name} (+{childrenCount})" : island.name;
            } else {
                return "<null>";
            }
        }
        
        #endregion
    }
}
