/*
 * Checks that ObsImport.Read turns an OBS scene collection file into the app's scenes and layers,
 * and that a broken file fails as InvalidDataException. Each test first calls Checks.Folder for a
 * fresh temporary folder with Store.Root pointed inside it, then writes its collection there. The
 * group test also writes a real image, checks the layers' kinds, colors, positions, visibility and
 * opacity, and then renders each text layer through Compositor.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using Xunit;

namespace LumaCast.Tests;

public class ImportTests
{
    /// <summary>
    /// Delegates to FeatureTests.Import; Checks.Assert turns each failed check into an xUnit
    /// assertion that carries the check's name.
    /// </summary>
    [Fact]
    public void ObsCollectionImports() => FeatureTests.Import(Checks.Folder(), Checks.Assert);

    // A file that can't be read reaches the dialog as a message.
    [Fact]
    public void UnreadableCollectionIsInvalidData()
    {
        var path = Path.Combine(Checks.Folder(), "collection.json");
        // The JSON stops right after the opening bracket of the sources array, so it cannot be
        // parsed at all.
        File.WriteAllText(path, "{\"sources\":[");

        // Assert.Throws requires the exact type, so a parser exception escaping unchanged would
        // fail this test.
        Assert.Throws<InvalidDataException>(() => ObsImport.Read(path, 1920, 1080));
    }

    // The shape OBS saves: groups in their own list with copies of their items in the scene,
    // versioned ids, and settings left out where they hold the default.
    [Fact]
    public void GroupsTextAndDefaultsImportAsObsShowsThem()
    {
        var folder = Checks.Folder();
        var image = Path.Combine(folder, "logo.png");
        // A real 100x100 PNG is saved so the Logo source points at a file that exists.
        using (var bitmap = new Bitmap(100, 100)) bitmap.Save(image);
        var collection = Path.Combine(folder, "collection.json");
        // JsonSerializer.Serialize turns the path into a quoted JSON string with its backslashes
        // escaped, so the placeholder is replaced together with its quotes.
        File.WriteAllText(collection, """
{
  "name":"Stream",
  "scene_order":[{"name":"Gameplay"}],
  "sources":[
    {"name":"Backdrop","uuid":"bd","id":"color_source","versioned_id":"color_source_v3","settings":{"width":1920,"height":1080}},
    {"name":"Tint","uuid":"ti","id":"color_source","versioned_id":"color_source_v3","settings":{"color":4278190335,"width":300,"height":90}},
    {"name":"Logo","uuid":"lo","id":"image_source","versioned_id":"image_source","settings":{"file":"__IMAGE__"}},
    {"name":"Handle","uuid":"ha","id":"text_gdiplus","versioned_id":"text_gdiplus_v3","settings":{"text":"@lumacast","font":{"face":"Segoe UI","size":48},"opacity":40}},
    {"name":"Break","uuid":"br","id":"text_gdiplus","versioned_id":"text_gdiplus_v3","settings":{"text":"BE RIGHT BACK","font":{"face":"Segoe UI","size":120}}},
    {"name":"Gameplay","uuid":"ga","id":"scene","versioned_id":"scene","settings":{"items":[
      {"name":"Backdrop","source_uuid":"bd","visible":true,"pos":{"x":0,"y":0},"scale":{"x":1,"y":1},"align":5},
      {"name":"Frame","source_uuid":"fr","visible":true,"pos":{"x":300,"y":150},"scale":{"x":1,"y":1},"align":5},
      {"name":"Tint","source_uuid":"ti","visible":true,"pos":{"x":330,"y":180},"scale":{"x":1,"y":1},"align":5,"group_item_backup":true},
      {"name":"Socials","source_uuid":"so","visible":false,"pos":{"x":60,"y":900},"scale":{"x":1,"y":1},"align":5},
      {"name":"Logo","source_uuid":"lo","visible":true,"pos":{"x":60,"y":900},"scale":{"x":1,"y":1},"align":5,"group_item_backup":true},
      {"name":"Handle","source_uuid":"ha","visible":true,"pos":{"x":180,"y":900},"scale":{"x":1,"y":1},"align":5,"group_item_backup":true},
      {"name":"Break","source_uuid":"br","visible":true,"pos":{"x":300,"y":450},"scale":{"x":1,"y":1},"align":5}
    ]}}
  ],
  "groups":[
    {"name":"Frame","uuid":"fr","id":"group","versioned_id":"group","settings":{"cx":360,"cy":120,"items":[
      {"name":"Tint","source_uuid":"ti","visible":true,"pos":{"x":30,"y":30},"scale":{"x":1,"y":1},"align":5}]}},
    {"name":"Socials","uuid":"so","id":"group","versioned_id":"group","settings":{"cx":420,"cy":100,"items":[
      {"name":"Logo","source_uuid":"lo","visible":true,"pos":{"x":0,"y":0},"scale":{"x":1,"y":1},"align":5},
      {"name":"Handle","source_uuid":"ha","visible":true,"pos":{"x":120,"y":0},"scale":{"x":1,"y":1},"align":5}]}}
  ]
}
""".Replace("\"__IMAGE__\"", JsonSerializer.Serialize(image)));

        var result = ObsImport.Read(collection, 1920, 1080);
        Assert.Empty(result.Warnings);
        // Single also requires that exactly one scene comes out of the one-entry scene_order.
        var layers = result.Scenes.Single().Layers;
        // Each group item once: the copies OBS keeps in the scene are skipped.
        Assert.Equal(["Color", "Color", "Image", "Text", "Text"], layers.Select(layer => layer.Kind));
        // Backdrop stores no color, so its expected #D1D1D1 is the imported default; Tint's stored
        // color is expected as #FF0000.
        Assert.Equal(["#D1D1D1", "#FF0000"], layers.Take(2).Select(layer => layer.Color));
        // Tint sits at 30,30 in the group at 300,150: 330,180, which is 220,120 on the canvas.
        Assert.True(layers[1].Visible && layers[1].X == 220 && layers[1].Y == 120);
        // Logo and Handle belong to Socials, whose scene item is hidden, so they import hidden
        // even though their own group items are visible; Break stays visible.
        Assert.True(!layers[2].Visible && !layers[3].Visible && layers[4].Visible);
        // Handle's opacity of 40 becomes 0.4, a 0 to 100 value scaled to 0 to 1.
        Assert.Equal(0.4f, layers[3].Opacity);

        // Each text draws in its box as it does with room to spare: whole and on one line.
        using var compositor = new Compositor();
        // Renders one layer alone in a new scene; the with copy forces it visible, since Handle is
        // hidden and would otherwise draw nothing.
        byte[] Draw(Layer layer)
        {
            using var frame = compositor.Render(new Scene { Layers = [layer with { Visible = true }] }, 1280, 720);
            return Compositor.Pixels(frame);
        }
        // A text box that is too small would wrap or clip the text, so the pixels would differ
        // from a render in a box as large as the whole frame.
        foreach (var text in layers.Where(layer => layer.Kind == "Text"))
            Assert.True(Draw(text).SequenceEqual(Draw(text with { Width = 1280, Height = 720 })), text.Text + " is cut off");
    }
}
