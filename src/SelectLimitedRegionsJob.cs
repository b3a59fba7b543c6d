/*
 * Places extra region rectangles onto islands for each region group whose populator passes its
 * lock, unlock and chance tests. Execute seeds the random generator, copies the object grid and
 * tile array out of the world, runs Populate, and writes both back. Populate shuffles the group's
 * region ids and the populator's islands. It then hands regions to the islands in turn through
 * TryPlaceRegion, which reuses the position search and checks of SelectRegionsJob and appends each
 * success to the island circle's region list. A group that had islands but placed nothing is
 * recorded in the world's failed list.
 */
using GGECS.GGDebug;
using GGUtil.Containers;
using GGUtil.Math;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace ValdaLia
{
    [BurstCompile]
    struct SelectLimitedRegionsJob : IJob
    {
        public ChecksumBurstTracerHelper checksumTracer;

        private WorldObjGrid _grid;
        private Random _random;

        private UnsafeNativeArray<int> _mapArray;

        public void Execute()
        {
            // A fixed seed repeats the same shuffles and placements, since every draw in this job
            // comes from this one generator in a fixed order.
            _random = MathUtil.GetRandom(seed);
            _grid = world.objectGrid.GetValue();
            _mapArray = world.mapTiles;

            Populate(world.limitedRegionPopulator);

            world.objectGrid.SetValue(_grid);
            world.mapTiles = _mapArray;
        }

        private void Populate(UnsafeNativeHashMap<int, LimitedRegionPopulator> populators)
        {
            var regionGroupIds = populators.GetKeyArray(Allocator.Temp);
            for (var i = 0; i < regionGroupIds.Length; i++)
            {
                LimitedRegionPopulator populator = populators[regionGroupIds[i]];

                if (WorldGenUtilities.IsLocked(world, populator.fragmentsThatLock))
                    continue;

                if (!WorldGenUtilities.IsUnlocked(world, populator.fragmentsThatUnlock))
                    continue;

                // NextFloat is in [0, 1), so with chance 0.3 the group goes on about 30% of the
                // time, and with chance 1 or more it always does.
                if (_random.NextFloat() > populator.chance)
                    continue;

                var regionGroup = world.GetRegionGroup(regionGroupIds[i]);

                var regionIds = new UnsafeNativeList<int>(regionGroup.regionIds.Length, Allocator.Temp);
                for (var j = 0; j < regionGroup.regionIds.Length; j++)
                    regionIds.Add(regionGroup.regionIds[j]);

                regionIds.Randomize(ref _random);

                var numberOfAddedRegions = 0;
                var islandSelection = 0;
                var availableIslands = populator.availableIslands;
                var hadIslands = availableIslands.Length > 0;
                availableIslands.Randomize(ref _random);

                // Island indices are captured before the loop removes any entries, so a failure
                // record lists every island the populator offered.
                var blockedIslandIds = new UnsafeNativeArray<int>(availableIslands.Length, Allocator.Temp, NativeArrayOptions.ClearMemory);
                for (var j = 0; j < blockedIslandIds.Length; j++)
                    blockedIslandIds[j] = world.circles[availableIslands[j].id].island;

                // NextInt excludes its upper bound, so min 2 and max 5 yields 2, 3 or 4 regions.
                var numberOfRegionsToSpawn = _random.NextInt(populator.min, populator.max);
                var regionSelection = 0;
                // Each pass either adds a region or removes an island, so the loop ends after at
                // most the target count plus the island count passes.
                while (numberOfAddedRegions < numberOfRegionsToSpawn)
                {
                    if (availableIslands.Length <= 0)
                    {
                        // Failure is recorded only when nothing was placed; a partial result, or a
                        // populator with no islands at all, just stops.
                        if (hadIslands && numberOfAddedRegions <= 0)
                        {
                            world.failedLimitedRegionCount.SetValue(world.failedLimitedRegionCount.GetValue() + 1);
                            // The copy is persistent because it lives on inside the world's failed
                            // list, while the temp array is disposed below.
                            var blockedIslandIdsCopy = new UnsafeNativeArray<int>(blockedIslandIds.Length, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                            blockedIslandIdsCopy.CopyFrom(blockedIslandIds);
                            world.failedLimitedRegions.Add(new FailedLimitedRegion{
                                regionId = regionGroupIds[i],
                                islandIds = blockedIslandIdsCopy
                            });
                        }
                        break;
                    }

                    if (islandSelection >= availableIslands.Length)
                    {
                        availableIslands.Randomize(ref _random);
                        islandSelection = 0;
                    }

                    var islandPopulator = availableIslands[islandSelection];
                    var circle = world.circles[islandPopulator.id];
                    var islandData = world.islandArray[circle.island];
                    // A full island, or one where placement failed, is removed; RemoveAt shifts
                    // the next island into this slot, so islandSelection stays put. After a
                    // success the island stays eligible and selection moves on, spreading regions
                    // round-robin over the shuffled islands.
                    if (islandPopulator.numberAdded < islandPopulator.max)
                    {
                        if (TryPlaceRegion(world.GetRegion(regionIds[regionSelection]), _grid, islandData, ref circle, world))
                        {
                            // TryPlaceRegion changed a local copy of the circle, including its
                            // region list and region id counter, so the copy is stored back only
                            // on success.
                            world.circles[islandPopulator.id] = circle;
                            islandPopulator.numberAdded += 1;
                            availableIslands[islandSelection] = islandPopulator;
                            islandSelection += 1;
                            numberOfAddedRegions += 1;
                        }
                        else availableIslands.RemoveAt(islandSelection);
                    }
                    else availableIslands.RemoveAt(islandSelection);
                    // The region id advances whether or not the placement worked, and the list is
                    // reshuffled on each wrap.
                    regionSelection += 1;
                    if (regionSelection >= regionIds.Length)
                    {
                        regionSelection = 0;
                        regionIds.Randomize(ref _random);
                    }
                }

                blockedIslandIds.Dispose();
                regionIds.Dispose();
            }

            regionGroupIds.Dispose();
        }

        private const int MAX_ITERATIONS = 64;
        /// <summary>
        /// Tries 64 positions on the circle's ground tiles, then 64 anywhere within its generation
        /// radius. CheckPosition may shift the rectangle, and the shifted one is what gets stored.
        /// Every attempt bumps the circle's region id counter.
        /// </summary>
        private bool TryPlaceRegion(RegionDataStruct region, WorldObjGrid grid, IslandStruct island, ref IslandCircle islandCircle, WorldStruct world)
        {
            for (var j = 0; j < MAX_ITERATIONS; j += 1)
            {
                var r = SelectRegionsJob.PickPositionOnIsland(ref islandCircle, world, region, ref _random);
                if (SelectRegionsJob.CheckPosition(ref r, islandCircle.regions, grid, islandCircle, island))
                {
                    islandCircle.regions.Add(r);
                    return true;
                }
            }

            for (var j = 0; j < MAX_ITERATIONS; j += 1)
            {
                var r = SelectRegionsJob.PickPositionInCircle(ref islandCircle, region, ref _random);
                if (SelectRegionsJob.CheckPosition(ref r, islandCircle.regions, grid, islandCircle, island))
                {
                    islandCircle.regions.Add(r);
                    return true;
                }
            }

            return false;
        }

        public WorldStruct world;
        public int seed;
    }
}
