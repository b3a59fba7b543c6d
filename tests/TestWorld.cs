using System;
using System.IO;
using Unity.Collections;
using UnityEngine;
using ValdaLia;
using ValdaLia.Tools;
using WorldGenerationExample;
using Xunit;

// The content database, the settings and the engine's play mode are global, as in the engine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldGeneration.Tests
{
    /// <summary>Joins the example's content the way the example does.</summary>
    internal static class TestWorld
    {
        /// <summary>Enters play mode and (re)loads the content database with the example's content.</summary>
        public static GeneratedWorld Loaded()
        {
            Application.isPlaying = true;
            GeneratedWorld world = ExampleContent.World;
            Program.RunToEnd(WorldDatabase.InitializeAsync());
            WorldDatabase.LoadDatabase(force: true);
            return world;
        }

        /// <summary>Generates the example world for a seed; the caller disposes the result.</summary>
        public static WorldStruct Generate(int seed, params string[] unlockedFragments)
        {
            GeneratedWorld world = Loaded();
            int[] ids = Array.ConvertAll(unlockedFragments, name => WorldDatabase.worldFragmentList.Find(f => f.name == name).GetID());
            var result = Program.Generate(world, seed, ids);
            WorldStruct generated = result.GetValue();
            result.Dispose();
            return generated;
        }

        /// <summary>What the action wrote through Debug.LogError.</summary>
        public static string Errors(Action action)
        {
            TextWriter old = Console.Error;
            var errors = new StringWriter();
            Console.SetError(errors);
            try { action(); }
            finally { Console.SetError(old); }
            return errors.ToString();
        }
    }
}
