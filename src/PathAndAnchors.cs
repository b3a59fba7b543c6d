/*
 * Defines the runtime records for generated paths and placed anchors, plus an authored limiter for
 * region groups. Path and PlacedPathAnchor own native containers that their Dispose methods
 * release, and both produce checksums from their contents. WorldRegionLimiter is serialized
 * inspector data that pairs a region group with a chance, a min/max count, and fragment lists that
 * unlock or lock it.
 */
using System;
using AOT;
using GGECS;
using GGECS.Components;
using GGECS.Components.Physics;
using GGECS.Hooks;
using GGECS.UnityEGS;
using GGECS.Networking;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;
using GGUtil;
using GGUtil.Containers;
using GGUtil.EGS;
using GGUtil.Hash;
using ValdaLia.Tools;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine.Tilemaps;
using Unity.Burst;
using Unity.Collections;
using GGECS.SystemGroups;
using GGECS.Systems;
using Random = Unity.Mathematics.Random;

namespace ValdaLia
{
    /// <summary>
    /// Result of one path search between two anchors. path holds the grid points, and pathTiles
    /// holds a separate int list per entry, each of which owns memory.
    /// </summary>
    public struct Path : IDisposable, ICustomChecksum
    {
        public int startAnchorId;
        public int endAnchorId;
        public float totalCost;
        public int pathTypeId;
        public float2 start;
        public float2 end;
        
        public UnsafeNativeArray<int2> path;
        public UnsafeNativeArray<UnsafeNativeList<int>> pathTiles;
        public bool reachedEnd;

        public void Dispose()
        {
            // The inner lists are freed before the outer array that holds them.
            path.Dispose();
            for (int i = 0; i < pathTiles.Length; i++)
            {
                pathTiles[i].Dispose();
            }
            pathTiles.Dispose();
        }

        public uint GetChecksum()
        {
            var checksum = GGHash.Combine(GGHash.CalculateChecksum(startAnchorId),
                GGHash.CalculateChecksum(endAnchorId),
                GGHash.CalculateChecksum(totalCost),
                GGHash.CalculateChecksum(pathTypeId),
                GGHash.CalculateChecksum(start),
                GGHash.CalculateChecksum(end),
                GGHash.CalculateChecksum(reachedEnd),
                GGHash.CalculateChecksum(path));

            // The pathTiles lists are folded in one at a time in index order, so the same lists in
            // a different order give a different checksum.
            for (int i = 0; i < pathTiles.Length; i++)
            {
                checksum = GGHash.Combine(checksum, 
                    GGHash.CalculateChecksum(pathTiles[i]));
            }
            return checksum;
        }
    }

    public struct PlacedPathAnchor : IDisposable, ICustomChecksum
    {
        public int id;
        public int pathAnchorId;
        public UnsafeNativeList<int> connections;
        public float2 location;
        
        public void Dispose()
        {
            connections.Dispose();
        }

        /// <summary>
        /// Only rejects an anchor already in the connection list. For example, with connections {3,
        /// 7}, an anchor with id 7 gives false and one with id 5 gives true. This is a linear scan
        /// over connections.
        /// </summary>
        public bool CanConnectTo(PlacedPathAnchor anchor)
        {
            for (int i = 0; i < connections.Length; i++)
            {
                if (anchor.id == connections[i])
                {
                    return false;
                }
            }
            return true;
        }

        public uint GetChecksum()
        {
            return GGHash.Combine(
                GGHash.CalculateChecksum(id),
                GGHash.CalculateChecksum(pathAnchorId),
                GGHash.CalculateChecksum(connections),
                GGHash.CalculateChecksum(location));
        }
    }
    
    [Serializable]
    public struct WorldRegionLimiter
    {
        public RegionGroup regionGroup;
        public float chance;
        /// <summary>
        /// Data saved under the field name "count" loads into max, through Unity's
        /// FormerlySerializedAs.
        /// </summary>
        [FormerlySerializedAs("count")]
        public ushort max;
        public ushort min;
        public WorldFragments[] fragmentsThatUnlock;
        public WorldFragments[] fragmentsThatLock;

        /// <summary>
        /// Valid only when chance is nonzero and at least one of min or max is positive. For
        /// example, chance 0.5 with min 0 and max 0 gives false.
        /// </summary>
        private bool ValidateChanceMinMax()
        {
            return (chance != 0) && (min > 0 || max > 0);
        }

        public string GetLabel()
        {
            // Falls back to "<null>" when no group is assigned, so labels never throw.
            return regionGroup == null ? "<null>" : regionGroup.name;
        }
    }
}
