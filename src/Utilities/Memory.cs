/*
 * Swaps two int variables in place through ref parameters.
 */
using System;

namespace GURU2.Utilities
{
    public class Memory
    {
        public static void Swap(ref int A, ref int B)
        {
            int temp = A;
            A = B;
            B = temp;
        }
    }
}
