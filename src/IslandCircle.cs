using System;
using Unity.Collections;
using Unity.Mathematics;
using GGUtil.Containers;
using GGUtil.Hash;
using GGUtil.Math;

namespace ValdaLia
{
    /// <summary>
    /// Circle representing an island in an operation candidate.
    /// </summary>
    public struct IslandCircle : IDisposable, ICustomChecksum
    {
        /// <summary>
        /// Subtracted from the squared sum of radii in Intersects, so circles that touch or overlap
        /// by less than this are not counted as intersecting and Separate can stop.
        /// </summary>
        public const float MARGIN_OF_ERROR = 0.001f;
        /// <summary>
        /// Id of the circle.
        /// This is used in the operation to compare circles position in the native list as NativeLists shuffle positions around when removing elements.
        /// </summary>
        public int id;
        /// <summary>
        /// Position the circle.
        /// This will most likely be the final position of the island.
        /// </summary>
        public float2 position;
        public float x
        {
            get
            {
                return position.x;
            }
            set
            {
                position.x = value;
            }
        }
        public float y
        {
            get
            {
                return position.y;
            }
            set
            {
                position.y = value;
            }
        }
        /// <summary>
        /// Radius of the collision area of the island, each island need to be outside each other's collision radius.
        /// </summary>
        public float collisionRadius;
        /// <summary>
        /// The radius where the island's tiles are generated.
        /// </summary>
        public float generationRadius;
        /// <summary>
        /// The position where the generationRadius and the falloff curve overlap.
        /// It corresponds to the scaling factor of the generation radius where 1 is the whole generationRadius and 0 is the center itself.
        /// </summary>
        public float falloffRadius;
        /// <summary>
        /// Index of the Circle's parent, -1 if this is an entry point.
        /// </summary>
        public int parentCircle;
        /// <summary>
        /// The id of the island that this circle represents.
        /// </summary>
        public int island;
        /// <summary>
        /// The area of this circle's generation radius.
        /// This is used to specify how much space this circle's region can use.
        /// </summary>
        public int area;
        /// <summary>
        /// Remaining area for regions to spawn in.
        /// </summary>
        public int regionArea;
        public ushort nextRegionID;
        public UnsafeNativeList<Rectangle> regions;
        public UnsafeNativeList<HalfBridge> halfBridges;
        /// <summary>
        /// This circle,s ground tiles
        /// </summary>
        public UnsafeNativeList<int> groundTiles;
        /// <summary>
        /// Scratch field so StartPoint can build its result; it is only meaningful right after
        /// StartPoint is called.
        /// </summary>
        private float2 _startPoint;

        /// <summary>
        /// Returns the lower-left corner of the square that bounds the collision radius, e.g.
        /// position (10, 8) with radius 3 gives (7, 5).
        /// </summary>
        public float2 StartPoint()
        {
            _startPoint.x = position.x - collisionRadius;
            _startPoint.y = position.y - collisionRadius;
            return _startPoint;
        }

        /// <summary>
        /// Distance from this island circle to a 2d point squared
        /// </summary>
        /// <param name="target">2d point to calculate the distance to</param>
        /// <returns>Squared distance</returns>
        public float SquareDistanceTo(float2 target)
        {
            // Takes the length and squares it again, so the result carries the rounding of the
            // square root.
            float a = math.length(position - target);
            return a * a;
        }

        public IslandCircle(int id, float2 position, int island, float collisionRadius, float generationRadius, float falloffRadius, int parentCircle, Allocator allocator)
        {
            this.id = id;
            this.position = position;
            this.parentCircle = parentCircle;
            this.collisionRadius = collisionRadius;
            this.generationRadius = generationRadius;
            this.falloffRadius = falloffRadius;
            this.island = island;
            nextRegionID = 0;
            _startPoint = position;
            regionArea = 0;
            // Area in whole tiles of the generation disc, e.g. a generation radius of 5 gives
            // round(78.54) = 79.
            area = (int)math.round(generationRadius * generationRadius * math.PI);
            // The three lists are owned by this struct and released in Dispose; copies of the
            // struct share them, so only one copy may be disposed.
            regions = new UnsafeNativeList<Rectangle>(allocator);
            halfBridges = new UnsafeNativeList<HalfBridge>(allocator);
            groundTiles = new UnsafeNativeList<int>(allocator);
        }

        /// <summary>
        /// Distance from the center of this circle to a 2d point
        /// </summary>
        /// <param name="x">X coordinate of the target</param>
        /// <param name="y">Y coordinate of the target</param>
        public float DistanceToCenter(float x, float y)
        {
            float dx = x - this.x;
            float dy = y - this.y;
            return math.sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Gap between the two collision edges: positive when apart, zero when touching, negative
        /// when overlapping.
        /// </summary>
        public float SpaceBetween(IslandCircle c)
        {
            float dist = math.distance(c.position, position);
            float minDist = c.collisionRadius + collisionRadius;
            return dist - minDist;
        }

        
        /// <summary>
        /// Whether or not a location is inside of this island. This also checks for half bridges that overlap with this circle
        /// </summary>
        /// <param name="position"></param>
        /// <param name="allowHalfBridges">Whether or not to check if a point resides inside a half bridge</param>
        /// <returns></returns>
        public bool InsideIsland(float2 position, bool allowHalfBridges)
        {
            // The generation radius is tested first so that bridge geometry is only looked at for
            // points outside the disc.
            if (InsideGenerationRadius(position))
            {
                return true;
            }
            if (allowHalfBridges)
            {
                for (int i = 0; i < halfBridges.Length; i++)
                {
                    if (halfBridges[i].Contains(this, position))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Whether or not a location is inside the generation radius.
        /// </summary>
        /// <param name="position"></param>
        public bool InsideGenerationRadius(float2 position)
        {
            return math.lengthsq(this.position - position) < generationRadius * generationRadius;
        }

        /// <summary>
        /// Whether or not a location is inside the falloff.
        /// </summary>
        /// <param name="position"></param>
        public bool InsideFalloff(float2 position)
        {
            float lsq = math.lengthsq(this.position - position);
            // falloffRadius is a fraction of the generation radius, so 0.6 on a radius of 10 gives
            // a falloff edge at 6.
            float falloffValue = generationRadius * falloffRadius;
            return lsq < falloffValue * falloffValue;
        }

        /// <summary>
        /// Whether or not another circle intersects this one.
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public bool Intersects(IslandCircle c)
        {
            float sumOfRadii = collisionRadius + c.collisionRadius;
            float distanceSq = math.lengthsq(c.position - position);
            // Strict less-than minus the margin means circles that exactly touch do not intersect.
            return distanceSq < (sumOfRadii * sumOfRadii - MARGIN_OF_ERROR);
        }

        public static bool operator ==(IslandCircle c1, IslandCircle c2) => c1.Equals(c2);
        public static bool operator !=(IslandCircle c1, IslandCircle c2) => !(c1 == c2);
        /// <summary>
        /// Equality and hashing use the id alone, so two circles with equal ids compare equal even
        /// if they sit in different positions.
        /// </summary>
        public bool Equals(IslandCircle obj) => id.Equals(obj.id);
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            else if (obj is IslandCircle other)
            {
                return Equals(other);
            }
            else
            {
                return false;
            }
        }
        public override int GetHashCode() => id.GetHashCode();
        /// <summary>
        /// Generates a unique hash of the data in this IslandCircle.
        /// This will call HalfBridge.GetChecksum() on the halfBridges.
        /// </summary>
        /// <returns>The hash of the IslandCIrcle</returns>
        public uint GetChecksum() => GGHash.Combine(
            GGHash.CalculateChecksum(id),
            GGHash.CalculateChecksum(position),
            GGHash.CalculateChecksum(collisionRadius),
            GGHash.CalculateChecksum(generationRadius),
            GGHash.CalculateChecksum(falloffRadius),
            GGHash.CalculateChecksum(island),
            GGHash.CalculateChecksum(area),
            GGHash.CalculateChecksum(regionArea),
            GGHash.CalculateChecksum(nextRegionID),
            GGHash.CalculateChecksum(regions),
            GGHash.Combine(
                GGHash.CalculateChecksum(groundTiles),
                GGHash.CalculateCustomChecksum(halfBridges)
            )
        );
        /// <summary>
        /// Each half bridge owns its own tile list, which has to be disposed before the list that
        /// holds the bridges.
        /// </summary>
        public void Dispose()
        {
            regions.Dispose();
            for (int i = 0; i < halfBridges.Length; i++)
            {
                halfBridges[i].Dispose();
            }
            halfBridges.Dispose();
            groundTiles.Dispose();
        }
        public override string ToString() => $"Island {id}: island: {island} pos: {position} col: {collisionRadius} gen: {generationRadius} falloff: {falloffRadius})";
    }
}
