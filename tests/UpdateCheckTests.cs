/*
 * Runs Updates against a local HttpListener that serves whatever bytes the files dictionary holds
 * under each path, with Updates.Site and PublicKeyXml pointed at this server and a freshly
 * generated key. The constructor builds a one-entry zip; Manifest describes it and Publish stores
 * a manifest with its signature. The tests cover the accepted path plus forged, altered,
 * incomplete and corrupt updates, and Dispose restores both statics.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LumaCast.Tests;

public sealed class UpdateCheckTests : IDisposable
{
    readonly string folder = Checks.Folder();
    /// <summary>
    /// The original statics are captured before the constructor changes them, so Dispose can put
    /// them back.
    /// </summary>
    readonly string site = Updates.Site, publicKey = Updates.PublicKeyXml;
    readonly HttpListener server = new();
    readonly RSA key = RSA.Create(2048);
    readonly Dictionary<string, byte[]> files = new();
    readonly byte[] zip;

    public UpdateCheckTests()
    {
        // Binding port 0 makes the system choose a free loopback port, which is read and then
        // released for the HttpListener.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Serve();
        Updates.Site = $"http://127.0.0.1:{port}/";
        Updates.PublicKeyXml = key.ToXmlString(false);
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("LumaCast.exe").Open()))
            writer.Write("new build");
        zip = stream.ToArray();
        files["lumacast-9.9.9.zip"] = zip;
    }

    async Task Serve()
    {
        while (server.IsListening)
        {
            var context = await server.GetContextAsync();
            // The path without its leading slash is the dictionary key; an unknown name gets a
            // 404.
            var body = files.GetValueOrDefault(context.Request.Url!.AbsolutePath.TrimStart('/'));
            context.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// The size and lowercase SHA-256 match the zip exactly, so only the version differs between
    /// calls.
    /// </summary>
    byte[] Manifest(string version) => Encoding.UTF8.GetBytes("{\"lumacast\":{\"filename\":\"lumacast-9.9.9.zip\",\"version\":\"" + version
        + "\",\"bytes\":" + zip.Length + ",\"sha256\":\"" + Convert.ToHexStringLower(SHA256.HashData(zip)) + "\"}}");

    void Publish(byte[] manifest, RSA signer)
    {
        files["manifest.json"] = manifest;
        files["manifest.json.sig"] = signer.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    [Fact]
    public async Task NewerReleaseIsFoundDownloadedAndUnpacked()
    {
        // Version 9.9.9 must compare newer than the running build for CheckAsync to return it.
        Publish(Manifest("9.9.9"), key);
        var release = await Updates.CheckAsync(CancellationToken.None);
        Assert.Equal("9.9.9", release?.Version);
        var staged = await Updates.DownloadAsync(release!, CancellationToken.None);
        Assert.StartsWith(Path.Combine(Store.Root, "update"), staged);
        Assert.Equal("new build", File.ReadAllText(Path.Combine(staged, "LumaCast.exe")));
    }

    [Fact]
    public async Task ForgedChangedOrCorruptUpdatesAreRefused()
    {
        using var stranger = RSA.Create(2048);
        // A manifest signed by a different key fails VerifyManifest.
        Publish(Manifest("9.9.9"), stranger);
        await Assert.ThrowsAsync<InvalidDataException>(() => Updates.CheckAsync(CancellationToken.None));
        Publish(Manifest("9.9.9"), key);
        // The signature still covers the 9.9.9 text, so swapping in a 9.9.10 manifest fails
        // verification.
        files["manifest.json"] = Manifest("9.9.10");
        await Assert.ThrowsAsync<InvalidDataException>(() => Updates.CheckAsync(CancellationToken.None));
        // A signed entry that lacks a member is refused as not valid, not with a lookup error.
        Publish(Encoding.UTF8.GetBytes("{\"lumacast\":{\"filename\":\"lumacast-9.9.9.zip\",\"version\":\"9.9.9\",\"bytes\":1}}"), key);
        // The missing sha256 reads as an empty string of length 0, which Validate refuses.
        var missing = await Assert.ThrowsAsync<InvalidDataException>(() => Updates.CheckAsync(CancellationToken.None));
        Assert.Equal("The update list entry is not valid.", missing.Message);
        Publish(Manifest("9.9.9"), key);
        var release = await Updates.CheckAsync(CancellationToken.None);
        // Same length, one bit changed: only the SHA-256 can tell.
        var corrupt = (byte[])zip.Clone();
        // Flipping the lowest bit of the last byte keeps the length, so the size check passes and
        // the hash fails.
        corrupt[^1] ^= 1;
        files["lumacast-9.9.9.zip"] = corrupt;
        await Assert.ThrowsAsync<InvalidDataException>(() => Updates.DownloadAsync(release!, CancellationToken.None));
        // DownloadAsync must delete the mismatched zip before it throws.
        Assert.False(File.Exists(Path.Combine(Store.Root, "update", release!.FileName)));
    }

    public void Dispose()
    {
        Updates.Site = site;
        Updates.PublicKeyXml = publicKey;
        server.Close();
        key.Dispose();
    }
}
