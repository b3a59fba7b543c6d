/*
 * Stamps ground tiles onto the world map for each island circle in list order, so where circles
 * overlap the earlier circle claims the tile and later ones skip it. Each circle scans the rows
 * and columns of its generation disk. Tiles inside the inner falloff disk always become ground,
 * while tiles in the outer ring become ground only where Perlin noise beats the island's falloff
 * curve. The ground id comes from the biome palette's noise thresholds, and each placed tile's
 * index is appended to the circle's groundTiles.
 */
using Unity.Burst;
using Unity.Mathematics;
using GGECS.GGDebug;
using GGUtil.Containers;
using GGUtil.Math;
using Unity.Collections;

namespace ValdaLia
{
    [BurstCompile]
    struct SelectGroundJob : Unity.Jobs.IJob
    {
        /// <summary>
        /// A map value of zero marks a tile no circle has claimed yet; any other value blocks
        /// writing.
        /// </summary>
        public const int EMPTY_TILE = 0;
        public const float RANDOM_NOISE = 0.2f;
        public WorldStruct world;
        public int seed;
        public ChecksumBurstTracerHelper checksumTracer;
        private int _width;
        private int _height;
        private float _perlinOffset;
        private Random _random;
        public void Execute()
        {
            _random = MathUtil.GetRandom(seed);
            UnsafeNativeList<IslandCircle> circles = world.circles;
            UnsafeNativeArray<int> mapArray = world.mapTiles;
            _width = world.width;
            _height = world.height;
            _perlinOffset = world.perlinOffset;
            for (int a = 0; a < circles.Length; a++)
            {
                IslandCircle c = circles[a];
                IslandStruct island = world.GetIsland(c.island);
                BiomePaletteStruct biomePalette = world.GetBiome(island.biomePaletteId);
                // place ground tiles in a cirlce of some generationRadius
                PlaceGround(c, island, biomePalette, mapArray);
            }
            world.mapTiles = mapArray;
        }

        // Place ground in a circle
        private void PlaceGround(IslandCircle c, IslandStruct island, BiomePaletteStruct biomePalette, UnsafeNativeArray<int> mapArray)
        {
            float gr = c.generationRadius;
            float cyMin = c.y - gr;
            float cyMax = c.y + gr;
            // Get the generation radius
            for (int dy = (int)cyMin; dy < cyMax; dy++)
            {
                // Rows below the center use their upper edge, the one nearer the center, which
                // gives the widest chord for that row: with c.y 10.5 and gr 3, row 8 gives y -1.5
                // and a half-chord of about 2.6.
                float y = (dy < c.y ? dy + 1 : dy) - c.y;
                // Find x
                float x = math.sqrt(gr * gr - y * y);
                float cxMin = c.x - x;
                float cxMax = c.x + x;

                // Floor rather than a cast, so spans starting left of zero round down instead of
                // toward zero; out-of-range columns are rejected by the bounds checks below.
                for (int dx = (int)math.floor(cxMin); dx < cxMax; dx++)
                {
                    float dist = c.DistanceToCenter(dx, dy);
                    // Row-major index, read only after the bounds check.
                    int tileIndex = dx + _width * dy;
                    if (dist < gr * island.falloffRadius)
                    {
                        if (dx < _width && dy < _height && dx >= 0 && dy >= 0 && mapArray[tileIndex] == EMPTY_TILE)
                        {
                            mapArray[tileIndex] = GetGround(dx, dy, _perlinOffset, biomePalette);
                            c.groundTiles.Add(tileIndex);
                        }
                    }
                    else if (dist < gr)
                    {
                        //falloff

                        float range = gr - gr * island.falloffRadius;
                        // delta runs from 0 at the inner falloff edge to 1 at gr: with gr 10 and
                        // falloffRadius 0.6, range is 4, and dist 8 gives shift 2 and delta 0.5.
                        float shift = dist - gr * island.falloffRadius;
                        float delta = shift / range;
                        float eval = island.falloffCurve.Evaluate(delta);
                        float perlin = GetClampedPerlin(new float2(_perlinOffset + dx * island.perlinScale, _perlinOffset + dy * island.perlinScale));

                        // Ground appears only where the noise exceeds the curve value at delta.
                        if (perlin - eval > 0)
                        {
                            if (dx < _width && dy < _height && dx >= 0 && dy >= 0 && mapArray[tileIndex] == EMPTY_TILE)
                            {
                                mapArray[tileIndex] = GetGround(dx, dy, _perlinOffset, biomePalette);
                                c.groundTiles.Add(tileIndex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the ground id of with some perlin noise.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="offset">Perlin offset.</param>
        /// <returns>GroundId int.</returns>
        public static int GetGround(int x, int y, float offset, BiomePaletteStruct palette)
        {
            float noise = GetClampedPerlin(new float2(offset + x * palette.groundPerlinScale, offset + y * palette.groundPerlinScale));
            for (int i = 0; i < palette.groundTiles.Length; i++)
            {
                // The first threshold at or above the noise wins, and noise above every threshold
                // uses the last entry.
                if (noise <= palette.groundTiles[i].threshold)
                {
                    return palette.groundTiles[i].id;
                }
            }

            return palette.groundTiles[palette.groundTiles.Length - 1].id;
        }

        /// <summary>
        /// Gets clamped perlin value between 0 and 1.
        /// </summary>
        /// <param name="position">Position to check perlin noise.</param>
        /// <returns></returns>
        public static float GetClampedPerlin(float2 position)
        {
            // Maps the noise from about -1..1 to 0..1 and clamps anything outside.
            return math.clamp((noise.cnoise(position) + 1) / 2, 0, 1);
        }
    }
}
