using System;
using System.Linq;
using GGAI;
using GGECS;
using GGECS.UnityEGS;
using GGUtil;
using GGUtil.Attributes;
using GGUtil.Containers;
using GGUtil.UniRx;
using ValdaLia.Tools;
using UnityEngine;
using Sirenix.OdinInspector;
using Unity.Collections;

namespace ValdaLia
{
	/// <summary>
	/// Global world generation settings, accessed through a singleton instance.
	/// </summary>
	public partial class WorldGenSettings : IAssetsComponent, IConvertToStruct<WorldGenSettingsStruct>
	{
		#region PublicFields

		public string assetsCompId => "wgsettings";
		
			[Header("Island Generation")]
			public int minimumIslandCount;
			public int maximumIslandCount;
			public int maxIslandPackingIterations;
			public bool doSeparationInIslandPacking;
			/// <summary>
			/// Defaults to -1.
			/// </summary>
			public int maxBridges = -1;
			public int maxRegionSize;
			
			public int objectCheckingSafetyMargin;
			
			public AnimationCurve falloffCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
			public bool useDefaultSeed;
			public int islandSeedOverride;
			
			[Header("Biomes")]
			public BiomePalette[] biomePalettes;


			#endregion

			#region Methods

			/// <summary>
			/// Copies only the island counts, the packing iteration count, the region size limit
			/// and the falloff curve. Seeds are set afterwards with SetSeed.
			/// </summary>
			public WorldGenSettingsStruct Convert(Allocator allocator)
			{
				var settings = new WorldGenSettingsStruct();
				settings.minimumIslandCount = minimumIslandCount;
				settings.maximumIslandCount = maximumIslandCount;
				settings.maxIslandPackingIterations = maxIslandPackingIterations;
				settings.maxRegionSize = maxRegionSize;
				
				settings.falloffCurve = new Curve(falloffCurve);

				return settings;
			}
			#endregion

		public string GetName()
		{
			return name;
		}
	}

	public struct WorldGenSettingsStruct : IDisposable
	{
		public int minimumIslandCount;
		public int maximumIslandCount;
		public int maxIslandPackingIterations;
		
		public Curve falloffCurve;
		public Curve regionGroupCurve;
		
		public int worldSeed;
		/// <summary>
		/// A world seed that could be different from strict world seed. 
		/// can be seeded off world seed or not, depending on a number of factors.
		/// </summary>
		public int islandSeed;
		public int maxRegionSize;
		

		/// <summary>
		/// Both seeds start equal. islandSeed can be reassigned afterwards.
		/// </summary>
		public void SetSeed(int seed)
		{
			worldSeed = seed;
			islandSeed = seed;
		}

		/// <summary>
		/// Holds no native memory; Dispose exists only to fit the disposable conversion pattern.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
