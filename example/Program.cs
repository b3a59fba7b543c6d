/*
 * Plays the engine's and the game's part for one run. It reads the seed and fragment names from
 * the arguments, creates the content, runs the database's initialization coroutine to its end and
 * loads the database. It then generates the world on the job scheduler and prints a character map
 * and a summary. The order matters: the content must exist before the database initializes, and
 * the containers are disposed only after both printouts have read them.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using GGUtil.Containers;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using ValdaLia;
using ValdaLia.Tools;

namespace WorldGenerationExample
{
    /// <summary>
    /// Plays the engine's and the game's part: enters play mode, loads the content database, builds
    /// the world data, runs world generation for a seed and prints what came out.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the seed is 1. A non-numeric first argument makes int.Parse throw
            // FormatException.
            int seed = args.Length > 0 ? int.Parse(args[0]) : 1;
            string[] fragmentNames = args.Skip(1).ToArray();

            Application.isPlaying = true;
            // Reading World creates every asset and registers the settings before the database
            // initializes. In the GGUtil stub, Assets<T>.InitializeAsync gathers only objects that
            // already exist.
            GeneratedWorld world = ExampleContent.World;
            RunToEnd(WorldDatabase.InitializeAsync());
            WorldDatabase.LoadDatabase();

            // Names are matched exactly against asset names. First throws
            // InvalidOperationException when no fragment has that name.
            int[] fragments = fragmentNames.Select(name => WorldDatabase.worldFragmentList.First(f => f.name == name).GetID()).ToArray();
            NativeItem<WorldStruct> result = Generate(world, seed, fragments);
            WorldStruct generated = result.GetValue();
            Console.WriteLine($"seed {seed}, unlocked fragments: {(fragmentNames.Length > 0 ? string.Join(", ", fragmentNames) : "none")}");
            Console.Write(DrawMap(generated));
            Console.Write(Summary(generated));
            // Disposed last because DrawMap and Summary both read these containers.
            generated.Dispose();
            result.Dispose();
            return 0;
        }

        /// <summary>Runs a coroutine to its end, with the coroutines it yields, as the engine does.</summary>
        public static void RunToEnd(IEnumerator routine)
        {
            // Runs depth-first: a yielded IEnumerator finishes completely before the outer routine
            // resumes. Any other yielded value, such as null, is skipped without waiting.
            while (routine.MoveNext())
            {
                if (routine.Current is IEnumerator inner)
                    RunToEnd(inner);
            }
        }

        /// <summary>Builds the world data with the given fragments unlocked and generates it for the seed.</summary>
        public static NativeItem<WorldStruct> Generate(GeneratedWorld world, int seed, int[] unlockedFragments)
        {
            // The noise offset comes from the seed, in the range 0 to 1000, so the same seed
            // always gives the same offset.
            float perlinOffset = GGUtil.Math.MathUtil.GetRandom(seed).NextFloat(1000f);
            var worldStruct = new WorldStruct(world, unlockedFragments, perlinOffset, Allocator.Persistent);
            // Complete blocks until the scheduled jobs finish, so result is filled before it is
            // returned. The default handle adds no dependency.
            WorldGenJobScheduler.Schedule(default(JobHandle), worldStruct, seed, out NativeItem<WorldStruct> result, Allocator.Persistent).Complete();
            return result;
        }

        /// <summary>One character a tile, top row first; objects still standing drawn over their tiles.</summary>
        public static string DrawMap(WorldStruct world)
        {
            var map = new char[world.height, world.width];
            var tiles = WorldDatabase.groundTileList;
            for (int y = 0; y < world.height; y++)
            {
                for (int x = 0; x < world.width; x++)
                {
                    int tile = world.mapTiles[x + world.width * y];
                    // Ids start at 1, so tile - 1 indexes groundTileList; for example, tile 3 is
                    // groundTileList[2]. The empty tile prints as a space.
                    map[y, x] = tile == WorldGenSettings.EMPTY_TILE ? ' ' : ExampleContent.Marks[tiles[tile - 1].name];
                }
            }
            for (int i = 0; i < world.worldObjects.Length; i++)
            {
                Rectangle r = world.worldObjects[i];
                // Objects removed by paths are skipped, so their cells show the tile underneath.
                if (world.removedWorldObjects.Contains(r.id))
                    continue;
                char mark = ExampleContent.Marks[WorldDatabase.GetWorldObjectById(r.dataId).name];
                for (int x = r.x; x < r.x + r.width; x++)
                    for (int y = r.y; y < r.y + r.height; y++)
                        if (x >= 0 && y >= 0 && x < world.width && y < world.height)
                            map[y, x] = mark;
            }
            var text = new StringBuilder();
            // Rows print from the top, so y grows upward on screen.
            for (int y = world.height - 1; y >= 0; y--)
            {
                for (int x = 0; x < world.width; x++)
                    text.Append(map[y, x]);
                text.AppendLine();
            }
            return text.ToString();
        }

        public static string Summary(WorldStruct world)
        {
            var text = new StringBuilder();
            int regions = 0;
            // Regions are counted per island circle and summed across all circles.
            for (int i = 0; i < world.circles.Length; i++)
                regions += world.circles[i].regions.Length;
            var islandNames = Enumerable.Range(0, world.circles.Length).Select(i => WorldDatabase.GetIslandByID(world.circles[i].island).name);
            text.AppendLine($"islands: {world.circles.Length} ({string.Join(", ", islandNames)})");
            text.AppendLine($"bridges: {world.debugBridges.Length}");
            text.AppendLine($"regions placed: {regions}");
            text.AppendLine($"objects placed: {world.worldObjects.Length}, removed by paths: {world.removedWorldObjects.Count}");
            text.AppendLine($"paths: {world.paths.Length}");
            for (int i = 0; i < world.paths.Length; i++)
            {
                Path path = world.paths[i];
                text.AppendLine($"  path {i} from {path.start} to {path.end}: {path.path.Length} steps, {(path.reachedEnd ? "reached its end" : "did not reach its end")}");
            }
            text.AppendLine($"failed regions: required {world.failedRequiredRegionCount.GetValue()}, optional {world.failedOptionalRegionCount.GetValue()}, limited {world.failedLimitedRegionCount.GetValue()}");
            text.AppendLine($"checksum: {world.GetChecksum():x8}");
            return text.ToString();
        }
    }
}
