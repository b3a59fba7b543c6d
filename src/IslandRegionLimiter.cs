/*
 * Pairs a region group with a cap for an island, checks the authored reference, and converts it
 * into an id-based struct for world generation whose checksum covers both of its fields.
 */
using GGUtil.Hash;
using ValdaLia.Tools;
using System;
using UnityEngine;
using Unity.Collections;

namespace ValdaLia
{
	[Serializable]
	public struct IslandRegionLimiter
	{
		/// <summary>
		/// Logs and returns false at the first problem found: a missing group or any null entry in
		/// its regions array. An empty regions array passes.
		/// </summary>
		public bool VerifyIntegrity(Island island)
		{
			if (regionGroup == null)
			{
				Debug.LogError($"CONTENT ERROR: Island [{island.name}] has an object limiter without a region group and will break world gen");
				return false;
			}

			for (int i = 0; i < regionGroup.regions.Length; i++)
			{
				if (regionGroup.regions[i] == null)
				{
					Debug.LogError($"CONTENT ERROR: RegionGroup [{regionGroup.name}]  on Island [{island.name}] has a null reference and will break world gen");
					return false;
				}
			}
			return true;
		}
		public RegionGroup regionGroup;
		public ushort max;
	}

	public struct IslandRegionLimiterStruct : ICustomChecksum
	{
		public IslandRegionLimiterStruct(IslandRegionLimiter objLimiter, Allocator allocator)
		{
			id = WorldDatabase.GetRegionGroupId(objLimiter.regionGroup);
			max = objLimiter.max;
		}

		public int id;
		public ushort max;

		public uint GetChecksum()
		{
			return GGHash.Combine(id.CalculateChecksum(), max.CalculateChecksum());
		}
	}
}
