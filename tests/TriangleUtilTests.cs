/*
 * Checks that FlipTriangle reverses each triple for byte, ushort, uint and int indices.
 */
using Xunit;

public class TriangleUtilTests {

    [Fact]
    public void FlipsEachTriangleForEveryIndexType()
    {
        Assert.Equal(new[] { 2, 1, 0, 5, 4, 3 }, TriangleUtil.FlipTriangle(new byte[] { 0, 1, 2, 3, 4, 5 }));
        Assert.Equal(new[] { 9, 8, 7 }, TriangleUtil.FlipTriangle(new ushort[] { 7, 8, 9 }));
        Assert.Equal(new[] { 70000, 11, 10 }, TriangleUtil.FlipTriangle(new uint[] { 10, 11, 70000 }));
        // Five indices keep one whole triple, so 6 and 7 are dropped.
        Assert.Equal(new[] { 5, 4, 3 }, TriangleUtil.FlipTriangle(new[] { 3, 4, 5, 6, 7 }));
    }
}
