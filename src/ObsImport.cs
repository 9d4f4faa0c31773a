using System.Drawing;
using System.IO;
using System.Text.Json.Nodes;

namespace LumaCast;

/// <summary>
/// Reads an OBS scene collection (its JSON file, never written) into scenes on the 1280 x 720
/// canvas.
/// </summary>
public static class ObsImport
{
    static readonly string[] Captures = ["monitor_capture", "window_capture", "game_capture", "xcomposite_input", "pipewire-desktop-capture-source", "pipewire-window-capture-source"];

    public static ObsImportResult Read(string path, int baseWidth, int baseHeight)
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root || root["sources"] is not JsonArray list)
                throw new InvalidDataException("This file is not an OBS scene collection: it has no sources.");
            // OBS saves groups in a list of their own beside the sources.
            var sources = list.Concat(root["groups"] as JsonArray ?? []).Select(source => source!.AsObject()).ToList();
            var byUuid = new Dictionary<string, JsonObject>();
            var byName = new Dictionary<string, JsonObject>();
            foreach (var source in sources)
            {
                if (Text(source, "uuid") is { } uuid) byUuid[uuid] = source;
                byName[Text(source, "name") ?? ""] = source;
            }
            // Older exports carry no resolution, so the dialog asks for the canvas they were made on.
            var resolution = root["resolution"];
            double canvasWidth = resolution is null ? baseWidth : Number(resolution, "x", 0);
            double canvasHeight = resolution is null ? baseHeight : Number(resolution, "y", 0);
            if (canvasWidth <= 0 || canvasHeight <= 0) throw new InvalidDataException("The OBS canvas width and height must be above zero.");
            var warnings = new List<string>();

            // Adds the items of an OBS scene bottom first, placing an OBS canvas point p at
            // offset + scale * p; a nested scene comes in through the same call with its
            // transform composed onto the parent's.
            void AddItems(JsonObject scene, List<Layer> layers, double offsetX, double offsetY, double scaleX, double scaleY, bool visible, string sceneName)
            {
                foreach (var item in (scene["settings"]?["items"] as JsonArray ?? []).Select(item => item!.AsObject()))
                {
                    // OBS also copies a group's items into the scene that holds it, for older versions,
                    // and skips those copies when it loads; the group brings its items itself.
                    if (item["group_item_backup"]?.GetValue<bool>() == true) continue;
                    var name = Text(item, "name") ?? "";
                    var where = $"{sceneName} / {name}";
                    // Items keep the source's UUID even after the item is renamed; old exports only
                    // have the name.
                    var source = Text(item, "source_uuid") is { } uuid && byUuid.TryGetValue(uuid, out var found) ? found : byName.GetValueOrDefault(name);
                    if (source is null)
                    {
                        warnings.Add($"{where}: left out, its source is missing from the collection.");
                        continue;
                    }
                    if (new[] { "crop_left", "crop_right", "crop_top", "crop_bottom" }.Any(side => Number(item, side, 0) > 0))
                    {
                        warnings.Add($"{where}: left out, it is cropped and LumaCast layers have no crop.");
                        continue;
                    }
                    var id = Text(source, "id") ?? "";
                    var kind = id switch
                    {
                        "image_source" => "Image",
                        "scene" or "group" => "Scene",
                        _ when id.StartsWith("text_gdiplus") || id.StartsWith("text_ft2_source") => "Text",
                        _ when id.StartsWith("color_source") => "Color",
                        _ when Captures.Contains(id) => "Capture",
                        _ => null
                    };
                    // Only the type is named: the settings of a browser source can hold a token in
                    // its URL.
                    if (kind is null)
                    {
                        warnings.Add($"{where}: left out, {id} sources are not supported.");
                        continue;
                    }

                    var settings = source["settings"] as JsonObject ?? [];
                    // OBS keeps colours as 0xAABBGGRR; text from the FreeType source uses color1. A
                    // default colour is left out: white, or light grey for colour sources from v3 on.
                    var fallback = kind == "Color" && (Text(source, "versioned_id") ?? id) is not ("color_source" or "color_source_v2") ? 0xFFD1D1D1 : 0xFFFFFFFF;
                    var color = (uint?)(settings["color"] ?? settings["color1"])?.GetValue<long>() ?? fallback;
                    var layer = new Layer
                    {
                        Kind = kind,
                        Color = $"#{color & 255:X2}{color >> 8 & 255:X2}{color >> 16 & 255:X2}",
                        // A capture arrives hidden with no target: the user links it to a window
                        // on this PC again.
                        Visible = visible && kind != "Capture" && (item["visible"]?.GetValue<bool>() ?? true)
                    };
                    // Scenes and captures fill the canvas; the other sizes come from the source.
                    double width = canvasWidth, height = canvasHeight, fontSize = 0;
                    if (kind == "Image")
                    {
                        layer.Path = Text(settings, "file") ?? "";
                        try
                        {
                            using var image = Image.FromFile(layer.Path);
                            (width, height) = (image.Width, image.Height);
                        }
                        catch
                        {
                            warnings.Add($"{where}: left out, its image file could not be read.");
                            continue;
                        }
                    }
                    else if (kind == "Text")
                    {
                        layer.Text = Text(settings, "text") ?? "";
                        fontSize = Number(settings["font"], "size", 256);
                        // The GDI+ text source keeps its opacity from 0 to 100.
                        layer.Opacity = (float)(Number(settings, "opacity", 100) / 100);
                        // OBS measures the text when it draws it and saves no size, so the box is
                        // measured with the font the compositor draws it in. Drawn at another size,
                        // glyphs round to whole pixels and can take a few percent more: 5% to spare.
                        using var bitmap = new Bitmap(1, 1);
                        using var graphics = Graphics.FromImage(bitmap);
                        using var font = Compositor.TextFont((float)fontSize);
                        var size = graphics.MeasureString(layer.Text, font);
                        (width, height) = (Math.Max(1, size.Width * 1.05), Math.Max(1, size.Height * 1.05));
                    }
                    else if (kind == "Color")
                    {
                        (width, height) = (Number(settings, "width", canvasWidth), Number(settings, "height", canvasHeight));
                        layer.Opacity = (color >> 24) / 255f;
                    }

                    double itemScaleX = Math.Abs(Number(item["scale"], "x", 1)), itemScaleY = Math.Abs(Number(item["scale"], "y", 1));
                    // A bounding box replaces the scale: the source is stretched into it.
                    if (Number(item, "bounds_type", 0) > 0)
                        (itemScaleX, itemScaleY) = (Number(item["bounds"], "x", width) / width, Number(item["bounds"], "y", height) / height);
                    var align = (int)Number(item, "align", 5);
                    double boxWidth = width * itemScaleX, boxHeight = height * itemScaleY;
                    // The position is where the aligned point of the box sits: 1 left, 2 right,
                    // 4 top, 8 bottom, neither means centre.
                    var left = Number(item["pos"], "x", 0) - boxWidth * ((align & 1) != 0 ? 0 : (align & 2) != 0 ? 1 : 0.5);
                    var top = Number(item["pos"], "y", 0) - boxHeight * ((align & 4) != 0 ? 0 : (align & 8) != 0 ? 1 : 0.5);
                    if (kind == "Scene")
                    {
                        AddItems(source, layers, offsetX + scaleX * left, offsetY + scaleY * top, scaleX * itemScaleX, scaleY * itemScaleY, layer.Visible, sceneName);
                        continue;
                    }
                    // Store.Load sets aside a whole studio file that holds a value outside its
                    // limits, so each value is pulled into them here.
                    layer.X = Fit(offsetX + scaleX * left, -16384, 16384);
                    layer.Y = Fit(offsetY + scaleY * top, -16384, 16384);
                    layer.Width = Fit(scaleX * boxWidth, 1, 16384);
                    layer.Height = Fit(scaleY * boxHeight, 1, 16384);
                    if (kind == "Text") layer.FontSize = Fit(fontSize * itemScaleY * scaleY, 1, 240);
                    layers.Add(layer);
                }
            }

            var scenes = sources.Where(source => Text(source, "id") == "scene").ToList();
            // scene_order is the order of OBS's scene list; a scene missing from it goes last.
            var ordered = (root["scene_order"] as JsonArray ?? [])
                .Select(entry => scenes.FirstOrDefault(scene => Text(scene, "name") == Text(entry, "name")))
                .OfType<JsonObject>().Concat(scenes).Distinct()
                .Select(scene =>
                {
                    var layers = new List<Layer>();
                    AddItems(scene, layers, 0, 0, 1280 / canvasWidth, 720 / canvasHeight, true, Text(scene, "name") ?? "");
                    return new Scene { Name = "OBS / " + Text(scene, "name"), Layers = layers };
                }).ToList();
            return new ObsImportResult(ordered, warnings, ordered.Sum(scene => scene.Layers.Count));
        }
        catch (Exception failure) when (failure is not InvalidDataException)
        {
            throw new InvalidDataException("The OBS scene collection could not be read: " + failure.Message, failure);
        }
    }

    /// <summary>
    /// Copies each image into the profile folder under a name of its own, so the studio keeps
    /// working when OBS's files move or go.
    /// </summary>
    public static void CopyImages(ObsImportResult result)
    {
        Directory.CreateDirectory(Store.Root);
        // A file used twice, e.g. in a nested scene that is also imported on its own, is copied
        // once.
        var copies = new Dictionary<string, string>();
        foreach (var layer in result.Scenes.SelectMany(scene => scene.Layers).Where(layer => layer.Kind == "Image"))
        {
            if (!copies.TryGetValue(layer.Path, out var copy))
            {
                copy = Path.Combine(Store.Root, "obs-" + Guid.NewGuid().ToString("N") + Path.GetExtension(layer.Path));
                File.Copy(layer.Path, copy);
                copies[layer.Path] = copy;
            }
            layer.Path = copy;
        }
    }

    static string? Text(JsonNode? node, string key) => node?[key]?.GetValue<string>();

    static double Number(JsonNode? node, string key, double fallback) => node?[key]?.GetValue<double>() ?? fallback;

    static float Fit(double value, double low, double high) => (float)Math.Clamp(value, low, high);
}
