/*
 * Tests the seeded simplex noise and the constraint grid built from a world. Noise must repeat for
 * the same seed, differ for another seed, stay within -1 to 1 and vary across points. Constraints
 * must be positive on land cells and not positive on sea, whatever the elevation.
 */
extern alias unity;
using unity::WorldEvolution.Unity;
using Xunit;

namespace WorldEvolution.Tests.Unity;

public class Mapgen4NoiseTests
{
    [Fact]
    public void TheSameSeedGivesTheSameTerrainNoiseWithinRange()
    {
        var first = new Mapgen4SimplexNoise(new Mapgen4Random(187));
        var second = new Mapgen4SimplexNoise(new Mapgen4Random(187));
        var other = new Mapgen4SimplexNoise(new Mapgen4Random(188));
        // The points form a 20 by 20 grid: x runs from -3 in steps of 0.37 and y from -4 in steps
        // of 0.41.
        var points = Enumerable.Range(0, 400).Select(i => (x: i % 20 * 0.37 - 3, y: i / 20 * 0.41 - 4)).ToArray();

        var values = points.Select(p => first.Sample(p.x, p.y)).ToArray();

        Assert.Equal(values, points.Select(p => second.Sample(p.x, p.y)));
        Assert.NotEqual(values, points.Select(p => other.Sample(p.x, p.y)));
        Assert.All(values, value => Assert.InRange(value, -1.0, 1.0));
        // A spread above 0.5 rules out nearly flat output.
        Assert.True(values.Max() - values.Min() > 0.5);
    }

    [Fact]
    public void WorldConstraintsKeepTheWorldsLandAboveAndSeaBelowZero()
    {
        // Land (cells >= 0) sits at or under sea level here, so only the land/sea rule decides.
        var world = new WorldData { width = 3, height = 2, cells = new[] { 0, -1, 2, -1, 1, -1 }, elevation = new[] { 50, 60, 40, 20, 50, 55 } };
        // The 16 by 16 grid holds -1 everywhere, so it adds nothing toward land.
        var original = Enumerable.Repeat(-1f, 16 * 16).ToArray();

        // The out width and height are the world's 3 by 2, not 16, so there is one constraint per
        // world cell.
        var constraints = Mapgen4WorldConstraints.Create(world, original, 16, out int width, out int height);

        Assert.Equal((3, 2), (width, height));
        // Cells 0, 2 and 1 are land and come out positive; the -1 cells are sea.
        Assert.Equal(new[] { true, false, true, false, true, false }, constraints.Select(value => value > 0));
    }
}
