/*
 * Builds every asset the example's world generation reads, once and in code: tiles, a road path
 * type, world objects, regions, biome palettes, islands, the settings and the world itself. Create
 * makes the leaf assets first and passes them by reference into the ones that contain them, so
 * each tile or object is one shared instance. It registers the settings under SETTINGS_ADDRESS and
 * returns the world, which World caches in _world. Marks turns asset names into the characters
 * Program prints. The private helpers fill in defaults so each asset takes one line.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Tilemaps;
using ValdaLia;

namespace WorldGenerationExample
{
    /// <summary>
    /// The designer's part: a small set of content made in code, as the game's asset files would
    /// hold it, so that every stage of world generation has something to do.
    /// </summary>
    public static class ExampleContent
    {
        /// <summary>
        /// The key under which Create registers the settings. It exists only after World has been
        /// read for the first time.
        /// </summary>
        public const string SETTINGS_ADDRESS = "Assets/Data/settings-world-gen.asset";

        /// <summary>The character the example prints for each tile and object, by asset name.</summary>
        public static readonly Dictionary<string, char> Marks = new Dictionary<string, char>
        {
            ["Grass"] = '.', ["Dirt"] = ':', ["Water"] = '~', ["Sand"] = ',', ["Stone"] = '^',
            ["Planks"] = '=', ["Chasm"] = '#', ["Road"] = '+', ["Gravel"] = '-',
            ["Tree"] = 'T', ["Pine"] = 'P', ["Boulder"] = 'O', ["Bush"] = '*', ["Signpost"] = 'S', ["Lamp"] = 'L',
        };

        /// <summary>
        /// Stays null until World is first read.
        /// </summary>
        private static GeneratedWorld _world;

        /// <summary>Makes the content once (the engine keeps loaded assets for the whole run) and returns the world.</summary>
        public static GeneratedWorld World => _world ??= Create();

        private static GeneratedWorld Create()
        {
            // The tiles are made first because the path type, objects, regions, palettes and
            // settings all hold references to these exact instances.
            TileBase grass = Make<TileBase>("Grass"), dirt = Make<TileBase>("Dirt"), water = Make<TileBase>("Water"),
                sand = Make<TileBase>("Sand"), stone = Make<TileBase>("Stone"), planks = Make<TileBase>("Planks"),
                chasm = Make<TileBase>("Chasm"), road = Make<TileBase>("Road"), gravel = Make<TileBase>("Gravel");

            var roadType = Make<PathType>("Road");
            roadType.width = 3;
            roadType.priority = 1;
            roadType.defaultTileCost = 1;
            // Weights are keyed by tile reference, so they apply only to the same water and sand
            // instances that the palettes use.
            roadType.pathfindingWeights = new[] { new PathfindingWeight { tile = water, weight = 12 }, new PathfindingWeight { tile = sand, weight = 2 } };
            roadType.voidTilePathfindingWeight = 6;
            roadType.collisionOccupiedTilesWeight = 25;
            roadType.regionPlacedTilesWeight = 15;
            roadType.perlinScale = 0.2f;
            // Gives 1 at time 0, falling in a straight line to 0 at time 1; for example, 0.5 at
            // time 0.5.
            roadType.perlinWeightForDistanceFromCenter = AnimationCurve.Linear(0, 1, 1, 0);

            // The objects are 1 by 1 unless sized here, so only the boulder covers 2 by 2 cells.
            WorldObject tree = Object("Tree"), pine = Object("Pine"), boulder = Object("Boulder", 2, 2), bush = Object("Bush"),
                signpost = Object("Signpost"), lamp = Object("Lamp"), shrubbery = Object("Shrubbery");
            tree.variations = new[] { pine };
            bush.pathsOverwriteMe = true;
            boulder.bannedTiles = new[] { sand };
            // Shrubbery lists bush and pine as its variations, with a collection spawn chance of
            // 0.6.
            shrubbery.isCollection = true;
            shrubbery.collectionSpawnChance = 0.6f;
            shrubbery.variations = new[] { bush, pine };
            // The anchor lives on the signpost's GameObject, so it travels with every signpost:
            // the camp placement and the Count entries in both palettes.
            var anchor = signpost.gameObject.AddComponent<PathAnchor>();
            anchor.pathType = roadType;
            anchor.terminateIfCostExceeds = 1500;
            anchor.maxSearchDistance = 60;
            anchor.maxConnections = 2;

            // Assigned after the objects exist because the road tile's object list refers to the
            // lamp.
            roadType.pathTileDistribution = new[]
            {
                new PathTileDistribution { tile = gravel, threshold = 0.3f, replacesVoid = true, voidReplacingTile = planks, replacesLiquid = true, liquidReplacingTile = planks },
                new PathTileDistribution
                {
                    tile = road, threshold = 1.01f, doNotReplaceWithAnotherPath = true, objectDensity = 0.08f,
                    objectDistributions = new[] { new ObjectDistribution(lamp, ObjectDistribution.DistributionType.Weight, 0, 0, 1) },
                    replacesVoid = true, voidReplacingTile = planks, replacesLiquid = true, liquidReplacingTile = planks,
                },
            };

            // Each tile array holds width × height cells: camp 6×5=30, ruins 5×4=20, shrine 3×3=9,
            // grove 4×4=16. The numbers after the tile are the cells Fill leaves null.
            RegionData camp = Region("Camp", 6, 5, allowPaths: true, Fill(30, dirt, 0, 5, 24, 29),
                Place(signpost, 3, 2), Place(shrubbery, 1, 1), Place(shrubbery, 4, 3));
            RegionData ruins = Region("Ruins", 5, 4, allowPaths: false, Fill(20, stone, 6, 7, 8), Place(boulder, 1, 1));
            // Fill left cells 6 to 8 null, and this loop overwrites them with chasm. Ruins
            // therefore ends with 17 stone cells, 3 chasm cells and no null cells.
            for (int i = 6; i <= 8; i++) ruins.tiles[i] = chasm;
            RegionData shrine = Region("Shrine", 3, 3, allowPaths: true, Fill(9, stone), Place(lamp, 1, 1));
            RegionData grove = Region("Grove", 4, 4, allowPaths: false, Fill(16, grass), Place(tree, 1, 1), Place(pine, 2, 3));
            // In this content, the group is named only by the limiters on Home, Dunes and the
            // world, not by any palette.
            var sacredSites = Make<RegionGroup>("Sacred Sites");
            sacredSites.regions = new[] { shrine, grove };

            var meadow = Make<BiomePalette>("Meadow");
            meadow.groundTiles = new[] { new GroundTileDistribution(dirt, 1f), new GroundTileDistribution(water, 0.3f), new GroundTileDistribution(grass, 0.65f) };
            meadow.groundPerlinScale = 0.09f;
            meadow.objectDensity = 0.08f;
            meadow.objects = new[]
            {
                new ObjectDistribution(tree, ObjectDistribution.DistributionType.Weight, 0, 0, 0.6f),
                new ObjectDistribution(boulder, ObjectDistribution.DistributionType.Weight, 0, 0, 0.4f),
                new ObjectDistribution(signpost, ObjectDistribution.DistributionType.Count, 1, 2, 0),
            };
            // Density 0.08 is above zero, so Regions picks the Density type. The desert entry
            // below passes density 0 and gets Count with 0 to 1 ruins.
            meadow.regions = new[] { Regions(RegionDistribution.Priority.High, 0, 0, 0.08f, ruins) };

            var desert = Make<BiomePalette>("Desert");
            desert.groundTiles = new[] { new GroundTileDistribution(sand, 0.6f), new GroundTileDistribution(stone, 1f) };
            desert.objectDensity = 0.05f;
            desert.objects = new[]
            {
                new ObjectDistribution(bush, ObjectDistribution.DistributionType.Weight, 0, 0, 0.5f),
                new ObjectDistribution(boulder, ObjectDistribution.DistributionType.Weight, 0, 0, 0.5f),
                new ObjectDistribution(signpost, ObjectDistribution.DistributionType.Count, 1, 1, 0),
            };
            desert.regions = new[] { Regions(RegionDistribution.Priority.Medium, 0, 1, 0, ruins) };

            // Only Dunes uses this bridge, through useCustomBridge. It is sized by a ratio of
            // 0.25, while every other island keeps the width-2 sizing from Island.
            var ropeBridge = Make<Bridge>("Rope Bridge");
            ropeBridge.biome = desert;
            ropeBridge.size = new BridgeSizing { byRatio = true, ratio = 0.25f };

            var mapPiece = Make<WorldFragment>("MapPiece");

            Island home = Island("Home", meadow, 17, 13);
            // Required, with min and max both 1: exactly one camp on Home. Isle asks for camps at
            // Low priority, from 0 to 1.
            home.regions = new[] { Regions(RegionDistribution.Priority.Required, 1, 1, 0, camp) };
            home.objectLimiters = new[] { new IslandRegionLimiter { regionGroup = sacredSites, max = 1 } };
            Island dunes = Island("Dunes", desert, 13, 10);
            dunes.useCustomBridge = true;
            dunes.customBridge = ropeBridge;
            dunes.objectLimiters = new[] { new IslandRegionLimiter { regionGroup = sacredSites, max = 1 } };
            Island isle = Island("Isle", meadow, 11, 9);
            isle.regions = new[] { Regions(RegionDistribution.Priority.Low, 0, 1, 0, camp) };
            // Program maps command-line names to fragment ids by asset name, so passing MapPiece
            // unlocks this.
            isle.fragmentsThatUnlock = new[] { new WorldFragments { fragmentArray = new[] { mapPiece } } };

            var settings = Make<WorldGenSettings>("WorldGenSettings");
            settings.minimumIslandCount = 1;
            settings.maximumIslandCount = 8;
            settings.maxIslandPackingIterations = 100;
            settings.doSeparationInIslandPacking = true;
            settings.maxRegionSize = 64;
            settings.biomePalettes = new[] { meadow, desert };
            settings.groundAngle = 30;
            settings.rotationVector = new Vector3(1, 0, 0);
            settings.waterTiles = new[] { water };
            settings.voidTiles = new[] { chasm };
            settings.tileSize = 1;
            // Registered inside Create, so nothing may load this address before
            // ExampleContent.World is read.
            Addressables.SetAsset(SETTINGS_ADDRESS, settings);

            var world = Make<GeneratedWorld>("Example World");
            // The home spawner sits at (64, 48), the centre of this 128×96 world.
            world.width = 128;
            world.height = 96;
            var homeSpawner = Spawner(home, 64, 48, 1, 1, 0, 0);
            // Dunes is a child of the home spawner, asking for 2 to 3 copies at a random offset of
            // 28 to 36.
            homeSpawner.children.Add(Spawner(dunes, 0, 0, 2, 3, 28, 36));
            world.islands.Add(homeSpawner);
            world.islands.Add(Spawner(isle, 24, 24, 1, 1, 0, 4));
            // The world asks for 4 to 6 sacred sites with chance 1, while Home and Dunes each cap
            // them at 1.
            world.limitedObjects = new[] { new WorldRegionLimiter { regionGroup = sacredSites, chance = 1, min = 4, max = 6 } };
            return world;
        }

        /// <summary>
        /// The name set here is the key that Marks and Program's fragment lookup match against.
        /// </summary>
        private static T Make<T>(string name) where T : ScriptableObject, new()
        {
            T asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        private static WorldObject Object(string name, ushort width = 1, ushort height = 1)
        {
            // Each object gets its own new GameObject, and Place stores that GameObject rather
            // than the component.
            WorldObject worldObject = new GameObject(name).AddComponent<WorldObject>();
            worldObject.width = width;
            worldObject.height = height;
            // Empty arrays instead of null, so only the variations and banned tiles that Create
            // sets differ from the default.
            worldObject.variations = new WorldObject[0];
            worldObject.bannedTiles = new TileBase[0];
            return worldObject;
        }

        /// <summary>A region template of one tile, with 0 (leave the ground) at the given cells.</summary>
        private static TileBase[] Fill(int count, TileBase tile, params int[] empty)
        {
            var tiles = new TileBase[count];
            // Array.IndexOf ignores duplicate or out-of-range entries in empty. Fill(9, stone)
            // with no extra numbers gives nine stone cells.
            for (int i = 0; i < count; i++) tiles[i] = System.Array.IndexOf(empty, i) >= 0 ? null : tile;
            return tiles;
        }

        /// <summary>
        /// The cell position is stored as a Vector3 with z set to 0.
        /// </summary>
        private static ObjectPlacement Place(WorldObject worldObject, float x, float y) =>
            new ObjectPlacement { gObj = worldObject.gameObject, tilePosition = new Vector3(x, y, 0) };

        private static RegionData Region(string name, int width, int height, bool allowPaths, TileBase[] tiles, params ObjectPlacement[] objects)
        {
            var region = Make<RegionData>(name);
            region.width = width;
            region.height = height;
            region.allowPaths = allowPaths;
            region.tiles = tiles;
            region.objects = objects;
            return region;
        }

        /// <summary>
        /// The distribution type follows from density: any value above 0 gives Density, and 0 gives
        /// Count with min and max as the bounds.
        /// </summary>
        private static RegionDistribution Regions(RegionDistribution.Priority priority, ushort min, ushort max, float density, params RegionData[] regions) =>
            new RegionDistribution
            {
                regionData = regions, priority = priority, minCount = min, maxCount = max, density = density,
                distributionType = density > 0 ? RegionDistribution.DistributionType.Density : RegionDistribution.DistributionType.Count,
            };

        /// <summary>
        /// Only the palette and the two radii vary between islands. Every island is connected, with
        /// the same randomness, falloff, noise scale and a bridge 2 wide.
        /// </summary>
        private static Island Island(string name, BiomePalette palette, float colliderRadius, float generationRadius)
        {
            var island = Make<Island>(name);
            island.biomePalette = palette;
            island.colliderRadius = colliderRadius;
            island.generationRadius = generationRadius;
            island.radiusRandomness = 1;
            island.falloffRadius = 0.75f;
            island.perlinScale = 0.15f;
            island.isConnected = true;
            island.bridgeSize = new BridgeSizing { width = 2 };
            return island;
        }

        /// <summary>
        /// Spawn probability is fixed at 1. Each spawner gets its own empty children list, so
        /// callers can Add child spawners directly.
        /// </summary>
        public static IslandSpawner Spawner(Island island, float x, float y, int min, int max, float minOffset, float maxOffset) =>
            new IslandSpawner
            {
                island = island, spawnPosition = new Vector2(x, y), minCount = min, maxCount = max,
                minRandomOffset = minOffset, maxRandomOffset = maxOffset, spawnProbability = 1, children = new List<IslandSpawner>(),
            };
    }
}
