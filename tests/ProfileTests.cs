/*
 * Checks Store's saving and loading of StudioSettings under the per-test Store.Root. A round trip
 * must serialize identically, an unreadable studio.json is set aside with a warning and replaced
 * by the starter scenes, and an older file gains current defaults while keeping the values it had.
 */
using System.IO;
using System.Text.Json;
using Xunit;

namespace LumaCast.Tests;

public class ProfileTests
{
    [Fact]
    public void SaveAndLoadKeepTheStudio()
    {
        Checks.Folder();
        var settings = new StudioSettings { ActiveScene = 2, Microphone = true, MicVolume = 0.5f, Quality = "1080p", HotkeyScenes = "Shift+Alt" };
        settings.Scenes[0].Layers[1].Text = "Back in five";
        settings.Scenes.Add(new Scene { Name = "Chat", Capture = "App:game|Main|Game", Layers = [new Layer { Kind = "Color", Color = "#FF0000", Opacity = 0.5f }] });
        Store.Save(settings);

        var loaded = Store.Load();
        // Comparing the serialized JSON covers every public property, the added scene included,
        // without needing an Equals.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void UnreadableFileIsSetAsideForStarterScenes()
    {
        Checks.Folder();
        // This JSON parses, but the test expects a layer with null Text to count as unreadable.
        File.WriteAllText(Path.Combine(Store.Root, "studio.json"), "{\"Scenes\":[{\"Name\":\"A\",\"Layers\":[{\"Text\":null}]}]}");

        var loaded = Store.Load();

        Assert.Equal(["Starting soon", "Gameplay", "Be right back"], loaded.Scenes.Select(scene => scene.Name));
        Assert.NotNull(Store.LoadWarning);
        // Exactly one copy renamed with the .invalid- suffix must be left beside it.
        Assert.Single(Directory.GetFiles(Store.Root, "studio.json.invalid-*"));
    }

    [Fact]
    public void OlderLowImpactFileLoadsWithNewDefaults()
    {
        var folder = Checks.Folder();
        File.WriteAllText(Path.Combine(Store.Root, "studio.json"), JsonSerializer.Serialize(new
        {
            EncoderMode = "Low impact",
            OutputFolder = folder,
            Scenes = new[] { new { Name = "A", Capture = "Window:Game", Layers = Array.Empty<object>() } }
        }));

        var loaded = Store.Load();

        // The file holds EncoderMode "Low impact" and no Quality; loading must give Auto and 360p
        // while the capture and the output folder survive.
        Assert.Equal(("Auto", "360p", "Window:Game", folder), (loaded.EncoderMode, loaded.Quality, loaded.Scenes[0].Capture, loaded.OutputFolder));
        // A setting absent from the file takes the default of a new StudioSettings.
        Assert.Equal(new StudioSettings().HotkeySaveClip, loaded.HotkeySaveClip);
    }
}
