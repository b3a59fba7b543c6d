/*
 * Describes a tapering strip anchored at an island circle's center and pointing along angle, whose
 * half-width changes linearly from startWidth at the center to endWidth at distance length. Points
 * are tested and clamped in a local frame where u runs along the strip and v across it. ToUv and
 * ToWorld convert between that frame and world space, and the frame axes are computed from angle
 * on first use. Dispose releases the ground tile list, and GetChecksum hashes that list together
 * with the shape fields.
 */
using System;
using GGUtil.Containers;
using GGUtil.Hash;
using Unity.Mathematics;

namespace ValdaLia
{
    public struct HalfBridge : IDisposable, ICustomChecksum
    {
        public UnsafeNativeList<int> groundTiles;
        /// <summary>
        /// A zero vector means not yet computed; reading either uDir or vDir fills both.
        /// </summary>
        private float2 _uDir;
        public float2 uDir
        {
            get
            {
                if (_uDir.Equals(float2.zero))
                {
                    CalculateUvDir();
                }
                return _uDir;
            }
        }
        private float2 _vDir;
        public float2 vDir
        {
            get
            {
                if (_vDir.Equals(float2.zero))
                {
                    CalculateUvDir();
                }
                return _vDir;
            }
        }
        public float angle;
        public float startWidth;
        public float endWidth;
        public float length;
        /// <summary>
        /// vDir is uDir turned a quarter turn clockwise: for uDir (1, 0) it is (0, -1).
        /// </summary>
        private void CalculateUvDir()
        {
            GGUtil.Math.spinor s = GGUtil.Math.spinor.FromRadians(-angle);
            _uDir = s * new float2(1, 0);
            _vDir = new float2(_uDir.y, -_uDir.x);
        }
        public bool Contains(IslandCircle c, float2 pos)
        {
            float2 uv = ToUv(c, pos);
            if (uv.x < 0 || uv.x > length)
            {
                return false;
            }
            // Half-width at this distance along the strip: length 10, startWidth 2, endWidth 1 and
            // uv.x 5 give 1.5, so any uv.y between -1.5 and 1.5 is inside.
            float width = (uv.x / length) * (endWidth - startWidth) + startWidth;
            if (math.abs(uv.y) > width)
            {
                return false;
            }
            return true;
        }
        public float2 GetClosestPoint(IslandCircle c, float2 pos)
        {
            float2 uv = ToUv(c, pos);
            uv.x = math.clamp(uv.x, 0, length);
            float width = (uv.x / length) * (endWidth - startWidth) + startWidth;
            uv.y = math.clamp(uv.y, -width, width);
            return ToWorld(c, uv);
        }
        public float2 ToUv(IslandCircle c, float2 pos)
        {
            float2 p = pos - c.position;
            return new float2(math.dot(p, uDir), math.dot(p, vDir));
        }
        public float2 ToWorld(IslandCircle c, float2 uv)
        {
            return c.position + (uv.x * uDir) + (uv.y * vDir);
        }

        public override string ToString() => $"HalfBridge: angle {angle} start {startWidth} end {endWidth} length {length} groundTile count {(groundTiles.IsCreated ? groundTiles.Length : 0)}";

        public void Dispose()
        {
            if (groundTiles.IsCreated)
                groundTiles.Dispose();
        }

        /// <summary>
        /// Only stored fields are hashed, so the cached directions are left out, and an unallocated
        /// tile list contributes 0.
        /// </summary>
        public uint GetChecksum() => GGHash.Combine(
            (groundTiles.IsCreated ? GGHash.CalculateChecksum(groundTiles) : 0),
            GGHash.CalculateChecksum(angle),
            GGHash.CalculateChecksum(startWidth),
            GGHash.CalculateChecksum(endWidth),
            GGHash.CalculateChecksum(length)
        );
    }
}
