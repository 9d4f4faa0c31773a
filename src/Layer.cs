namespace LumaCast;

/// <summary>
/// One item of a scene, placed on the 1280 x 720 canvas. Path is the image file of an Image layer
/// and the capture target of a Capture layer.
/// </summary>
public sealed record Layer
{
    public string Kind { get; set; } = "Text";
    public string Text { get; set; } = "";
    public string Path { get; set; } = "None";
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; } = 400;
    public float Height { get; set; } = 100;
    public float FontSize { get; set; } = 36;
    public float Opacity { get; set; } = 1;
    public string Color { get; set; } = "#FFFFFF";
    public bool Visible { get; set; } = true;
}
