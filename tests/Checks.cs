using System.IO;
using Xunit;

// Store.Root is one static that each test points at a folder of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LumaCast.Tests;

static class Checks
{
    /// <summary>Turns a failed check of the app's own test code into an assertion naming it.</summary>
    public static readonly Action<bool, string> Assert = (passed, name) => Xunit.Assert.True(passed, name);

    /// <summary>A fresh folder for the test, with Store.Root pointed at a profile inside it.</summary>
    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "lumacast-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Store.Root = Path.Combine(folder, "profile");
        Directory.CreateDirectory(Store.Root);
        return folder;
    }

    /// <summary>The profile the self-test records with.</summary>
    public static Task<OutputProfile> Software() => Encoders.Probe(Rig.Detect(), "CPU compatibility", CancellationToken.None);
}
