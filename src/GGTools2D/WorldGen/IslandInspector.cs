/*
 * Provides two job-scheduling steps for the island inspector. Each logs its own name and returns
 * the handle it was given, so anything chained on the result waits on exactly the incoming
 * dependency.
 */
using System;
using ValdaLia;
using ValdaLia.Tools;
using Sirenix.Utilities.Editor;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEditor;
using UnityEditor.Tilemaps;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Tilemaps;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace GGTools2D.WorldGen
{
	public partial class IslandInspector
	{
		
		
		#region Job Scheduling

		private JobHandle ScheduleFullJobWithDependencies(JobHandle workHandle, NativeList<PerlinShaderData> colliderDrawPoints)
		{
			Debug.Log("ScheduleFullJobWithDependencies");

			// The input handle is returned as is, so the caller's dependency chain carries through
			// unchanged.
			return workHandle;
		}

		private JobHandle ScheduleCollectStatisticsJobWithDependencies(JobHandle workHandle, NativeList<PerlinShaderData> colliderDrawPoints)
		{
			Debug.Log("ScheduleCollectStatisticsJobWithDependencies");

			return workHandle;
		}
		#endregion
	}
}
