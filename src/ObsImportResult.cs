using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LumaCast;

/// <summary>Result of importing an OBS config.</summary>
public sealed record ObsImportResult(List<Scene> Scenes, List<string> Warnings, int Layers);
