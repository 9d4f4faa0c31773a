/*
 * Keeps a rolling replay on disk: a recorder writes numbered MKV parts plus one CSV manifest per
 * generation, with names handed out by NextGeneration, and Read stitches all manifests into one
 * timeline. Prune drops parts older than the window. SaveAsync copies the window's parts into a
 * private folder while holding the shared lock, then runs FFmpeg outside the lock to stream-copy
 * them into an MP4. The gate lock guards the directory and generation state, and the saving
 * semaphore allows one save at a time.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace LumaCast;

public sealed class ReplayBuffer:IDisposable{
 private readonly object gate=new();
 private readonly SemaphoreSlim saving=new(1,1);
 private readonly int seconds;
 readonly string directory;
 bool disposed;
 int generation;
 string? generationProfile;
 public string DirectoryPath=>directory;
 /// <summary>
 /// Span from the first listed start to the last listed end, capped at the window; with a 30-second
 /// window and segments spanning 12 to 50, it reports 30.
 /// </summary>
 public double AvailableSeconds{get{lock(gate){var s=Read();return s.Count==0?0:Math.Min(seconds,s[^1].End-s[0].Start);}}}
 /// <summary>
 /// Any length other than 60 becomes 30, and each buffer gets its own random folder so instances
 /// don't share files.
 /// </summary>
 public ReplayBuffer(int seconds){this.seconds=seconds==60?60:30;directory=Path.Combine(Store.Root,"replay",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);}
 internal (string manifest,string pattern) NextGeneration(string profileLabel){
  lock(gate){
   // Never concatenate recorders with different pixel/time bases: a SavePending can
   // begin immediately after the previous generation closes, but before a new live
   // profile exists. Empty the replay directory before opening the new MKVs.
   if(generationProfile!=null&&generationProfile!=profileLabel)
    foreach(var p in Directory.EnumerateFiles(directory,"part-*.mkv").Concat(Directory.EnumerateFiles(directory,"segments*.csv")).ToList())TryDelete(p);
   generationProfile=profileLabel;
   generation++;
   // The %06d is left for the recorder to fill with a six-digit index, giving names such as
   // part-002-000015.mkv, which Read's name filter accepts.
   return(Path.Combine(directory,$"segments-{generation:000}.csv"),Path.Combine(directory,$"part-{generation:000}-%06d.mkv"));
  }
 }
 /// <summary>
 /// Removes each replay folder under the store that it can, including folders of other buffers, and
 /// skips folders that are locked or denied.
 /// </summary>
 internal static void RemoveLeftovers(){string d=Path.Combine(Store.Root,"replay");if(!Directory.Exists(d))return;foreach(var p in Directory.EnumerateDirectories(d))try{Directory.Delete(p,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
 sealed record Segment(string Name,double Start,double End);
 [SuppressMessage("Design","CA1031:Do not catch general exception types")]
 List<Segment> Read(){
  var result=new List<Segment>();var offset=0.0;
  // Manifests are read in ordinal name order, so zero-padded generations come in generation order;
  // the share flags let the recorder keep writing or deleting while this reads.
  foreach(var m in Directory.EnumerateFiles(directory,"segments*.csv").OrderBy(x=>x,StringComparer.Ordinal))try{using(var f=new FileStream(m,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(var r=new StreamReader(f)){
    // Each FFmpeg generation resets PTS. These relative manifests are rebased into
    // one live timeline in manifest order; no absolute wall clocks cross sessions.
    var inner=offset;while(r.ReadLine()is string l){var c=l.Split(',');
    // A row needs three fields, an accepted part name and an end after its start; other rows are
    // skipped. Example: if generation 001 ends at 12.0, a row 0,2 in generation 002 becomes 12 to
    // 14.
    if(c.Length==3&&Regex.IsMatch(c[0].Trim('"'),"^part-(\\d{3}-)?\\d{6,}\\.mkv$")&&double.TryParse(c[1],NumberStyles.Float,CultureInfo.InvariantCulture,out var a)&&double.TryParse(c[2],NumberStyles.Float,CultureInfo.InvariantCulture,out var b)&&b>a){result.Add(new(c[0].Trim('"'),offset+a,offset+b));inner=offset+b;}}
    offset=inner;
   }}catch(IOException){}
  return result;
 }
 /// <summary>
 /// Needs two segments. The cutoff keeps four seconds beyond the window: with 30 seconds and a last
 /// end of 100, parts ending before 66 go. Parts whose names sort before the first listed name are
 /// removed too. An older manifest is deleted once no part of its generation remains, and [9..]
 /// strips "segments-" to get the generation digits.
 /// </summary>
 public void Prune(){lock(gate){var s=Read();if(s.Count<2)return;var cutoff=s[^1].End-seconds-4;foreach(var x in s.Where(s=>s.End<cutoff))TryDelete(Path.Combine(directory,x.Name));var first=s[0].Name;foreach(var p in Directory.EnumerateFiles(directory,"part-*.mkv"))if(string.CompareOrdinal(Path.GetFileName(p),first)<0)TryDelete(p);var live=$"segments-{generation:000}.csv";foreach(var m in Directory.EnumerateFiles(directory,"segments-*.csv").ToList())if(Path.GetFileName(m)!=live&&!Directory.EnumerateFiles(directory,"part-"+Path.GetFileNameWithoutExtension(m)[9..]+"-*.mkv").Any())TryDelete(m);}}

 public async Task<string> SaveAsync(string outputFolder,CancellationToken token=default){
  // A zero timeout makes a second concurrent save fail at once instead of waiting.
  if(!await saving.WaitAsync(0,token)) throw new InvalidOperationException("A clip is already being saved.");
  string? temp=null,work=null;
  try{
    lock(gate){
      if(disposed)throw new InvalidOperationException("Replay buffer is stopped.");
      var s=Read();if(s.Count==0)throw new InvalidOperationException("The buffer needs at least two seconds before saving a clip.");
      var end=s[^1].End;var inWindow=s.Where(s=>s.End>end-seconds&&File.Exists(Path.Combine(directory,s.Name))).ToList();
      if(inWindow.Count==0)throw new InvalidOperationException("The replay buffer is still warming up.");
      work=Path.Combine(directory,"save-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);
      var c=new StringBuilder("ffconcat version 1.0\n");
      // Segments are copied under the lock so pruning cannot delete them while FFmpeg reads.
      // Each part is placed by its listed length, so the joins leave no gap.
      foreach(var x in inWindow){File.Copy(Path.Combine(directory,x.Name),Path.Combine(work,x.Name));c.Append("file '").Append(x.Name).Append("'\nduration ").Append((x.End-x.Start).ToString(CultureInfo.InvariantCulture)).Append('\n');}
      File.WriteAllText(Path.Combine(work,"clip.ffconcat"),c.ToString(),new UTF8Encoding(false));
    }
    Directory.CreateDirectory(outputFolder);
    // The timestamp plus six random hex characters make name collisions between quick saves
    // unlikely.
    string output=Path.Combine(outputFolder,"Clip-"+DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N")[..6]+".mp4");
    temp=output+".partial";
    using var video=Process.Start(Encoders.ProcessInfo(Encoders.Ffmpeg,
      "-hide_banner","-loglevel","error","-nostdin","-f","concat","-safe","1","-i",Path.Combine(work,"clip.ffconcat"),
      "-map","0:v:0","-map","0:a:0","-c","copy","-movflags","+faststart","-avoid_negative_ts","make_zero","-n","-f","mp4",temp));
    using var childJob=new ChildJob(video);
    // Both pipes are drained concurrently so a full output buffer cannot stall FFmpeg before it
    // exits.
    var errors=video.StandardError.ReadToEndAsync();var stdout=video.StandardOutput.ReadToEndAsync();
    using var exportTimeout=CancellationTokenSource.CreateLinkedTokenSource(token);exportTimeout.CancelAfter(TimeSpan.FromSeconds(30));
    try{await video.WaitForExitAsync(exportTimeout.Token);}catch(Exception timeoutOrCancel){
      // Timeout and app shutdown have different lifetime scopes: always kill the child here.
      try{video.Kill(true);}catch{}
      await video.WaitForExitAsync();
      ExceptionDispatchInfo.Capture(timeoutOrCancel).Throw();
    }
    await stdout;
    if(video.ExitCode!=0){string e=await errors;throw new IOException("Clip export failed: "+e);}
    await errors;
    // Renaming only after success keeps a half-written clip from carrying its final name; clearing
    // temp stops the finally block from deleting it.
    File.Move(temp,output);temp=null;return output;
  }finally{
    // The finally clause owns every exceptional exit, including cancellation: wipe any
    // copied save-* files before releasing the save lock so disposal starts from a clean directory.
    if(work!=null)DeleteOwned(work);
    if(temp!=null)TryDelete(temp);saving.Release();
  }
 }
 static void TryDelete(string path){try{File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}}
 void DeleteOwned(string path){
  var full=Path.GetFullPath(path);var owner=Path.GetFullPath(directory);
  if(full!=owner&&!full.StartsWith(owner+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Invalid replay cleanup scope.");
  if(!Directory.Exists(full))return;
  foreach(var child in Directory.EnumerateFiles(full))TryDelete(child);
  // Only top-level files are deleted and the folder removal is non-recursive, so a folder that
  // still holds subfolders stays, and that failure is ignored.
  try{Directory.Delete(full,false);}catch(IOException){}catch(UnauthorizedAccessException){}
 }
 /// <summary>
 /// Marks the buffer stopped so later saves fail, then clears its folder under the same lock that
 /// reads and prunes use.
 /// </summary>
 public void Dispose(){lock(gate){disposed=true;DeleteOwned(directory);}}
}
