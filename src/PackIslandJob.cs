using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;
using Unity.Mathematics;
using System.Collections.Generic;
using GGECS.GGDebug;
using GGUtil.Containers;
using static GGUtil.Math.MathUtil;

namespace ValdaLia
{
    [BurstCompile]
    public struct PackIslandJob : IJob
    {
        public WorldStruct world;
        public int seed;
        public uint allowedIterations;
        public ChecksumBurstTracerHelper checksumTracer;
        public bool doSeparation;

        public void Execute()
        {
            // Works directly on the world's circle storage, so every sort below reorders the world
            // list in place.
            NativeArray<IslandCircle> circles = world.circles.AsArray();
            float2 worldSize = new float2(world.width, world.height);
            float2 worldMidpoint = worldSize / 2;
            Random random = GetRandom(seed);

            if (doSeparation)
            {
                // Separation is kept inside the world rectangle from (0, 0) to (width, height).
                Separate(circles, float2.zero, worldSize, allowedIterations, ref random);
            }
            // Packing starts with the circle closest to the midpoint and grows outwards, so the
            // centre circle acts as the anchor.
            SortByMidpoint(circles, worldMidpoint);
            PackAll(circles);
            // Sorting back by id restores the order that parentCircle indices and id lookups
            // depend on.
            SortById(circles);
        }
        /// <summary>
        /// Separates all circles inside the given array and keeps them within the min and max values.
        /// </summary>
        /// <param name="circles">The array to modify.</param>
        /// <param name="min">The minimum values of the border rectangle.</param>
        /// <param name="max">The maximum values of the border rectangle.</param>
        /// <param name="allowedIterations">How many times this operation should try to separate the circles.</param>
        public static void Separate(NativeArray<IslandCircle> circles, float2 min, float2 max, uint allowedIterations, ref Random random)
        {
            for (int iteration = 0; iteration < allowedIterations; iteration++)
            {
                // Set whenever any pair still overlaps; a whole pass without overlaps ends the
                // loop early.
                bool anyOverlap = false;
                for (int i = 0; i < circles.Length; i++)
                {
                    IslandCircle circleAtI = circles[i];
                    circleAtI = CheckBorder(circleAtI, min, max);

                    for (int j = 0; j < circles.Length; j++)
                    {

                        IslandCircle circleAtJ = circles[j];


                        if (i == j)// this should avoid self-comparison
                            continue;

                        // here we set the flag so that we run the algorithm again
                        if (!circleAtI.Intersects(circleAtJ))
                        {
                            continue;
                        }


                        anyOverlap = true;

                        float dx = circleAtJ.x - circleAtI.x;
                        float dy = circleAtJ.y - circleAtI.y;
                        float sumOfRadii = circleAtI.collisionRadius + circleAtJ.collisionRadius;
                        float sqrDst = dx * dx + dy * dy;

                        //The circles are overlaping completly, move to a random direction
                        if (dx == 0 && dy == 0)
                        {
                            // Circles with the same centre have no direction between them, so a
                            // random one is used. NextFloat gives values in [0, 1), so the push
                            // always points into the positive quadrant.
                            dx = random.NextFloat();
                            dy = random.NextFloat();
                        }


                        float2 displacementVector = new float2(dx, dy);

                        displacementVector = math.normalize(displacementVector);
                        // Each circle moves half of the overlap, e.g. radii 3 and 2 at distance 4
                        // move 0.5 each.
                        displacementVector *= (float)((sumOfRadii - math.sqrt(sqrDst)) * 0.5);

                        circleAtJ.x += displacementVector.x;
                        circleAtJ.y += displacementVector.y;

                        circleAtI.x -= displacementVector.x;
                        circleAtI.y -= displacementVector.y;

                        circleAtJ = CheckBorder(circleAtJ, min, max);

                        // circleAtI is written back for every pair, so later pairs in the same
                        // pass see its updated position.
                        circles[i] = circleAtI;
                        circles[j] = circleAtJ;
                    }

                    //Needed to save the islands if they are already within the circles
                    circles[i] = CheckBorder(circleAtI, min, max);
                }

                //Repeat this operation until there has been no overlap or the iterations have run out.
                if (!anyOverlap)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Sorts a list of circles by their distance to a 2d point.
        /// </summary>
        /// <param name="circles">Circles to sort.</param>
        /// <param name="worldMidpoint">2d point the circles should be sorted by.</param>
        public static void SortByMidpoint(NativeArray<IslandCircle> circles, float2 worldMidpoint)
        {
            circles.Sort(new SortByDistanceToWorldMidpoint(worldMidpoint));
        }
        private struct SortByDistanceToWorldMidpoint : IComparer<IslandCircle>
        {
            float2 _worldMidpoint;

            public SortByDistanceToWorldMidpoint(WorldStruct worldStruct) : this(new float2(worldStruct.width / 2f, worldStruct.height / 2f))
            {

            }

            public SortByDistanceToWorldMidpoint(float2 worldMidpoint)
            {
                _worldMidpoint = worldMidpoint;
            }

            public int Compare(IslandCircle a, IslandCircle b)
            {
                return math.distancesq(a.position, _worldMidpoint).CompareTo(math.distancesq(b.position, _worldMidpoint));
            }
        }

        /// <summary>
        /// Packs a circle so that it does not collide with any of the already packed circles.
        /// Should always be called once between each circle.
        /// This function does not guarantee an optimal packing due to limited information. To do so, we would need to know all the circles before packing.
        /// </summary>
        /// <param name="circle">Circle to be packed.</param>
        /// <param name="alreadyPacked">Circles already packed.</param>
        /// <param name="worldMidpoint">Midpoint coordinate of the world.</param>
        /// <returns>The packed circle.</returns>
        public static IslandCircle PackOne(IslandCircle circle, NativeList<IslandCircle> alreadyPacked, float2 worldMidpoint)
        {
            //sort the circles by distance to the middle
            alreadyPacked.Sort(new SortByDistanceToCircle(circle));
            // Starting at the midpoint means a circle that collides with nothing is moved straight
            // onto the midpoint.
            float2 bestPos = worldMidpoint;

            //do collision with circle at j
            for (int j = 0; j < alreadyPacked.Length; j++)
            {
                //find nearest point around circleAtJ to worldMidpoint
                float2 nearestP = GetClosestPoint(circle.position, worldMidpoint, alreadyPacked[j].position);
                float sumOfRadii = circle.collisionRadius + alreadyPacked[j].collisionRadius;

                //means there is a collision
                if (math.distancesq(alreadyPacked[j].position, nearestP) < sumOfRadii * sumOfRadii)
                {
                    float2 directionVector = worldMidpoint - circle.position;

                    // When the circle already sits on the midpoint, the direction stays zero
                    // instead of being normalised into NaN.
                    if (math.lengthsq(directionVector) > math.EPSILON)
                        directionVector = math.normalize(directionVector);

                    float2 newPoint = ResolveCollision(-directionVector, alreadyPacked[j].position, nearestP, sumOfRadii);

                    // Of all the stopping points found, the one closest to the circle's current
                    // position wins, which is the first blocker met on the way in.
                    if (math.distancesq(newPoint, circle.position) < math.distancesq(bestPos, circle.position))
                    {
                        bestPos = newPoint;
                    }

                }
            }

            circle.position = bestPos;

            return circle;
        }
        /// <summary>
        /// Position and pack all island circles so that they do not collide.
        /// </summary>
        /// <param name="islands">Island circles to set.</param>
        public static void PackAll(NativeArray<IslandCircle> islands)
        {
            if (islands.Length == 0)
                return;

            // After SortByMidpoint the first circle is the one closest to the world midpoint, and
            // its position is used as the point the others are pulled toward.
            float2 worldMidPoint = islands[0].position;

            NativeHashSet<int> alreadyPackedId = new NativeHashSet<int>(islands.Length, Allocator.TempJob);
            NativeList<IslandCircle> alreadyPacked = new NativeList<IslandCircle>(Allocator.TempJob);
            alreadyPackedId.Add(islands[0].id);
            alreadyPacked.Add(islands[0]);

            // Circles already touching the anchor count as packed and are not moved.
            UpdatePackedIslands(islands, alreadyPacked, alreadyPackedId);

            for (int i = 0; i < islands.Length; i++)
            {
                if (alreadyPackedId.Contains(islands[i].id))
                    continue;
                // Each newly packed circle may now touch others, which are then taken into the
                // packed set without being moved.
                islands[i] = PackOne(islands[i], alreadyPacked, worldMidPoint);
                UpdatePackedIslands(islands, alreadyPacked, alreadyPackedId);
            }

            alreadyPacked.Dispose();
            alreadyPackedId.Dispose();
        }
        /// <summary>
        /// Compare struct for the custom sort algorithm SortByDistanceToCircle
        /// </summary>
        private struct SortByDistanceToCircle : IComparer<IslandCircle>
        {
            IslandCircle _standard;
            public SortByDistanceToCircle(IslandCircle standard)
            {
                _standard = standard;
            }

            public int Compare(IslandCircle a, IslandCircle b)
            {
                // Orders by the gap between collision edges, not by centre distance, so large
                // nearby circles come first.
                return a.SpaceBetween(_standard).CompareTo(b.SpaceBetween(_standard));
            }
        }


        /// <summary>
        /// Compare Struct for the Islands Array, in order to oreder it the same way all the time
        /// </summary>
        private struct SortIslandsById : IComparer<IslandCircle>
        {
            public int Compare(IslandCircle a, IslandCircle b)
            {
                return a.id.CompareTo(b.id);
            }
        }
        public static void SortById(NativeArray<IslandCircle> circles)
        {
            circles.Sort(new SortIslandsById());
        }

        /// <summary>
        /// Updates all the islands that overlap with the already packed islands
        /// </summary>
        /// <param name="islands"></param>
        /// <param name="alreadyPacked"></param>
        /// <param name="alreadyPackedIds"></param>
        private static void UpdatePackedIslands(NativeArray<IslandCircle> islands, NativeList<IslandCircle> alreadyPacked, NativeHashSet<int> alreadyPackedIds)
        {
            bool updated = true;
            while (updated)
            {
                updated = false;
                //update the alreadyPacked array based on overlap area
                for (int i = 0; i < islands.Length; i++)
                {
                    if (!alreadyPackedIds.Contains(islands[i].id))
                    {
                        bool insert = false;
                        for (int j = 0; j < alreadyPacked.Length; j++)
                        {
                            // A gap below 0.1, including any overlap, counts as touching.
                            if (islands[i].SpaceBetween(alreadyPacked[j]) < 0.1f)
                            {
                                insert = true;
                                break;
                            }
                        }

                        if (insert)
                        {
                            alreadyPacked.Add(islands[i]);
                            alreadyPackedIds.Add(islands[i].id);
                            updated = true;
                            // The scan restarts after each insertion, because the new member can
                            // make earlier circles count as touching. Cost grows roughly with the
                            // cube of the circle count.
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Will move a circle inside of rectanle if it overlaps.
        /// </summary>
        private static IslandCircle CheckBorder(IslandCircle c, float2 min, float2 max)
        {
            if ((c.x + c.collisionRadius) >= max.x)
            {
                c.x = max.x - c.collisionRadius;
            }
            else if ((c.x - c.collisionRadius) <= min.x)
            {
                c.x = min.x + c.collisionRadius;
            }

            if ((c.y + c.collisionRadius) >= max.y)
            {
                c.y = max.y - c.collisionRadius;
            }
            else if ((c.y - c.collisionRadius) <= min.y)
            {
                c.y = min.y + c.collisionRadius;
            }

            return c;
        }

        /// <summary>
        /// Returns the corresponding closest point for p3, it will be at a right angle with regards to P1-P2.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <returns></returns>
        private static float2 GetClosestPoint(float2 p1, float2 p2, float2 p3)
        {
            float2 res = float2.zero;
            // p1 and p2 create a vertical line, thus will have the same X value, we return the point according to that x
            if (p1.x == p2.x)
            {
                res.x = p1.x;
                res.y = p3.y;
                return res;
            }
            // same as above, for a horizontal line (equal y)
            else if (p1.y == p2.y)
            {
                res.x = p3.x;
                res.y = p1.y;
                return res;
            }

            // first we get the slope, y axis over the x axis
            float slope = (p2.y - p1.y) / (p2.x - p1.x);
            // then we get the slope to be at a 90deg to get the right angle point
            float perpendicularSlope = (-1 / slope); //negative reciprocal of the slope

            //we find the x
            res.x = (slope * p1.x - perpendicularSlope * p3.x + p3.y - p1.y) / (slope - perpendicularSlope);

            //we find the y
            res.y = (perpendicularSlope * (res.x - p3.x) + p3.y);

            return res;
        }

        /// <summary>
        /// Gives a new position for point commands, a direction and distance to travel
        /// </summary>
        /// <param name="heading">The direction in which the point needs to travel</param>
        /// <param name="point">The point that will be given a new position</param>
        /// <param name="nearestP"></param>
        /// <param name="targetDistance"></param>
        /// <returns></returns>
        private static float2 ResolveCollision(float2 heading, float2 point, float2 nearestP, float targetDistance)
        {
            // First we calculate the distance from the plane to the point we need to resolve collisions for
            float dist = math.distance(point, nearestP);

            // Next we find the adjacent side of the triangle created using a*a + b*b = c*c,
            // Setting  a to our newly calculated distance and c to the target distance we wish to accomplish
            // This allows us to find the length of the side opposite (that is, semi-parallel with the plane) to our original
            // point to the plane
            float b = math.sqrt(targetDistance * targetDistance - dist * dist);

            // Using this new distance, we simply move along the plane until we have it a distance away
            return (nearestP + heading * b);
        }
    }
}
