/*
 * Tests whether an item gated by world fragments is locked or unlocked. Both take an array of
 * groups of fragment ids, and a group counts only when every fragment in it is unlocked in the
 * world. One matching group is enough to decide.
 */
using System.Collections.Concurrent;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using GGUtil;
using GGECS;
using GGUtil.Containers;
using GGUtil.Debug;
using GGUtil.Math;
using ValdaLia.Tools;

namespace ValdaLia
{
    class WorldGenUtilities : MonoBehaviour
    {
        /// <summary>
        /// Returns true when any group has all of its fragments unlocked. A group with no ids never
        /// locks, because its flag stays false. For example, groups [1,2] and [3] with only 3
        /// unlocked give true.
        /// </summary>
        public static bool IsLocked(WorldStruct world, UnsafeNativeArray<UnsafeNativeArray<int>> worldFragmentsLockArray)
        {
            bool locked = false;
            for (int j = 0; j < worldFragmentsLockArray.Length; j++)
            {
                bool groupUnlocked = false;

                var unlockIds = worldFragmentsLockArray[j];

                for (int k = 0; k < unlockIds.Length; k++)
                {
                    if (world.IsFragmentUnlocked(unlockIds[k]))
                    {
                        groupUnlocked = true;
                    }
                    else
                    {
                        groupUnlocked = false;
                        break;
                    }
                }

                if (groupUnlocked)
                {
                    locked = true;
                    break;
                }

            }
            return locked;
        }
        
        /// <summary>
        /// With no groups at all, the result is true. Otherwise it is true when any group has every
        /// id unlocked, and an empty group counts as unlocked because its flag starts true. For
        /// example, groups [1,2] and [3] with only 1 unlocked give false.
        /// </summary>
        public static bool IsUnlocked(WorldStruct world, UnsafeNativeArray<UnsafeNativeArray<int>> worldFragmentsUnlockArray)
        {
            bool unlocked = (worldFragmentsUnlockArray.Length < 1);
            
            for(int j = 0; j < worldFragmentsUnlockArray.Length; j++)
            {
                bool groupUnlocked = true;
    
                var unlockIds = worldFragmentsUnlockArray[j];
    
                for(int k = 0; k < unlockIds.Length; k++)
                {
                    if (!world.IsFragmentUnlocked(unlockIds[k]))
                    {
                        groupUnlocked = false;
                    }
                }
    
                if (groupUnlocked)
                {
                    unlocked = true;
                }
    
            }
            return unlocked;
        }
    }
}
