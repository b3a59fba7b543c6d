/*
 * Scatters world objects over each island circle's ground tiles and, for islands with a custom
 * bridge biome, along its half bridges. Execute walks the circles in order with one seeded random
 * generator and a local copy of the object grid, then writes the grid and tile array back to the
 * world. SelectObjects decides how many of each biome object to try, using either a random count
 * or a share of the area not taken by regions. CreateObject tries random ground tiles until one
 * passes the collision, island, void and banned-tile checks, then marks the grid and optionally
 * repaints the ground. SelectObject is also used by SelectRegionsJob.
 */
using GGECS.GGDebug;
using GGUtil.Containers;
using GGUtil.Math;
using GGUtil.Utilities;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace ValdaLia
{
    [BurstCompile]
    struct SelectObjectsJob : IJob
    {
        public const int MAX_ITERATIONS = 24;

        public WorldStruct world;
        public int seed;

        public ChecksumBurstTracerHelper checksumTracer;

        private Random _random;
        private WorldObjGrid _grid;

        public void Execute()
        {
            var circles = world.circles;
            var mapArray = world.mapTiles;

            _random = MathUtil.GetRandom(seed);
            _grid = world.objectGrid.GetValue();

            for (var i = 0; i < circles.Length; i++)
            {
                IslandCircle circle = circles[i];
                IslandStruct island = world.GetIsland(circle.island);
                BiomePaletteStruct bp = world.GetBiome(island.biomePaletteId);
                SelectObjects(bp, island, circle, mapArray);
                circles[i] = circle;
            }

            world.objectGrid.SetValue(_grid);
            world.mapTiles = mapArray;
        }

        private void SelectObjects(BiomePaletteStruct biomePalette, IslandStruct island, IslandCircle islandCircle, UnsafeNativeArray<int> mapArray)
        {
            // Area left after regions, scaled by the palette density and floored; area 500, region
            // area 100 and density 0.2 give 80 spaces.
            var amountOfUnreservedSpaces = (int)floor((islandCircle.area - islandCircle.regionArea) * biomePalette.objectDensity);
            var totalDensity = 0f;
            for (var i = 0; i < biomePalette.objects.Length; i++)
            {
                ObjectDistributionStruct obj = biomePalette.objects[i];
                // Only positive densities enter the total, so the shares computed below split the
                // spaces among density-driven objects alone.
                if (!(obj.density > 0))
                    continue;
                totalDensity += obj.density;
            }
            for (var i = 0; i < biomePalette.objects.Length; i++)
            {
                ObjectDistributionStruct obj = biomePalette.objects[i];
                WorldObjectStruct worldObj = world.GetObject(obj.worldObjId);
                // Objects without a positive density ignore the area budget and try a count drawn
                // by GetRandomCount.
                if (obj.density <= 0)
                {
                    int count = obj.GetRandomCount(ref _random);
                    for (var j = 0; j < count; j += 1)
                    {
                        var r = CreateObject(islandCircle, island, worldObj, mapArray, world, ref _random, _grid, out var canPlace);
                        if (!canPlace)
                            continue;
                        world.worldObjects.Add(r);
                    }
                }
                else
                {
                    // The object's share of spaces, divided by its footprint, gives a fractional
                    // count: 80 spaces, density 0.5 of a total 1.0 and a 2x2 object give 40 / 4 =
                    // 10. A result of 2.5 gives 2 objects, plus a third with 50% chance, so the
                    // expected count matches the fraction.
                    var amountOfSelectedObjectsSpaces = amountOfUnreservedSpaces * obj.density / totalDensity;
                    var areaOfSelectedObjectInSpaces = worldObj.width * worldObj.height;
                    var amountOfSelectedObj = amountOfSelectedObjectsSpaces / areaOfSelectedObjectInSpaces;
                    var amountOfSelectedObjectInt = (int)floor(amountOfSelectedObj);
                    var roll = _random.NextFloat(1);
                    if (roll < amountOfSelectedObj - amountOfSelectedObjectInt){ amountOfSelectedObjectInt += 1; }

                    for (var j = 0; j < amountOfSelectedObjectInt; j += 1)
                    {
                        var r = CreateObject(islandCircle, island, worldObj, mapArray, world, ref _random, _grid, out var canPlace);
                        if (!canPlace)
                            continue;
                        world.worldObjects.Add(r);
                    }
                }
            }

            // Each bridge ground tile gets its own roll against the bridge biome rather than a
            // share of the island's area.
            if (island.useCustomBridgeBiome)
            {
                for (var i = 0; i < islandCircle.halfBridges.Length; i++)
                {
                    HalfBridge bridge = islandCircle.halfBridges[i];
                    for (var j = 0; j < bridge.groundTiles.Length; j++)
                    {
                        var x = bridge.groundTiles[j] % world.width;
                        var y = bridge.groundTiles[j] / world.width;
                        TryPlaceObjectOnBridge(x, y, mapArray, world.GetBiome(island.bridgeData.biome));
                    }
                }
            }
        }

        /// <summary>
        /// Rolls once against the biome density, picks an object through the biome's alias table
        /// and anchors it on the bridge tile. Unlike CreateObject, it makes no island bounds check,
        /// and it writes ground into world.mapTiles.
        /// </summary>
        private bool TryPlaceObjectOnBridge(int x, int y, UnsafeNativeArray<int> mapArray, BiomePaletteStruct biome)
        {
            if (_random.NextFloat(1) > biome.objectDensity)
                return false;

            var worldObjIndex = WeightedRandom.ChooseRandom(biome.objectDistribution, _random.NextFloat(1));
            ObjectDistributionStruct objD = biome.objects[worldObjIndex];
            WorldObjectStruct worldObj = world.GetObject(objD.worldObjId);
            // The id is the current object count, which is the index the rectangle gets when it is
            // added at the end.
            var r = new Rectangle(world.worldObjects.Length, x, y, worldObj.width, worldObj.height, false, SelectObject(ref _random, worldObj, true));

            if (IsCollidingWithAnotherObject(_grid, r))
                return false;

            // This bounds test also keeps the banned-tile scan and ground painting after it inside
            // the map, since neither checks indices itself.
            if (VoidTileUnderneath(r, world.width, world.height, mapArray))
                return false;

            if (CheckIfOnBannedTile(mapArray, r, world.width, worldObj.bannedTiles))
                return false;

            PlaceObject(_grid, r);
            if (worldObj.overwriteGround)
            {
                PlaceGround(world.mapTiles, r, worldObj.tileID, world.width);
            }
            world.worldObjects.Add(r);

            return true;
        }

        internal static Rectangle CreateObject(IslandCircle c, IslandStruct isl, WorldObjectStruct worldObj, UnsafeNativeArray<int> mapArray, WorldStruct world, ref Random random, WorldObjGrid grid, out bool canPlace)
        {
            canPlace = false;
            // The id is the list length, so a failed attempt leaves it to the next object.
            var r = new Rectangle(world.GetNextObjectId(), 0, 0, worldObj.width, worldObj.height, false, SelectObject(ref random, worldObj, true));
            for (var j = 0; j < MAX_ITERATIONS; j += 1)
            {
                // Every attempt draws a fresh ground tile for the rectangle's x and y; the size
                // stays as built above.
                r = ChoosePosition(c.groundTiles, world, r, ref random);
                if (IsCollidingWithAnotherObject(grid, r))
                    continue;

                if (OutOfBounds(r, c, isl))
                    continue;

                // Must come before the banned-tile test, which indexes the map assuming the
                // footprint is in range.
                if (VoidTileUnderneath(r, world.width, world.height, mapArray))
                    continue;

                if (CheckIfOnBannedTile(mapArray, r, world.width, worldObj.bannedTiles))
                    continue;

                canPlace = true;
                break;
            }

            if (canPlace)
            {
                PlaceObject(grid, r);
                if (worldObj.overwriteGround)
                    PlaceGround(mapArray, r, worldObj.tileID, world.width);
            }

            // The rectangle is returned even after 24 failed attempts, holding the last position
            // tried, so callers must test canPlace.
            return r;
        }

        public static int SelectObject(ref Random r, WorldObjectStruct obj, bool allowVariations)
        {
            if (allowVariations)
            {
                // NextInt(n) returns 0 to n-1, so every variation is equally likely.
                var variationIndex = r.NextInt(obj.variations.Length);
                return obj.variations[variationIndex];
            }
            else
            {
                return obj.variations[0];
            }
        }

        public static Rectangle ChoosePosition(UnsafeNativeList<int> groundTiles, WorldStruct world, Rectangle rectangle, ref Random random)
        {
            // Ground tiles are row-major map indices; with world width 100, index 203 becomes x 3,
            // y 2.
            var i = random.NextInt(groundTiles.Length);
            rectangle.x = groundTiles[i] % world.width;
            rectangle.y = groundTiles[i] / world.width;

            return rectangle;
        }

        internal static bool IsCollidingWithAnotherObject(WorldObjGrid grid, Rectangle r)
        {
            return grid.CheckCollision(r.x, r.y, r.width, r.height, GridObjectType.WorldObject, r.id);
        }

        internal static bool VoidTileUnderneath(Rectangle r, int width, int height, UnsafeNativeArray<int> mapArray)
        {
            // Any part of the footprint past the map edge counts as void, so objects never hang
            // off the map.
            if (r.x < 0 || r.y < 0 || r.x + r.width > width || r.y + r.height > height)
                return true;

            for (var j = r.x; j < r.x + r.width; j++)
            {
                for (var k = r.y; k < r.y + r.height; k++)
                {
                    if (mapArray[j + width * k] == WorldGenSettings.EMPTY_TILE)
                        return true;
                }
            }

            return false;
        }

        private static bool OutOfBounds(Rectangle r, IslandCircle c, IslandStruct isl)
        {
            // All four corners, built from the rectangle's origin and its max, must pass
            // InsideIsland, with the flag set to the negation of useCustomBridgeBiome.
            if (!c.InsideIsland(float2(r.x, r.max.y), !isl.useCustomBridgeBiome))
                return true;

            if (!c.InsideIsland(float2(r.max.x, r.max.y), !isl.useCustomBridgeBiome))
                return true;

            if (!c.InsideIsland(float2(r.max.x, r.y), !isl.useCustomBridgeBiome))
                return true;

            if (!c.InsideIsland(float2(r.x, r.y), !isl.useCustomBridgeBiome))
                return true;

            return false;
        }

        internal static void PlaceObject(WorldObjGrid grid, Rectangle r)
        {
            grid.PlaceObject(r.x, r.y, r.width, r.height, GridObjectType.WorldObject, r.id, r.dataId);
        }

        internal static bool CheckIfOnBannedTile(UnsafeNativeArray<int> mapArray, Rectangle r, int worldWidth, UnsafeNativeArray<int> bannedTiles)
        {
            // Returns true if any footprint tile matches any banned id; an empty banned list never
            // blocks.
            for (var i = 0; i < r.width; i++)
            {
                for (var j = 0; j < r.height; j++)
                {
                    var x = i + r.x;
                    var y = j + r.y;
                    var index = x + worldWidth * y;
                    for (var k = 0; k < bannedTiles.Length; k++)
                    {
                        if (mapArray[index] == bannedTiles[k])
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        internal static void PlaceGround(UnsafeNativeArray<int> mapArray, Rectangle r, int id, int worldWidth)
        {
            // Overwrites every footprint tile with the given id without bounds checks, relying on
            // VoidTileUnderneath having passed.
            for (var i = 0; i < r.width; i++)
            {
                for (var j = 0; j < r.height; j++)
                {
                    var x = i + r.x;
                    var y = j + r.y;
                    var index = x + worldWidth * y;
                    mapArray[index] = id;
                }
            }
        }
    }
}
