/*
 * Authoring asset for a bridge; Convert copies its sizing and replaces the biome palette reference
 * with that palette's WorldDatabase ID.
 */
using System;
using UnityEngine;
using ValdaLia.Tools;

namespace ValdaLia {
    [CreateAssetMenu(menuName = "Data/WorldGen/Bridge")]
    public class Bridge : ScriptableObject
    {
        public BridgeSizing size;
        public BiomePalette biome;
        public BridgeDataStruct Convert()
        {
            return new BridgeDataStruct
            {
                size = size,
                biome = WorldDatabase.GetBiomeId(biome)
            };
        }
    }
}
