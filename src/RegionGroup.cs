/*
 * Turns a RegionGroup asset, a list of RegionData assets, into an array of their database region
 * ids. The struct owns that array, hashes its contents for checksums, and frees it in Dispose.
 */
using System;
using GGUtil.Containers;
using GGUtil.Hash;
using ValdaLia.Tools;
using Unity.Collections;
using UnityEngine;

namespace ValdaLia
{
	[CreateAssetMenu(menuName = "Data/WorldGen/RegionGroup")]
	public class RegionGroup : ScriptableObject, IConvertToStruct<RegionGroupStruct>
	{
		public RegionData[] regions;

		public RegionGroupStruct Convert(Allocator allocator)
		{
			var groupStruct = new RegionGroupStruct();
			groupStruct.regionIds = new UnsafeNativeArray<int>(regions.Length, allocator);
			for (int i = 0; i < regions.Length; i++)
			{
				// Ids are stored in the same order as the authored regions, and regions must not
				// be null.
				groupStruct.regionIds[i] = WorldDatabase.GetRegionId(regions[i]);
			}

			return groupStruct;
		}
	}

	public struct RegionGroupStruct : IDisposable, ICustomChecksum
	{
		public UnsafeNativeArray<int> regionIds;

		public uint GetChecksum() => GGHash.CalculateChecksum(regionIds);

		public void Dispose()
		{
			regionIds.Dispose();
		}
	}
}
