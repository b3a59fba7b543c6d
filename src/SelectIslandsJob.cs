using Unity.Mathematics;
using Unity.Collections;
using GGECS.GGDebug;
using GGUtil.Containers;

namespace ValdaLia
{
    [Unity.Burst.BurstCompile]

    struct SelectIslandsJob : Unity.Jobs.IJob
    {
        public WorldStruct world;
        public int seed;
        public ChecksumBurstTracerHelper checksumTracer;
        public SelectIslandsJob(WorldStruct world, int seed)
        {
            this.world = world;
            this.seed = seed;
            this.checksumTracer = ChecksumBurstTracerHelper.Get();
        }
        public void Execute()
        {
            Unity.Mathematics.Random random = GGUtil.Math.MathUtil.GetRandom(seed);
            int circleIdIndex = 0;

            //This is where we will store the indice and spawned Island parent FOR this step/job
            NativeHashMap<int, UnsafeNativeList<int>> parents = new NativeHashMap<int, UnsafeNativeList<int>>(world.islands.Length, Unity.Collections.Allocator.Temp);

            //We iterate over the IslandSpawnerArray, there are as many as there are islands in the main island array
            for (int a = 0; a < world.islands.Length; a++)
            {
                //if our random value is bigger than the probability, continue, else check for the bellow
                if (random.NextFloat() > world.islands[a].spawnProbability)
                {
                    continue;
                }

                //We create the actual spawner and set it to be equal to its array index in the dedicated world array 
                IslandSpawnerStruct spawner = world.islands[a];

                /*check if the LOCKED fragments are unlocked in the worldPState
                 * if they are not then continue on (if there is a runtime object, it shouldnt have any locked objectstounlock for the notsaved 
                 */
                if (WorldGenUtilities.IsLocked(world, spawner.worldFragmentsLockArray))
                    continue;


                //Same as above
                if (!WorldGenUtilities.IsUnlocked(world, spawner.worldFragmentsUnlockArray))
                    continue;

                bool hasParent = spawner.parentIndex >= 0;
                UnsafeNativeList<int> parentCircleIndices = default;
                // A parent spawner that did not spawn, or that comes later in the array, gives 0,
                // so its children are skipped.
                int parentCount;

                if (hasParent)
                {
                    if (parents.TryGetValue(spawner.parentIndex, out parentCircleIndices))
                        //hashmap len indicates number of parent ie spawned islands based on how many they want per island
                        parentCount = parentCircleIndices.Length;
                    else
                        parentCount = 0;
                }
                else
                {
                    //the spawner has no parent
                    parentCount = 1;
                }

                UnsafeNativeList<int> indices = new UnsafeNativeList<int>(Unity.Collections.Allocator.Temp);

                for (int b = 0; b < parentCount; b++)
                {


                    //if the spawner has a parent, we grab the parent circle index ELSE if NOT (if the spawner is spawning a parent itself) we set index to -1
                    int parentCircleIndex = hasParent ? parentCircleIndices[b] : -1;

                    //get amount of islands to spawn based on MIN and MAX
                    int amount = random.NextInt(spawner.minCount, spawner.maxCount + 1);

                    for (int c = 0; c < amount; c++)
                    {
                        //create new float2 random offset so that the islands are not ON TOP of their parents
                        IslandStruct island = world.GetIsland(spawner.islandID);

                        //Random offset.
                        float2 offset = new float2(random.NextFloat(-0.5f, 0.5f), random.NextFloat(-0.5f, 0.5f));
                        float minRandomOffset = spawner.minRandomOffset;
                        float maxRandomOffset = spawner.maxRandomOffset;
                        // Magnitude is spread evenly between the min and max offset, e.g. min 4,
                        // max 10 and a draw of 0.5 give 7.
                        float offsetMag = minRandomOffset + random.NextFloat(1) * (maxRandomOffset - minRandomOffset);
                        offset = math.normalize(offset) * offsetMag;

                        //test position of the islands
                        float2 position = spawner.spawnPosition + offset;

                        //This is the true position of the island (makes islands w parent possible)
                        float2 truePosition = GetWorldPosition(position, parentCircleIndex);

                        //This is the randomness of radius
                        float radiusRandomOffset = random.NextFloat(1) * island.radiusRandomness;

                        //Whe passs in the island offset and radius (w radii variation)
                        IslandCircle circle = new IslandCircle(circleIdIndex, truePosition, spawner.islandID, island.colliderRadius - radiusRandomOffset, island.generationRadius - radiusRandomOffset, island.falloffRadius, parentCircleIndex, Unity.Collections.Allocator.Persistent);

                        // Ids are handed out in spawn order and equal the list index as long as
                        // the world circle list starts empty.
                        circleIdIndex += 1;


                        world.circles.Add(circle);
                        indices.Add(world.circles.Length - 1);


                        int circleArrayIndex = world.circles.Length - 1;

                        //we go through the number of different kinds of limited objects on an island (e.g. different limited graves)
                        for (int d = 0; d < island.objectLimiters.Length; d++)
                        {
                            int id = island.objectLimiters[d].id;
                            LimitedRegionPopulator regionPopulator;
                            // Limiters with no matching populator in the world are skipped
                            // silently.
                            if (world.limitedRegionPopulator.TryGetValue(id, out regionPopulator))
                            {

                                IslandPopulator populator = new IslandPopulator();
                                // Stores the circle's list index, which stays valid because
                                // PackIslandJob sorts circles back by id.
                                populator.id = circleArrayIndex;
                                populator.max = island.objectLimiters[d].max;
                                regionPopulator.availableIslands.Add(populator);
                            }
                        }
                    }
                }
                // Only spawners that pass every check are added, so skipped ones leave children
                // with a parent count of 0.
                parents.Add(a, indices);

            }
            NativeArray<UnsafeNativeList<int>> indexLists = parents.GetValueArray(Unity.Collections.Allocator.Temp);

            for (int i = 0; i < indexLists.Length; i++)
            {
                // Only the index lists are freed here; the circles themselves stay in the world.
                indexLists[i].Dispose();
            }

            indexLists.Dispose();
            parents.Dispose();
        }
        /// <summary>
        /// This returns the CENTER of the island
        /// </summary>
        /// <param name="localPosition"></param>
        /// <param name="parentCircleIndex"></param>
        /// <returns></returns>
        private float2 GetWorldPosition(float2 localPosition, int parentCircleIndex)
        {
            float2 pos = localPosition;
            //the parent circle already holds its world position, so only the direct parent's position is added
            if (parentCircleIndex != -1)
            {
                pos += world.circles[parentCircleIndex].position;
            }
            return pos;
        }
    }
}
