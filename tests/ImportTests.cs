using System.IO;
using Xunit;

namespace LumaCast.Tests;

public class ImportTests
{
    [Fact]
    public void ObsCollectionImports() => FeatureTests.Import(Checks.Folder(), Checks.Assert);

    // A file that can't be read reaches the dialog as a message.
    [Fact]
    public void UnreadableCollectionIsInvalidData()
    {
        var path = Path.Combine(Checks.Folder(), "collection.json");
        File.WriteAllText(path, "{\"sources\":[");

        Assert.Throws<InvalidDataException>(() => ObsImport.Read(path, 1920, 1080));
    }
}
