using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace LumaCast;

public static class Updates
{
    public sealed record Release(string FileName, string Version, long Bytes, string Sha256);

    private static readonly HttpClient Http = new();

    // The SDK appends "+commit" to the stamped version, which is not part of the version itself.
    public static string VersionText { get; } = typeof(Updates).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    // The update site's address; settable so a test can point it at a server on 127.0.0.1.
    public static string Site { get; set; } = "https://lumacast.invalid/updates/";

    // Only the public half ships; the private key that signs the manifest is not in the repo.
    public static string PublicKeyXml { get; set; } = "<RSAKeyValue><Modulus>u1GkiXgxpGMMn3Ww3DZz+xMGmlknGvq9HxAnKB433ZKXf2+g6NDD6lZ6hmzspr9eAZ+q6yPP5Q0huarHnUnTa2tX+T6nReCnImiHsjtmuoC/Tf9CxR6cCKHXcBxh5n0HL7Wtxf2zNXe+oxLKxWO/edl/o4rCDMIuYoAEb+thNRh/KmB1sO24nMPU+xu+zaWQ5R229GZzvx7OUG5vaWj6Ijwil0ZLtvmTMmij2mPeKps+NPpzo/EkTQR7UN5yFt9EtTrFrDtfuWJOjuC297/XuyEdY3Y+pmgX3vVjcgWKG4rLRPSPnPPxYAO9tRlAPUj3JxEM4gOeU6UcMcwWes62lQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private static string Staging => Path.Combine(Store.Root, "update");

    /// <summary>The manifest lists several products; only the "lumacast" entry concerns this app.</summary>
    public static Release? ParseManifest(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("lumacast", out var entry)) return null;
        // A missing text reads as empty and a missing size as 0, which Validate refuses.
        string Text(string name) => entry.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
        return new(Text("filename"), Text("version"), entry.TryGetProperty("bytes", out var bytes) ? bytes.GetInt64() : 0, Text("sha256"));
    }

    public static void Validate(Release release)
    {
        var name = release.FileName;
        // The name becomes a path under the staging folder, so directory parts could write elsewhere.
        if (name.IndexOfAny(['/', '\\', ':']) >= 0 || name.Contains("..") || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            || !Version.TryParse(release.Version, out _) || release.Bytes <= 0
            || release.Sha256.Length != 64 || !release.Sha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("The update list entry is not valid.");
    }

    public static void VerifyManifest(byte[] manifest, byte[] signature, string publicKeyXml)
    {
        using var rsa = RSA.Create();
        rsa.FromXmlString(publicKeyXml);
        if (!rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("The update list is not signed by LumaCast.");
    }

    public static async Task<Release?> CheckAsync(CancellationToken token)
    {
        var manifest = await Http.GetByteArrayAsync(Site + "manifest.json", token);
        var signature = await Http.GetByteArrayAsync(Site + "manifest.json.sig", token);
        // The signature is checked before parsing, so nothing from an unsigned list is trusted.
        VerifyManifest(manifest, signature, PublicKeyXml);
        var release = ParseManifest(manifest);
        if (release is null) return null;
        Validate(release);
        return Version.Parse(release.Version) > Version.Parse(VersionText) ? release : null;
    }

    public static async Task<string> DownloadAsync(Release release, CancellationToken token)
    {
        Directory.CreateDirectory(Staging);
        var zip = Path.Combine(Staging, release.FileName);
        await using (var download = await Http.GetStreamAsync(Site + release.FileName, token))
        await using (var file = File.Create(zip))
            await download.CopyToAsync(file, token);
        bool matches;
        await using (var file = File.OpenRead(zip))
            matches = file.Length == release.Bytes
                && Convert.ToHexString(await SHA256.HashDataAsync(file, token)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
        if (!matches)
        {
            File.Delete(zip);
            throw new InvalidDataException("The downloaded update does not match the update list.");
        }
        var staged = Path.Combine(Staging, release.Version);
        // A folder left by an earlier attempt is replaced, so no stale file gets installed.
        if (Directory.Exists(staged)) Directory.Delete(staged, true);
        ZipFile.ExtractToDirectory(zip, staged);
        return staged;
    }

    public static async Task InstallAsync(Release release, string staged)
    {
        var exe = Path.Combine(staged, "LumaCast.exe");
        var report = Path.Combine(Path.GetTempPath(), "lumacast-probe-" + Guid.NewGuid().ToString("N") + ".json");
        // The staged copy must start and report the offered version before it may replace this install.
        using (var probe = Process.Start(new ProcessStartInfo(exe, ["--update-probe", report]) { UseShellExecute = false })!)
        using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
            await probe.WaitForExitAsync(timeout.Token);
        var reported = await File.ReadAllBytesAsync(report);
        File.Delete(report);
        using (var json = JsonDocument.Parse(reported))
            if (json.RootElement.GetProperty("version").GetString() != release.Version)
                throw new InvalidDataException("The downloaded update did not start as version " + release.Version + ".");
        Process.Start(new ProcessStartInfo(exe, ["--apply-update", AppContext.BaseDirectory]) { UseShellExecute = false })?.Dispose();
    }

    /// <summary>Runs in the staged copy and copies it over the install in folder.</summary>
    public static Task Apply(string folder, bool test) => Task.Run(() =>
    {
        // A mutex belongs to the thread that takes it, so the wait and the release stay on this
        // one pool thread. The test installs into a scratch folder, with no editor to wait for.
        using (var editor = new Mutex(false, "LumaCast-" + Environment.UserName))
        {
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (!test)
            {
                bool taken;
                try { taken = editor.WaitOne(TimeSpan.FromSeconds(1)); }
                // The editor never releases its mutex, so its exit abandons it, which hands it over too.
                catch (AbandonedMutexException) { taken = true; }
                if (taken) { editor.ReleaseMutex(); break; }
                if (DateTime.UtcNow > deadline) throw new TimeoutException("LumaCast did not close, so the update was not applied.");
            }
        }
        CopyFiles(AppContext.BaseDirectory, folder);
        if (!test) Process.Start(new ProcessStartInfo(Path.Combine(folder, "LumaCast.exe")) { UseShellExecute = false })?.Dispose();
    });

    /// <summary>Copies every file under source into folder, the same relative path each.</summary>
    internal static void CopyFiles(string source, string folder)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Windows lets a file in use be renamed but not overwritten, so the old one moves aside
            // and CleanupOld removes it at the next start.
            if (File.Exists(target)) File.Move(target, target + ".old", true);
            File.Copy(file, target);
        }
    }

    public static void CleanupOld()
    {
        // A file still held by an exiting process stays until a later start.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.old", SearchOption.AllDirectories))
            try { File.Delete(file); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        if (!Directory.Exists(Staging)) return;
        foreach (var file in Directory.GetFiles(Staging, "*", SearchOption.AllDirectories))
            try { File.Delete(file); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        try { Directory.Delete(Staging, true); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
