/*
 * Holds one editable scene, and Snapshot gives a copy whose layer list and layer records are
 * separate from the original's.
 */
namespace LumaCast;

public sealed class Scene{
 public string Name{get;set;}="New scene";
 public string Background{get;set;}="#101D29";
 public string Capture{get;set;}="None";
 public bool CaptureFill{get;set;}
 public List<Layer> Layers{get;set;}=new();
 public Scene Snapshot()=>new(){Name=Name,Background=Background,Capture=Capture,CaptureFill=CaptureFill,Layers=Layers.Select(l=>l with{}).ToList()};
 public override string ToString()=>Name;
}
