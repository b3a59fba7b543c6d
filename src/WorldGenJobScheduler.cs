/*
 * Builds the world generation pipeline as a single chain of jobs, each scheduled to depend on the
 * handle of the one before, so they run strictly in sequence. The world data is placed in a
 * NativeItem owned by the caller through the out parameter. One Random created from the seed hands
 * each job its own seed in a fixed order, so the same seed and settings reproduce the same draw
 * sequence. WeightedTableJob runs first and builds the per-biome alias tables that later object
 * selection reads.
 */
using System.Collections.Concurrent;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Tilemaps;
using Unity.Profiling;
using GGAI;
using GGECS;
using GGECS.Components;
using GGECS.Systems;
using GGECS.UnityEGS;
using GGUtil;
using GGUtil.Containers;
using GGUtil.Debug;
using GGUtil.Hash;
using GGUtil.IO;
using GGUtil.Jobs;
using GGUtil.Math;
using ValdaLia.Tools;

namespace ValdaLia
{
    /// <summary>
    /// Builds an alias table for each biome from its objectDensities, using the allocator passed
    /// in.
    /// </summary>
    [BurstCompile]
    public struct WeightedTableJob : IJob
    {
        public WorldStruct world;
        public Allocator allocator;
        //Tracer
        public GGECS.GGDebug.ChecksumBurstTracerHelper checksumTracer;
        public void Execute()
        {
            for (int i = 0; i < world.biomeArray.Length; i++)
            {
                BiomePaletteStruct biome = world.biomeArray[i];
                biome.objectDistribution = WeightedRandom.BuildAliasTable(biome.objectDensities, allocator);
                // BiomePaletteStruct is copied out of the array, so the updated copy has to be
                // written back or the new table would be lost.
                world.biomeArray[i] = biome;
            }
        }
    }
    public static class WorldGenJobScheduler
    {
        /// <summary>
        /// Returns the handle of the last step, which includes disposal of the path job.
        /// worldStruct must stay alive, and be disposed by the caller, only after that handle
        /// completes.
        /// </summary>
        public static JobHandle Schedule(JobHandle handle, WorldStruct worldData, 
            int seed, out NativeItem<WorldStruct> worldStruct, Allocator allocator)
        {
            // Create input and output buffers
            worldStruct = new NativeItem<WorldStruct>(allocator);
            worldStruct.SetValue(worldData);

            // Every rand.NextInt below is taken in a fixed order. Adding, removing or reordering a
            // job changes the seed of every job after it.
            var rand = MathUtil.GetRandom(seed);

            // Each job receives the world value read when it is scheduled, before any job in the
            // chain has run.
            handle = new WeightedTableJob()
            {
                world = worldStruct.GetValue(),
                allocator = allocator,
                
                checksumTracer = GGECS.GGDebug.ChecksumBurstTracerHelper.Get()

            }.Schedule(handle);


            handle = new SelectIslandsJob(worldStruct.GetValue(), rand.NextInt()).Schedule(handle);

            // The iteration limit comes from the world data, while the separation flag is read
            // from the global WorldGenSettings instance.
            handle = new PackIslandJob()
            {
                world = worldStruct.GetValue(),
                allowedIterations = worldData.maxIslandPackingIterations,
                seed = rand.NextInt(),
                doSeparation = WorldGenSettings.instance.doSeparationInIslandPacking,
                
                checksumTracer = GGECS.GGDebug.ChecksumBurstTracerHelper.Get()
                
            }.Schedule(handle);

            handle = new SelectGroundJob()
            {
                world = worldStruct.GetValue(),
                seed = rand.NextInt(),
                
                checksumTracer = GGECS.GGDebug.ChecksumBurstTracerHelper.Get()
                
            }.Schedule(handle);

            handle = new BuildBridgesJob(worldStruct.GetValue(), WorldGenSettings.instance, rand.NextInt()).Schedule(handle);

            // Region selection runs in three passes: required regions, then limited regions, then
            // optional regions.
            handle = new SelectRegionsJob()
            {
                phase = SelectRegionsJob.Phase.RequiredRegions,
                world = worldStruct.GetValue(),
                seed = rand.NextInt(),
                
                checksumTracer = GGECS.GGDebug.ChecksumBurstTracerHelper.Get()
                
            }.Schedule(handle);

            handle = new SelectLimitedRegionsJob()
            {
                world = worldStruct.GetValue(),
                seed = rand.NextInt(),

                checksumTracer = GGECS.GGDebug.ChecksumBurstTracerHelper.Get()

            }.Schedule(handle);

            handle = new SelectRegionsJob()
            {
                phase = SelectRegionsJob.Phase.OptionalRegions,
                world = worldStruct.GetValue(),
                seed = rand.NextInt(),
                
                checksumTracer = GGECS.GGDebug.ChecksumBurstTracerHelper.Get()
            }.Schedule(handle);

            handle = new SelectObjectsJob()
            {
                world = worldStruct.GetValue(),
                seed = rand.NextInt(),
                
                checksumTracer = GGECS.GGDebug.ChecksumBurstTracerHelper.Get()
                
            }.Schedule(handle);

            // Schedule the BuildPathsJob
            var buildPathsJob = new BuildPathsJob(worldStruct.GetValue(), rand.NextInt(), Allocator.TempJob);
            handle = buildPathsJob.Schedule(handle);
            handle = buildPathsJob.Dispose(handle);

            return handle;
        }
    }
}
