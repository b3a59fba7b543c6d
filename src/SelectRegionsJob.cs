/*
 * Places region rectangles on each island circle, handling either the required regions (priority
 * at or above the threshold) or the optional ones, as the phase field says. For each circle,
 * Execute fills its region list through SelectRegions and CreateRegion and stamps every listed
 * rectangle onto a local copy of the object grid. In the optional phase it also spawns each
 * region's objects and paints its tiles. Candidate positions come from random ground tiles or
 * random points in the generation circle. CheckPosition moves them inside the island, rejects grid
 * collisions and tries one packing shift against an overlapping rectangle. Failure counts are
 * added to the world totals, and required failures are also listed.
 */
using GGECS.GGDebug;
using GGUtil.Containers;
using GGUtil.Math;
using Unity.Burst;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;
using int2 = Unity.Mathematics.int2;
using float2 = Unity.Mathematics.float2;
using Random = Unity.Mathematics.Random;

namespace ValdaLia
{
    [BurstCompile]
    struct SelectRegionsJob : IJob
    {
        public enum Phase
        {
            RequiredRegions,
            OptionalRegions
        }

        public ChecksumBurstTracerHelper checksumTracer;
        public Phase phase;
        public WorldStruct world;
        public int seed;

        /// <summary>
        /// Copied from the world's failed required list at the start of Execute; CreateRegion
        /// appends to it.
        /// </summary>
        private UnsafeNativeList<FailedRegion> failedRequiredRegionsList;

        /// <summary>
        /// Per-run counters that Execute adds to the world totals at the end.
        /// </summary>
        private int failedRequiredRegions;
        private int failedOptionalRegions;

        /// <summary>
        /// A priority at or above this value makes a region required: it gets
        /// MAX_REQUIRED_ITERATIONS attempts, and each failure is recorded with its island.
        /// </summary>
        public const int REQUIRED_REGION_THRESHOLD = 4;

        private Random _random;
        private const int MAX_ITERATIONS = 48;
        private const int MAX_REQUIRED_ITERATIONS = 512;

        public void Execute()
        {
            failedRequiredRegionsList = world.failedRequiredRegions;
            var circles = world.circles;
            // Selection for a circle checks against the grid as it stood before that circle's
            // regions were stamped; overlaps among the circle's own regions are caught through its
            // region list instead.
            var grid = world.objectGrid.GetValue();
            _random = MathUtil.GetRandom(seed);
            for (var i = 0; i < circles.Length; i++)
            {
                IslandCircle circle = circles[i];
                IslandStruct island = world.GetIsland(circle.island);
                SelectRegions(world, island, grid, ref circle);
                // Stamps every rectangle in the list, including any that were already in it before
                // this run.
                PlaceRegionsOnGrid(circle.regions, ref grid);
                circles[i] = circle;
                if (phase == Phase.OptionalRegions)
                {
                    // Objects and tiles are written only in the optional phase, after all of the
                    // circle's regions have been chosen.
                    DeserializeRegion(world, circle.regions, ref grid);
                    PaintGround(world, circle.regions, ref grid);
                }
            }

            world.failedOptionalRegionCount.SetValue(failedOptionalRegions + world.failedOptionalRegionCount.GetValue());
            world.failedRequiredRegionCount.SetValue(failedRequiredRegions + world.failedRequiredRegionCount.GetValue());
            world.objectGrid.SetValue(grid);
        }

        private void SelectRegions(WorldStruct worldStruct, IslandStruct island, WorldObjGrid grid, ref IslandCircle islandCircle)
        {
            var area = 0;
            UnsafeNativeList<Rectangle> rectangles = islandCircle.regions;
            for (var i = 0; i < island.regions.Length; i++)
            {
                RegionDistributionStruct region = island.regions[i];
                // Each phase takes only one side of the threshold, so a region is handled in
                // exactly one phase.
                var isRequired = region.priority >= REQUIRED_REGION_THRESHOLD;
                if (isRequired && phase != Phase.RequiredRegions)
                    continue;
                if (!isRequired && phase == Phase.RequiredRegions)
                    continue;
                SelectRegions(region, worldStruct, grid, island, ref islandCircle, ref rectangles, ref area);
            }

            // regionArea is replaced with this run's area, not added to.
            islandCircle.regionArea = area;
            islandCircle.regions = rectangles;
        }

        public void SelectRegions(RegionDistributionStruct region, WorldStruct worldStruct, WorldObjGrid grid, IslandStruct isl, ref IslandCircle islandCircle, ref UnsafeNativeList<Rectangle> rectangles, ref int area)
        {
            var regionIndex = 0;
            // Region ids are shuffled first and reshuffled on every wrap, so repeats come in
            // random order.
            region.regionIDs.Randomize(ref _random);
            if (region.density > 0)
            {
                // With density 0.25 and circle area 400 the budget is 100; 6x6 regions of 36
                // spaces fit twice (72), and a third (108) ends the loop.
                var amountOfSpaces = (int)floor(region.density * islandCircle.area);
                var selectedNumberOfSpaces = 0;

                var success = true;
                // The loop stops at the first region that fails to place or overflows the budget,
                // even if a smaller one later in the list would fit.
                while (success)
                {
                    RegionDataStruct regionData = worldStruct.GetRegion(region.regionIDs[regionIndex]);
                    var regionArea = regionData.width * regionData.height;

                    if (selectedNumberOfSpaces + regionArea <= amountOfSpaces)
                    {
                        success = CreateRegion(rectangles, grid, ref islandCircle, isl, worldStruct, regionData, region.priority);
                        if (success)
                        {
                            selectedNumberOfSpaces += regionArea;
                            area += regionArea;
                        }
                    }
                    else
                    {
                        success = false;
                    }

                    regionIndex += 1;
                    if (regionIndex >= region.regionIDs.Length)
                    {
                        regionIndex = 0;
                        region.regionIDs.Randomize(ref _random);
                    }
                }
            }
            else
            {
                // Rounding spread times u, with u in [0, 1): for min 1 and max 3 this gives 1, 2
                // or 3 with about 25%, 50% and 25% chance, since the end values get half as much
                // of the range.
                var n = region.minCount + (int)round((region.maxCount - region.minCount) * _random.NextFloat(1));

                // Every draw counts toward n whether or not it is placed.
                for (var j = 0; j < n; j += 1)
                {
                    RegionDataStruct regionData = worldStruct.GetRegion(region.regionIDs[regionIndex]);
                    if (CreateRegion(rectangles, grid, ref islandCircle, isl, worldStruct, regionData, region.priority))
                    {
                        area += regionData.width * regionData.height;
                    }

                    regionIndex += 1;
                    if (regionIndex >= region.regionIDs.Length)
                    {
                        regionIndex = 0;
                        region.regionIDs.Randomize(ref _random);
                    }
                }
            }
        }

        internal static Rectangle PickPositionInCircle(ref IslandCircle islandCircle, RegionDataStruct regionData, ref Random random)
        {
            // Taking the square root of a uniform value spreads points evenly over the disk's area
            // instead of crowding them at the centre.
            var radius = islandCircle.generationRadius * sqrt(random.NextFloat());
            var theta = random.NextFloat() * 2 * PI;

            var x = (int)round(islandCircle.position.x + radius * cos(theta));
            var y = (int)round(islandCircle.position.y + radius * sin(theta));
            // The point becomes the rectangle's x and y corner; the pre-increment gives every
            // attempt, failed or not, a new region id.
            return new Rectangle(++islandCircle.nextRegionID, x, y, (ushort)regionData.width, (ushort)regionData.height, true, regionData.id);
        }

        internal static Rectangle PickPositionOnIsland(ref IslandCircle islandCircle, WorldStruct world, RegionDataStruct regionData, ref Random random)
        {
            var index = random.NextInt(islandCircle.groundTiles.Length);
            var x = islandCircle.groundTiles[index] % world.width;
            var y = islandCircle.groundTiles[index] / world.width;
            return new Rectangle(++islandCircle.nextRegionID, x, y, (ushort)regionData.width, (ushort)regionData.height, true, regionData.id);
        }

        internal static bool CheckPosition(ref Rectangle r1, UnsafeNativeList<Rectangle> rectangles, WorldObjGrid grid, IslandCircle circle, IslandStruct isl)
        {
            // The rectangle is moved inside the island first. At the first listed rectangle it
            // overlaps, the answer is whatever one TryPack shift gives, and TryPack then re-checks
            // every listed rectangle.
            if (!TryMoveIntoIsland(ref r1, circle, isl))
                return false;

            if (grid.CheckCollision(r1.x, r1.y, r1.width, r1.height, GridObjectType.Region, r1.id))
                return false;

            for (var i = 0; i < rectangles.Length; i += 1)
            {
                Rectangle r2 = rectangles[i];
                if (r1.Overlaps(r2))
                    return TryPack(ref r1, r2, rectangles, circle, isl);
            }

            return true;
        }

        /// <summary>
        /// Shifts r1 along one axis so that one of its edges meets the opposite edge of r2. With r1
        /// left of and below r2, r1 at x 2 with width 4, and r2 at x 5, the shift is 5 - 6 = -1,
        /// which puts r1's right edge at 5. Left only moves r1 up to r2's top, below only moves it
        /// down to r2's bottom, and otherwise it moves right past r2.
        /// </summary>
        private static bool TryPack(ref Rectangle r1, Rectangle r2, UnsafeNativeList<Rectangle> rectangles, IslandCircle circle, IslandStruct isl)
        {
            var direction = new Vector2Int();
            var left = r1.x < r2.x;
            var below = r1.y < r2.y;
            if (left && below)
            {
                direction.x = r2.x - (r1.x + r1.width);
            }
            else if (left)
            {
                direction.y = r2.y + r2.height - r1.y;
            }
            else if (below)
            {
                direction.y = r2.y - (r1.y + r1.height);
            }
            else
            {
                direction.x = r2.x + r2.width - r1.x;
            }

            r1.x += direction.x;
            r1.y += direction.y;

            // The shift can push r1 out of the island, so the island test and the full overlap
            // scan are repeated.
            if (!TryMoveIntoIsland (ref r1, circle, isl))
                return false;

            for (var i = 0; i < rectangles.Length; i += 1)
            {
                if (r1.Overlaps(rectangles[i]))
                    return false;
            }

            return true;
        }

        private static bool TryMoveIntoIsland(ref Rectangle r, IslandCircle c, IslandStruct isl)
        {
            // Corners come from the rectangle's min and max, with x swapped to form the top-left
            // and bottom-right.
            var topLeft = (float2)r.max;
            var topRight = (float2)r.max;
            var bottomLeft = (float2)r.min;
            var bottomRight = (float2)r.min;

            bottomRight.x = topRight.x;
            topLeft.x = bottomLeft.x;

            // Corner positions are taken once, so after a move the later tests still use the
            // original corners while moving the already-moved rectangle; IsInsideIsland then
            // decides on the final position.
            if (!c.InsideIsland(topLeft, !isl.useCustomBridgeBiome))
                r = MoveIntoIsland(r, topLeft, c);
            if (!c.InsideIsland(topRight, !isl.useCustomBridgeBiome))
                r = MoveIntoIsland(r, topRight, c);
            if (!c.InsideIsland(bottomRight, !isl.useCustomBridgeBiome))
                r = MoveIntoIsland(r, bottomRight, c);
            if (!c.InsideIsland(bottomLeft, !isl.useCustomBridgeBiome))
                r = MoveIntoIsland(r, bottomLeft, c);

            return IsInsideIsland(r, c, isl);
        }
        private static Rectangle MoveIntoIsland(Rectangle r, float2 cornerOutside, IslandCircle c)
        {
            // distance is how far the corner lies beyond the generation radius; inside the radius
            // nothing moves. With centre (50, 50), radius 10 and corner (65, 50), distance is 5
            // and the move toward the centre is (-5, 0), which puts the corner on the circle.
            var vectorBetween = c.position - cornerOutside;
            var distance = length(vectorBetween) - c.generationRadius;
            if (distance < 0)
                return r;

            var halfBridgeTranslation = float2.zero;
            for (var i = 0; i < c.halfBridges.Length; i += 1)
            {
                HalfBridge bridge = c.halfBridges[i];
                if (i == 0)
                    halfBridgeTranslation = bridge.GetClosestPoint(c, cornerOutside) - cornerOutside;
                else
                {
                    var translation = bridge.GetClosestPoint(c, cornerOutside) - cornerOutside;
                    if (lengthsq(translation) < lengthsq(halfBridgeTranslation))
                        halfBridgeTranslation = translation;
                }
            }

            // The nearest half-bridge point is used only when some bridge exists and that move is
            // shorter than the move back to the circle edge.
            if (c.halfBridges.Length > 0 && length(halfBridgeTranslation) < distance)
                return Translate(r, halfBridgeTranslation);

            return Translate(r, normalize(vectorBetween) * distance);
        }

        private static Rectangle Translate(Rectangle r, float2 translation)
        {
            // Each component is rounded to whole tiles, so a moved corner can land up to half a
            // tile from its target, which is why callers re-test.
            r.x += (int)round(translation.x);
            r.y += (int)round(translation.y);
            return r;
        }

        private static bool IsInsideIsland(Rectangle r, IslandCircle c, IslandStruct isl)
        {
            var topLeft = (float2)r.max;
            var topRight = (float2)r.max;
            var bottomLeft = (float2)r.min;
            var bottomRight = (float2)r.min;

            bottomRight.x = topRight.x;
            topLeft.x = bottomLeft.x;

            return c.InsideIsland(topLeft, !isl.useCustomBridgeBiome)
                   && c.InsideIsland(topRight, !isl.useCustomBridgeBiome)
                   && c.InsideIsland(bottomRight, !isl.useCustomBridgeBiome)
                   && c.InsideIsland(bottomLeft, !isl.useCustomBridgeBiome);
        }

        /// <summary>
        /// Tries up to maxIter ground-tile positions when the circle has ground tiles, then up to
        /// maxIter points in the circle, stopping at the first one CheckPosition accepts. A success
        /// is appended. A required failure is listed with its island and counted, while an optional
        /// failure is only counted.
        /// </summary>
        private bool CreateRegion(UnsafeNativeList<Rectangle> rectangles, WorldObjGrid grid, ref IslandCircle islandCircle, IslandStruct isl, WorldStruct world, RegionDataStruct regionData, int priority)
        {
            var success = false;
            var r = new Rectangle();
            var isRequired = priority >= REQUIRED_REGION_THRESHOLD;
            var maxIter = isRequired ? MAX_REQUIRED_ITERATIONS : MAX_ITERATIONS;

            if (islandCircle.groundTiles.Length > 0)
            {
                for (var j = 0; j < maxIter && !success; j += 1)
                {
                    r = PickPositionOnIsland(ref islandCircle, world, regionData, ref _random);
                    success = CheckPosition(ref r, rectangles, grid, islandCircle, isl);
                }
            }

            for (var j = 0; j < maxIter && !success; j += 1)
            {
                r = PickPositionInCircle(ref islandCircle, regionData, ref _random);
                success = CheckPosition(ref r, rectangles, grid, islandCircle, isl);
            }

            if (success)
                rectangles.Add(r);
            else if (isRequired)
            {
                var failedRequiredRegion = new FailedRegion
                {
                    regionId = regionData.id,
                    islandId = islandCircle.island
                };
                failedRequiredRegionsList.Add(failedRequiredRegion);
                failedRequiredRegions += 1;
            }
            else
            {
                failedOptionalRegions += 1;
            }
            return success;
        }

        private void PlaceRegionsOnGrid(UnsafeNativeList<Rectangle> rectangles, ref WorldObjGrid grid)
        {
            for (var j = 0; j < rectangles.Length; j += 1)
            {
                Rectangle r = rectangles[j];
                grid.PlaceObject(r.x, r.y, r.width, r.height, GridObjectType.Region, r.id, r.dataId);
            }
        }

        private void PlaceRegionObjectInGrid(Rectangle objectRect, ref WorldObjGrid grid)
        {
            grid.PlaceObject(objectRect.x, objectRect.y, objectRect.width, objectRect.height, GridObjectType.WorldObject, objectRect.id, objectRect.dataId);
        }

        private void PlaceTileInGrid(int2 location, Rectangle regionRect, ref WorldObjGrid grid)
        {
            // The cell is claimed only when the grid reports no region collision for this
            // rectangle's id.
            if (grid.CheckCollision(location.x, location.y, 1, 1, GridObjectType.Region, regionRect.id))
                return;
            grid.PlaceObject(location.x, location.y, 1, 1, GridObjectType.Region, regionRect.id, regionRect.dataId);
        }

        private void DeserializeRegion(WorldStruct worldStruct, UnsafeNativeList<Rectangle> rectangles, ref WorldObjGrid grid)
        {
            for (var i = 0; i < rectangles.Length; i += 1)
            {
                Rectangle r = rectangles[i];
                RegionDataStruct regionData = worldStruct.GetRegion(r.dataId);
                for (var j = 0; j < regionData.objects.Length; j += 1)
                {
                    WorldObjectStruct worldObj = worldStruct.GetObject(regionData.objects[j].id);
                    // Each object in the region rolls its own spawn chance, and the ones that pass
                    // go straight into the grid without collision, void or bounds checks.
                    if (!worldObj.RollDiceForSpawn(ref _random))
                        continue;

                    // The id is the current object count, which is the index the rectangle gets
                    // when it is added below.
                    var objectRect = new Rectangle(worldStruct.worldObjects.Length, 0, 0, worldObj.width, worldObj.height, false, 
                        SelectObjectsJob.SelectObject(ref _random, worldObj, true));

                    // ObjectPivotType == CENTER
                    objectRect.x = (int)floor(r.x + regionData.objects[j].tilePosition.x - worldObj.width / 2);
                    objectRect.y = (int)floor(r.y + regionData.objects[j].tilePosition.y - worldObj.height / 2);

                    worldStruct.worldObjects.Add(objectRect);
                    PlaceRegionObjectInGrid(objectRect, ref grid);
                }
            }
        }
        private void PaintGround(WorldStruct worldStruct, UnsafeNativeList<Rectangle> rectangles, ref WorldObjGrid grid)
        {
            for (var i = 0; i < rectangles.Length; i += 1)
            {
                Rectangle r = rectangles[i];
                RegionDataStruct regionData = worldStruct.GetRegion(r.dataId);
                for (var j = 0; j < regionData.tiles.Length; j += 1)
                {
                    // Region tiles are row-major by region width; with width 5, tile 7 sits at
                    // offset (2, 1) from the region corner.
                    var x = j % regionData.width + r.x;
                    var y = j / regionData.width + r.y;
                    var index = x + worldStruct.width * y;
                    if (index < 0 || index >= worldStruct.mapTiles.Length)
                        continue;
                    // Empty tiles in the region data leave the existing ground untouched.
                    if (regionData.tiles[j] == WorldGenSettings.EMPTY_TILE)
                        continue;
                    PlaceTileInGrid(new int2(x, y), r, ref grid);
                    worldStruct.mapTiles[index] = regionData.tiles[j];
                }
            }
        }
    }
}
