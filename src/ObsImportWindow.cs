/*
 * Shows a window that reads a scene collection file from the given path, lists its scenes as
 * checkboxes and hands back the checked ones. The constructor builds the whole layout in code and
 * wires two handlers around the local Read function. Read runs once immediately and again each
 * time Read collection is clicked. Read and the import handler share the loaded collection and the
 * checkbox list through closures. The import handler fills Result and sets DialogResult, so a
 * caller should read Result only after a true dialog result.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LumaCast;

public sealed class ObsImportWindow : Window
{
    /// <summary>
    /// Stays null until the import button succeeds, so a window that is closed without importing
    /// leaves it null.
    /// </summary>
    public ObsImportResult? Result { get; private set; }

    public ObsImportWindow(string path)
    {
        Title = "LumaCast / Import OBS scenes";
        Width = 720;
        Height = 730;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(20, 28, 41));
        Foreground = Brushes.White;

        var grid = new Grid { Margin = new Thickness(24) };
        Content = grid;
        // Rows in order: heading, canvas controls, a fixed 180-pixel scrolling scene list, the
        // warnings box taking the remaining height, and the import button.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(180), new GridLength(1, GridUnitType.Star), GridLength.Auto })
            grid.RowDefinitions.Add(new RowDefinition { Height = height });

        var heading = new TextBlock { Text = "Bring your scenes along.", FontSize = 24, Margin = new Thickness(0, 0, 0, 16) };
        grid.Children.Add(heading);
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        Grid.SetRow(controls, 1);
        grid.Children.Add(controls);
        controls.Children.Add(new TextBlock { Text = "Older export canvas:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        // These two values are parsed on every Read and passed to ObsImport.Read as the base
        // canvas width and height; the defaults are 1920 by 1080.
        var widthBox = new TextBox { Text = "1920", Width = 70 };
        var heightBox = new TextBox { Text = "1080", Width = 70, Margin = new Thickness(8, 0, 8, 0) };
        controls.Children.Add(widthBox);
        controls.Children.Add(heightBox);
        var read = new Button { Content = "Read collection" };
        controls.Children.Add(read);

        var selection = new StackPanel();
        var scroll = new ScrollViewer { Content = selection, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 2);
        grid.Children.Add(scroll);

        var warnings = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 12, 0, 12)
        };
        Grid.SetRow(warnings, 3);
        grid.Children.Add(warnings);

        var import = new Button
        {
            Content = "Add selected scenes",
            Background = new SolidColorBrush(Color.FromRgb(169, 229, 200)),
            Foreground = Brushes.Black
        };
        Grid.SetRow(import, 4);
        grid.Children.Add(import);

        ObsImportResult? loaded = null;
        var choices = new List<CheckBox>();

        // Import is disabled first and re-enabled only at the end of a successful read, so any
        // failure leaves it off with the exception message shown in the warnings box.
        void Read()
        {
            import.IsEnabled = false;
            selection.Children.Clear();
            choices.Clear();
            try
            {
                // Non-numeric input in either box is turned into an exception so that it reaches
                // the same catch and message path as a bad file.
                if (!int.TryParse(widthBox.Text, out var baseWidth) || !int.TryParse(heightBox.Text, out var baseHeight))
                    throw new InvalidDataException("Enter the OBS base canvas width and height.");
                loaded = ObsImport.Read(path, baseWidth, baseHeight);
                foreach (var scene in loaded.Scenes)
                {
                    // Every scene starts checked, and Tag carries the Scene object that the import
                    // handler casts back.
                    var item = new CheckBox
                    {
                        Content = $"{scene.Name} / {scene.Layers.Count} layers",
                        IsChecked = true,
                        Tag = scene
                    };
                    choices.Add(item);
                    selection.Children.Add(item);
                }
                warnings.Text = "Existing LumaCast scenes are kept. Capture layers are disabled until you choose their sources. Review the imported layout before recording or streaming.\n\n" +
                    (loaded.Warnings.Count == 0 ? "All source types in this collection are supported." : string.Join("\n", loaded.Warnings));
                import.IsEnabled = true;
            }
            catch (Exception failure)
            {
                warnings.Text = failure.Message;
            }
        }

        read.Click += (_, _) => Read();
        import.Click += (_, _) =>
        {
            // For two checked scenes with 3 and 5 layers, the layer total passed below is 8.
            var chosen = choices.Where(c => c.IsChecked == true).Select(c => (Scene)c.Tag).ToList();
            // loaded stays null if every read so far has failed, and an empty choice covers the
            // user unchecking everything.
            if (loaded is null || chosen.Count == 0)
            {
                warnings.Text = "Select at least one scene.";
                return;
            }
            Result = new ObsImportResult(chosen, loaded.Warnings, chosen.Sum(s => s.Layers.Count));
            // Setting DialogResult closes the window; WPF allows this only when the window was
            // opened with ShowDialog.
            DialogResult = true;
        };
        // Reads once at construction so the scene list is filled when the window first appears.
        Read();
    }
}
