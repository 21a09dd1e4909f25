using UnityEngine;
using Xunit;

// The mods keep process-wide state, as in the game: the host loads them once for the whole run,
// and the tests of this one collection run one at a time.
[CollectionDefinition("mods")]
public sealed class ModsCollection : ICollectionFixture<LoadedMods>
{
}

public sealed class LoadedMods
{
    public LoadedMods()
    {
        Host.LoadMods();
    }
}

public static class Near
{
    public static void Equal(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.x, actual.x, 3);
        Assert.Equal(expected.y, actual.y, 3);
        Assert.Equal(expected.z, actual.z, 3);
    }
}
