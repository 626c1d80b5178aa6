/*
 * Reverses the winding of a triangle index list by swapping the first and third index of each
 * triple, so 0,1,2,3,4,5 becomes 2,1,0,5,4,3. The byte, ushort and uint overloads cast to int and
 * pass to the int version.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public static class TriangleUtil {

    public static IEnumerable<int> FlipTriangle(IEnumerable<byte> src) {
        return FlipTriangle(src.Select(x => (int)x));
    }
    public static IEnumerable<int> FlipTriangle(IEnumerable<ushort> src) {
        return FlipTriangle(src.Select(x => (int)x));
    }
    public static IEnumerable<int> FlipTriangle(IEnumerable<uint> src) {
        return FlipTriangle(src.Select(x => (int)x));
    }

    public static IEnumerable<int> FlipTriangle(IEnumerable<int> src) {
        // Runs lazily, and one or two trailing indices that don't form a full triple are dropped.
        IEnumerator<int> it = src.GetEnumerator();
        while(true) {
            if(!it.MoveNext()) yield break;

            int i0 = it.Current;

            if(!it.MoveNext()) yield break;

            int i1 = it.Current;

            if(!it.MoveNext()) yield break;

            int i2 = it.Current;

            yield return i2;

            yield return i1;

            yield return i0;
        }
    }
}
