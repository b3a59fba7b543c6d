/*
 * Connects islands with bridges drawn into the world tile map. Execute takes the island circles
 * whose island reports isConnected and joins them with a Prim-style minimum spanning tree on
 * SpaceBetween. It then adds a bridge for each other pair within world.maxBridgeDistance that is
 * not yet bridged. GenerateLine draws each bridge by walking from one circle centre to the other
 * in half-tile steps and sweeping across the bridge width at every step: Perlin trims ragged
 * edges, GetGround picks the tile and SetTile claims only empty tiles. At the end, Execute writes
 * the object grid and tile map back to the world.
 */
using GGUtil.Containers;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

using static Unity.Mathematics.math;
using static GGUtil.Math.MathUtil;
using GGECS.GGDebug;

namespace ValdaLia {
    [BurstCompile]
    internal struct BuildBridgesJob : IJob
    {
        public ChecksumBurstTracerHelper checksumTracer;

        /// <summary>
        /// Copies the three border-noise settings and caches the world's width, Perlin offset,
        /// object grid and tile map for Execute and GenerateLine; the random generator is seeded
        /// from seed.
        /// </summary>
        public BuildBridgesJob(WorldStruct world, WorldGenSettings settings, int seed)
        {
            borderNoise = settings.bridgePerlinTileBlendRatio;
            borderNoiseScale = settings.bridgePerlinTileBlendScale;
            borderNoiseBlendScale = settings.bridgePerlinValueBlendRatio;
            this.world = world;
            this._width = world.width;
            this._perlinOffset = world.perlinOffset;
            this._random = GetRandom(seed);
            this._grid = world.objectGrid.GetValue();
            this._mapArray = world.mapTiles;           
            checksumTracer = ChecksumBurstTracerHelper.Get();
        }

        /// <summary>
        /// Amplitude of the coherent noise added to ratio when choosing which island's palette a
        /// bridge tile uses; 0 gives a straight split at the middle point.
        /// </summary>
        public float borderNoise;
        /// <summary>
        /// Frequency multiplier applied to tile positions before sampling that split noise.
        /// </summary>
        public float borderNoiseScale;
        /// <summary>
        /// Half-width, in ratio units, of the zone where ground noise fades from one palette to the
        /// other; see the blend step in GenerateLine.
        /// </summary>
        public float borderNoiseBlendScale;
        private WorldStruct world;
        private int _width;
        private Random _random;
        /// <summary>
        /// Copy of the world's object grid taken at construction and stored back at the end of
        /// Execute.
        /// </summary>
        private WorldObjGrid _grid;
        private UnsafeNativeArray<int> _mapArray;
        private float _perlinOffset;

        public void Execute()
        {
            UnsafeNativeList<IslandCircle> islands = world.circles;
            UnsafeNativeList<IslandCircle> unlinkedIslands = new UnsafeNativeList<IslandCircle>(Allocator.Temp);
            UnsafeNativeList<IslandCircle> linkedIslands = new UnsafeNativeList<IslandCircle>(Allocator.Temp);
            UnsafeNativeList<BridgeStruct> islandBridges = new UnsafeNativeList<BridgeStruct>(Allocator.Temp);
            // Only circles whose island reports isConnected are candidates; all others get no
            // bridges from this job.
            for (int i = 0; i < islands.Length; i++)
            {
                IslandCircle isl = islands[i];
                IslandStruct island = world.GetIsland(isl.island);
                if (island.isConnected.GetValue())
                {
                    unlinkedIslands.Add(isl);
                }
            }
            // Seed the tree with the first candidate; with no candidates the loops below do
            // nothing.
            if (unlinkedIslands.Length > 0)
            {
                linkedIslands.Add(unlinkedIslands[0]);
                unlinkedIslands.RemoveAtSwapBack(0);
            }

            // Each pass finds the closest unlinked/linked pair by SpaceBetween, records that
            // bridge and moves the unlinked circle across, so for n ≥ 1 candidates this loop makes
            // n - 1 bridges. The comparison is strict, so on a tie the first pair scanned wins.
            while (unlinkedIslands.Length > 0)
            {
                float shortestDist = float.MaxValue;
                int linkedIndex = 0;
                int unlinkedIndex = 0;
                for (int i = 0; i < unlinkedIslands.Length; i++)
                {
                    for (int k = 0; k < linkedIslands.Length; k++)
                    {
                        float space = unlinkedIslands[i].SpaceBetween(linkedIslands[k]);
                        if (space < shortestDist)
                        {
                            shortestDist = space;
                            linkedIndex = k;
                            unlinkedIndex = i;
                        }
                    }
                }
                islandBridges.Add(new BridgeStruct(shortestDist,
                                                       unlinkedIslands[unlinkedIndex],
                                                       linkedIslands[linkedIndex]));
                linkedIslands.Add(unlinkedIslands[unlinkedIndex]);
                // RemoveAtSwapBack reorders unlinkedIslands, which does not matter because every
                // pass rescans all pairs.
                unlinkedIslands.RemoveAtSwapBack(unlinkedIndex);
            }

            // Extra bridges for pairs within maxBridgeDistance; k starts at i, and the i == k pair
            // is rejected by CheckIfBridgeExists through the matching id.
            for (int i = 0; i < linkedIslands.Length; i++)
            {
                for (int k = i; k < linkedIslands.Length; k++)
                {
                    float dist = linkedIslands[i].SpaceBetween(linkedIslands[k]);
                    if (dist > world.maxBridgeDistance)
                        continue;
                    if (CheckIfBridgeExists(islandBridges, linkedIslands[i], linkedIslands[k]))
                        continue;

                    islandBridges.Add(new BridgeStruct(dist, linkedIslands[i], linkedIslands[k]));
                }
            }
            // Spanning-tree bridges are drawn first; because SetTile only fills empty tiles,
            // earlier bridges keep the tiles where bridges overlap.
            for (int i = 0; i < islandBridges.Length; i++)
            {
                BridgeStruct bridgeStruct = islandBridges[i];
                GenerateLine(bridgeStruct.a, bridgeStruct.b, world.mapTiles);
                world.debugBridges.Add(islandBridges[i].GetPoints());
            }

            // Store the grid and tile map back on the world before the temporary lists are freed.
            world.objectGrid.SetValue(_grid);
            world.mapTiles = _mapArray;
            unlinkedIslands.Dispose();
            linkedIslands.Dispose();
            islandBridges.Dispose();
        }

        /// <summary>
        /// Returns true for a circle paired with itself (same id) or when a bridge already joins
        /// the two circles in either direction, so a reversed pair counts as a duplicate.
        /// </summary>
        private bool CheckIfBridgeExists(UnsafeNativeList<BridgeStruct> bridges, IslandCircle i1, IslandCircle i2)
        {
            if (i1.id == i2.id)
                return true;
            for (int i = 0; i < bridges.Length; i++)
            {
                if ((bridges[i].a == i1 && bridges[i].b == i2) || (bridges[i].b == i1 && bridges[i].a == i2))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Draws one bridge from islandA to islandB. Widths and palettes come from each island's
        /// bridge data, and the bridge is split at middlePoint into two HalfBridges that are added
        /// to the circles. Each claimed tile is recorded either on the custom-biome half bridge or
        /// on the circle owning that side.
        /// </summary>
        private void GenerateLine(IslandCircle islandA, IslandCircle islandB, UnsafeNativeArray<int> mapArray)
        {

            IslandStruct isla = world.GetIsland(islandA.island);
            IslandStruct islb = world.GetIsland(islandB.island);


            //Setting up bridge widths


            var startCapWidth = 0f; // The width of the first half bridge
            var endCapWidth = 0f; // width of the second half bridge
            HalfBridge halfA = new HalfBridge();
            HalfBridge halfB = new HalfBridge();
            // byRatio scales the cap width by the circle's generationRadius, otherwise the fixed
            // width is used; radius 20 with ratio 0.25 gives a width of 5.
            bool aRatio = isla.bridgeData.size.byRatio;
            bool bRatio = islb.bridgeData.size.byRatio;
            if (aRatio)
                startCapWidth = islandA.generationRadius * isla.bridgeData.size.ratio;
            else
                startCapWidth = isla.bridgeData.size.width;

            if (bRatio)
                endCapWidth = islandB.generationRadius * islb.bridgeData.size.ratio;
            else
                endCapWidth = islb.bridgeData.size.width;


            BiomePaletteStruct paletteA, paletteB;

            // A custom bridge biome gives the half bridge its own palette and a persistent list
            // for the tiles it claims.
            if (isla.useCustomBridgeBiome)
            {
                paletteA = world.GetBiome(isla.bridgeData.biome);
                halfA.groundTiles = new UnsafeNativeList<int>(Allocator.Persistent);

            }
            else
                paletteA = world.GetBiome(isla.biomePaletteId);
            if (islb.useCustomBridgeBiome)
            {
                paletteB = world.GetBiome(islb.bridgeData.biome);
                halfB.groundTiles = new UnsafeNativeList<int>(Allocator.Persistent);
            }
            else
                paletteB = world.GetBiome(islb.biomePaletteId);

            //Calculations before main loop

            float middlePoint = islandA.collisionRadius / (islandA.collisionRadius + islandB.collisionRadius); //First half bridge ratio
            float dist = length(islandB.position - islandA.position); //Distance between the islands
            halfA.angle = atan2(islandB.position.y - islandA.position.y, //Angle between the islands
                                islandB.position.x - islandA.position.x);
            halfA.startWidth = startCapWidth;
            halfA.endWidth = lerp(startCapWidth, endCapWidth, middlePoint); //Get a middle point bridge width for the end of the first half and start of second half
            // middlePoint splits the bridge in proportion to collision radii: radii 10 and 30 give
            // 0.25, so with dist 80 half A is 20 long and half B is 60.
            halfA.length = middlePoint * dist;
            // Half B points back from B toward A, hence the angle turned by PI; both halves share
            // the width at the meeting point.
            halfB.angle = halfA.angle + PI;
            halfB.startWidth = endCapWidth;
            halfB.endWidth = halfA.endWidth;
            halfB.length = (1 - middlePoint) * dist; // Inverse length of first half

            // The walk starts and ends on the floored tiles of the two centres, not on the exact
            // positions.
            int2 startTile; //First island position
            startTile.x = (int)floor(islandA.position.x);
            startTile.y = (int)floor(islandA.position.y);

            int2 endTile; //Second island position
            endTile.x = (int)floor(islandB.position.x);
            endTile.y = (int)floor(islandB.position.y);

            // Two samples per tile in each direction, so both loops advance half a tile per step.
            float resolution = 2f;
            //Bridge width is calculated by also setting perlinMask as a filter, and other settings in islands may if the bridge should use them

            float currentX = startTile.x; //Iterators initialized to full tiles
            float currentY = startTile.y;

            float generalX = endTile.x - startTile.x; //total distance between islands
            float generalY = endTile.y - startTile.y;
            float generalMagnitude = sqrt(generalX * generalX +
                                          generalY * generalY);

            float stepX = (endTile.x - startTile.x) / generalMagnitude; //Getting distance X and Y for forward movement vector
            float stepY = (endTile.y - startTile.y) / generalMagnitude;

            // The normal is the direction rotated 90 degrees counterclockwise; its angle yields
            // the unit vector (cos, sin) used to step across the bridge.
            float2 normal;
            normal.x = -generalY;
            normal.y = generalX;


            float normalAngle = atan2(normal.y, normal.x); //Movement Perpandicular vector is computed to move in expanded steps

            float sin = math.sin(normalAngle); //Normal vector components
            float cos = math.cos(normalAngle);

            // With the step halved, the inclusive loop below runs generalMagnitude * 2 + 1 times;
            // a magnitude of 10 gives 21 samples from start to end tile.
            stepX /= resolution;
            stepY /= resolution;
            for (float i = 0; i <= generalMagnitude * resolution; i++)
            {
                //Loops through in full tile increments.
                //First loop through to get half bridge width by interpolating between start and end, after the middle point
                //Second loop itterates up and down in full steps to get min and max bounds
                //Third does perlin noise masking and assigning ground types in each position

                // Firstloop
                float ratio = i / (generalMagnitude * resolution);
                // bridgeWidth is a half-width. A fixed-width side keeps its own width on its half,
                // while a ratio-based side is interpolated by ratio; with start 4, end 8 and ratio
                // 0.25 it is 4 * 0.75 + 8 * 0.25 = 5.
                float bridgeWidth;
                if (ratio < middlePoint && !aRatio)
                    bridgeWidth = startCapWidth;
                else if (ratio >= middlePoint && !bRatio)
                    bridgeWidth = endCapWidth;
                else
                    bridgeWidth = endCapWidth * ratio + startCapWidth * (1 - ratio);

                // The edges sit bridgeWidth on either side of the centre along the normal, so the
                // full span is twice bridgeWidth.
                float2 bLeft;
                bLeft.x = currentX - cos * bridgeWidth;
                bLeft.y = currentY - sin * bridgeWidth;
                float2 bRight;
                bRight.x = currentX + cos * bridgeWidth;
                bRight.y = currentY + sin * bridgeWidth; //Calculation for bridge max width on confirmed tile [i]

                float spanX = bRight.x - bLeft.x;
                float spanY = bRight.y - bLeft.y;

                // The span length times resolution makes dirX/dirY a half-tile step across;
                // bridgeWidth 3 gives 12 steps and, inclusive, 13 samples.
                float widthSteps = sqrt(spanX * spanX + spanY * spanY) * resolution; //Second loop magnitude
                float currX = bLeft.x;
                float currY = bLeft.y;

                float dirX = spanX / widthSteps; //Second loop vector
                float dirY = spanY / widthSteps;
                float acrossProgress;
                for (float j = 0; j <= widthSteps; j++)
                {
                    // 0 at the left edge and 1 at the right, used by Perlin to decide how strongly
                    // the edge mask applies.
                    acrossProgress = distance(float2(currX, currY), bLeft) / distance(bRight, bLeft); //Decimal progress left -> right (in width)

                    IslandCircle isl;
                    float pScale;
                    // The edge mask uses the island on whose side of middlePoint this row lies,
                    // without the border noise used for the palette choice.
                    if (ratio < middlePoint)
                    {
                        isl = islandA;
                        pScale = isla.perlinScale;

                    }
                    else
                    {
                        isl = islandB;
                        pScale = islb.perlinScale;
                    }

                    // Samples that fail the edge mask leave the tile untouched.
                    if (Perlin(float2(currX, currY), isl, acrossProgress, pScale, _perlinOffset))
                    {
                        float borderNoiseValue = noise.cnoise(float2(currX, currY) * borderNoiseScale) * borderNoise;
                        // Noise shifts the palette split per tile, so the boundary between A's and
                        // B's ground is irregular instead of a straight line across the bridge.
                        bool useA = ratio + borderNoiseValue < middlePoint;
                        bool useCustomBiome = useA ? isla.useCustomBridgeBiome : islb.useCustomBridgeBiome;
                        IslandCircle targetIsland = useA ? islandA : islandB;
                        int2 coord = new int2((int)currX, (int)currY);
                        // Blend is 0.5 at the split and runs from 0 on A's side to 1 on B's side
                        // once ratio is borderNoiseBlendScale away from it, moving the ground
                        // noise from A's palette to B's.
                        float blend = saturate(0.5f + (ratio - middlePoint) / (2 * borderNoiseBlendScale));
                        int ground = GetGround(coord.x, coord.y, _perlinOffset, paletteA, paletteB, blend, useA);
                        // Only tiles that SetTile actually filled are recorded, as flat indices x
                        // + width * y; tiles already held by land or another bridge stay with
                        // their owner.
                        if(SetTile(coord.x, coord.y, ground, mapArray))
                        {
                            if(useCustomBiome)
                            {
                                HalfBridge halfBridge = useA ? halfA : halfB;
                                halfBridge.groundTiles.Add(coord.x + _width * coord.y); //Custom biome tiles for halfbridges
                            }
                            else
                                targetIsland.groundTiles.Add(coord.x + coord.y * _width);
                        }

                    }
                    currX += dirX;
                    currY += dirY;
                }

                currentX += stepX;
                currentY += stepY; //Next tile forward
            }
            // Each circle receives its half bridge once the whole bridge has been drawn.
            islandA.halfBridges.Add(halfA);
            islandB.halfBridges.Add(halfB);


            return;


        }

        /// <summary>
        /// Decides whether a sample across the bridge is kept. fEndRadius = (1 - falloffRadius) / 2
        /// is the fraction of width masked at each edge, and every sample between the two edge
        /// bands is kept. Inside a band the mask runs from 1 at the outer edge to 0 at its inner
        /// end, and the sample survives only if the clamped Perlin value exceeds it. With
        /// falloffRadius 0.6 the bands are 0.2 wide, and at acrossProgress 0.1 the mask is 0.5.
        /// </summary>
        private bool Perlin(float2 pos, IslandCircle isl, float pRatio, float pScale, float offset) //Perlin value * falloff mask
        {

            float endRadius = isl.generationRadius;
            float endLocalOffset = (endRadius - endRadius * isl.falloffRadius) / 2;
            float fEndRadius = endLocalOffset / endRadius;
            float tEndRadius = 1 - fEndRadius;

            if (pRatio > fEndRadius && pRatio < tEndRadius)
            {
                return true;
            }

            // The sample position is scaled by the island's perlinScale and shifted by the world's
            // Perlin offset.
            float2 tilePosForPerlin = new float2(offset + pos.x * pScale, offset + pos.y * pScale);
            // 0.5 - |pRatio - 0.5| is the distance to the nearer edge, from 0 at an edge to 0.5 at
            // the centre.
            float maskRatio = (fEndRadius - (0.5f - abs(pRatio - 0.5f))) / fEndRadius;

            return SelectGroundJob.GetClampedPerlin(tilePosForPerlin) - maskRatio > 0;
        }

        /// <summary>
        /// Samples ground noise at each palette's own scale and blends the two values by blend. It
        /// then returns, from the palette chosen by useP1, the first ground tile whose threshold is
        /// at or above the value, falling back to the last entry. With thresholds 0.3, 0.7 and 1.0
        /// and a value of 0.5 the second tile is returned, so entries are checked in list order.
        /// </summary>
        public static int GetGround(int x, int y, float offset, BiomePaletteStruct p1, BiomePaletteStruct p2, float blend, bool useP1)
        {
            float2 tilePosForPerlin1 = new float2(offset + x * p1.groundPerlinScale, offset + y * p1.groundPerlinScale);
            float2 tilePosForPerlin2 = new float2(offset + x * p2.groundPerlinScale, offset + y * p2.groundPerlinScale);

            float pVal1 = SelectGroundJob.GetClampedPerlin(tilePosForPerlin1);
            float pVal2 = SelectGroundJob.GetClampedPerlin(tilePosForPerlin2);

            float value = lerp(pVal1, pVal2, blend); //Perlin value between biomes

            //Selected biome
            BiomePaletteStruct palette = useP1 ? p1 : p2;

            for (int i = 0; i < palette.groundTiles.Length; i++)
            {
                if (value <= palette.groundTiles[i].threshold)
                    return palette.groundTiles[i].id;
            }

            return palette.groundTiles[palette.groundTiles.Length - 1].id;
        }

        /// <summary>
        /// Writes tile only when the position is in bounds and the slot holds EMPTY_TILE, and
        /// returns true only then; tiles are never overwritten, so the first writer owns a tile.
        /// </summary>
        private bool SetTile(int x, int y, int tile, UnsafeNativeArray<int> mapArray)
        {
            if (x >= 0 && y >= 0 && x < world.width && y < world.height)
            {
                if (mapArray[x + _width * y] == WorldGenSettings.EMPTY_TILE)
                {
                    mapArray[x + _width * y] = tile;
                    return true;
                }
                return false;
            }
            return false;
        }



        private struct TileCoordAndBiome
        {
            public int2 pos;
            public bool useB1;

        }
    }
}
