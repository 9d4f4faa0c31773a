/*
 * Reads the graphics adapter names, the processor name and the physical memory through WMI, takes
 * the logical thread count, and derives SharedGraphics from the adapter names alone.
 */
using System.Management;

namespace LumaCast;

public sealed record Rig(string Gpu,string Cpu,int Threads,ulong Memory){
 /// <summary>
 /// &amp;&amp; binds tighter than ||, so this is two alternatives; because Gpu joins every adapter
 /// name with " / ", each Contains test looks across all adapters at once.
 /// </summary>
 public bool SharedGraphics=>(Gpu.Contains("Radeon",StringComparison.OrdinalIgnoreCase)||Gpu.Contains("AMD",StringComparison.OrdinalIgnoreCase))&&!Gpu.Contains("RX ",StringComparison.OrdinalIgnoreCase)&&!Gpu.Contains("Pro",StringComparison.OrdinalIgnoreCase)||Gpu.Contains("Intel",StringComparison.OrdinalIgnoreCase)&&!Gpu.Contains("Arc",StringComparison.OrdinalIgnoreCase)&&!Gpu.Contains("NVIDIA",StringComparison.OrdinalIgnoreCase);
 public static Rig Detect(){
  string gpu="Unknown graphics";string cpu="Windows PC";ulong memory=0;
  try{using var g=new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");using var p=new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");using var m=new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
   gpu=string.Join(" / ",g.Get().Cast<ManagementObject>().Select(x=>x["Name"]?.ToString()));
   cpu=p.Get().Cast<ManagementObject>().FirstOrDefault()?["Name"]?.ToString()??cpu;
   // Any WMI failure is swallowed and keeps whatever values were set before it, so memory stays 0
   // if its query never finished.
   memory=Convert.ToUInt64(m.Get().Cast<ManagementObject>().FirstOrDefault()?["TotalPhysicalMemory"]??0UL);}catch{}
  return new(gpu,cpu,Environment.ProcessorCount,memory);
 }
}
