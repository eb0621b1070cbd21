extern alias unity;
using UnityEngine;
using Game = unity::WorldEvolution.Unity;
using Xunit;

namespace WorldEvolution.Tests.Unity;

public class WallpaperWorldPublisherTests
{
    [Fact]
    public void PublishedWorldReadsBackAsTheWallpaperInstanceReadsIt()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("we-wallpaper-").FullName, "session", "wallpaper-world.json");
        using (var publisher = new Game.WallpaperWorldPublisher(path))
        {
            var sequence = publisher.Enqueue(new Game.WorldData { worldId = "w", width = 2, height = 1, cells = [3, -1], year = 12 }, 4, 0.5f);
            Assert.True(SpinWait.SpinUntil(() => publisher.PublishedSequence >= sequence, 10000));
            Assert.Null(publisher.TakeError());
        }

        var world = JsonUtility.FromJson<Game.WorldData>(File.ReadAllText(path));

        Assert.Equal([3, -1], world.cells);
        Assert.Equal(12, world.year);
        Assert.Equal(4, world.presentationSpeed);
    }
}
