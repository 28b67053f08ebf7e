/*
 * Generates index sequences. Permute lists every ordering of 0..len−1, and PermuteAll lists every
 * length-len sequence over 0..max. Each result is a fresh copy, so later swaps do not alter stored
 * arrays.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLRIZO.Tools
{
    public static class Permutator
    {
        private static void swap(int[] p, int a, int b)
        {
            int tmp = p[a];
            p[a] = p[b];
            p[b] = tmp;
        }

        /// <summary>
        /// Swaps p[i] with each p[j], recurses, then swaps back so the next j sees the original
        /// order. Example: len 3 gives [0,1,2], [0,2,1], [1,0,2], [1,2,0], [2,1,0], [2,0,1].
        /// </summary>
        private static void perm(List<int[]> permutes, int[] p, int i, int n)
        {
            int j = 0;
            if (i == n)
            {
                permutes.Add(p.Select(a => { return a; }).ToArray());
                return;
            }

            j = i;
            for (; j <= n; j++)
            {
                swap(p, i, j);
                perm(permutes, p, i + 1, n);
                swap(p, i, j);
            }
        }


        /// <summary>
        /// Records a copy only once the last position is set, so there are max^length results.
        /// Example: length 2 with max 2 gives [0,0], [0,1], [1,0], [1,1].
        /// </summary>
        private static void permAll(List<int[]> permutes, int[] permute, int pos, int max)
        {
            if (pos >= permute.Length)
                return;

            for (int i = 0; i < max; i++)
            {
                permute[pos] = i;
                if (pos == permute.Length - 1)
                {
                    permutes.Add(permute.Select(a => a).ToArray());
                }
                permAll(permutes, permute, pos + 1, max);
            }
        }

        public static List<int[]> PermuteAll(int len, int max)
        {
            List<int[]> perm = new List<int[]>();
            int[] p = new int[len];
            // Passes max + 1 so values run from 0 to max inclusive. A len of 0 gives an empty
            // list.
            permAll(perm, p, 0, max + 1);
            return perm;
        }

        public static List<int[]> Permute(int len)
        {
            List<int[]> perm = new List<int[]>();

            int[] p = new int[len];
            for (int i = 0; i < len; i++)
            {
                p[i] = i;
            }
            // A len of 0 passes n = −1, and the result is an empty list.
            Permutator.perm(perm, p, 0, len - 1);

            return perm;
        }

    }
}
