/*
 * Builds and samples an alias table, which turns a list of weights into constant-time weighted
 * picks. BuildAliasTable pairs weights below the average with weights above it, so each table
 * entry holds one or two outcomes and a split point. ChooseRandom uses one uniform value both to
 * pick an entry and to choose within it.
 */
using System;
using GGUtil.Containers;
using Unity.Collections;
using Unity.Mathematics;

namespace ValdaLia
{
    [Serializable]
    public struct Alias
    {
        public int index1;
        public int index2;
        /// <summary>
        /// index1 wins when the fractional part of the sampled slot is below value and index2
        /// otherwise; value 1 means index1 always wins.
        /// </summary>
        public float value;
        
        public Alias(int index1, int index2, float value)
        {
            this.index1 = index1;
            this.index2 = index2;
            this.value = value;
        }
    }

    public static class WeightedRandom
    {
        public static UnsafeNativeArray<Alias> BuildAliasTable(UnsafeNativeArray<float> probabilities, Allocator allocator)
        {
            var len = probabilities.Length;

            if (len == 0)
                return new UnsafeNativeArray<Alias>(0, allocator,
                    NativeArrayOptions.ClearMemory);

            var aliases = new UnsafeNativeArray<Alias>(len, allocator,
                NativeArrayOptions.ClearMemory);
            for (var i = 0; i < len; i += 1)
                aliases[i] = new Alias(i, 0, 1);

            var sum = 0f;
            for (var i = 0; i < len; i += 1)
                sum += probabilities[i];

            // Dividing by the average means the weights need not sum to one; each table entry
            // stands for one average's worth of weight.
            var avg = sum / len;

            var p = new UnsafeNativeArray<float>(probabilities.Length, Allocator.Temp, NativeArrayOptions.ClearMemory);
            p.CopyFrom(probabilities);

            var smaller = new UnsafeNativeList<int>(Allocator.Temp);
            var larger = new UnsafeNativeList<int>(Allocator.Temp);
            for (var i = 0; i < probabilities.Length; i += 1)
            {
                if (probabilities[i] >= avg)
                    larger.Add(i);
                else
                    smaller.Add(i);
            }

            var j = 0;
            for (; smaller.Length > 0 && larger.Length > 0; j += 1)
            {
                var small = smaller[smaller.Length - 1];
                smaller.Resize(smaller.Length - 1, NativeArrayOptions.ClearMemory);

                var large = larger[larger.Length - 1];
                larger.Resize(larger.Length - 1, NativeArrayOptions.ClearMemory);

                // The stored value is the small entry's weight over the average; with weights 0.1
                // and 0.9 that is 0.2.
                aliases[j] = new Alias(small, large, p[small] / avg);

                // The large weight gives up what filled this entry and is reclassified by what it
                // has left.
                p[large] = p[large] + p[small] - avg;

                if (p[large] < avg)
                    smaller.Add(large);
                else
                    larger.Add(large);
            }

            // The remaining indices hold about one average each, so they get value 1 and their
            // index2 is never reached.
            while (smaller.Length > 0)
            {
                var small = smaller[smaller.Length - 1];
                smaller.Resize(smaller.Length - 1, NativeArrayOptions.ClearMemory);

                aliases[j] = new Alias(small, aliases[j].index1, 1f);
                j += 1;
            }

            while (larger.Length > 0)
            {
                var large = larger[larger.Length - 1];
                larger.Resize(larger.Length - 1, NativeArrayOptions.ClearMemory);
                
                aliases[j] = new Alias(large, aliases[j].index1, 1);
                j += 1;
            }

            smaller.Dispose();
            larger.Dispose();
            p.Dispose();

            return aliases;
        }

        public static int ChooseRandom(UnsafeNativeArray<Alias> aliases, float r)
        {
            // The clamp keeps r = 1 on the last entry. With the 0.1 and 0.9 table, r = 0.3 scales
            // to 0.6: that is entry 0 with fraction 0.6, which is not below 0.2, so index 1 is
            // returned. Overall, index 0 comes out 0.5 * 0.2 = 10% of the time.
            r = math.min(r * aliases.Length, aliases.Length - 1);
            var i = (int)math.floor(r);

            return r - i < aliases[i].value ? aliases[i].index1 : aliases[i].index2;
        }
    }

}
