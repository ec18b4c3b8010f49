/*
 * Samples system CPU, memory load and this process's CPU at most once every 500 ms. It turns these
 * into two gates with hysteresis, and each gate needs two good samples in a row to open.
 * LegacyCapturePriority lowers a thread to below-normal priority for a scope and restores it on
 * Dispose. LegacyCaptureBudget turns a capture time into a frame delay.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuickSupport.Customer {
 /// <summary>
 /// Holds the constructing thread, so Dispose restores that thread even when it is called from
 /// another one. Priority errors are ignored, and nothing changes if the thread was already at
 /// BelowNormal or lower.
 /// </summary>
 sealed class LegacyCapturePriority : IDisposable {
  private readonly Thread thread = Thread.CurrentThread;
  private ThreadPriority previous;
  private bool changed;
  internal LegacyCapturePriority() {
   try {
    previous = thread.Priority;
    if (previous > ThreadPriority.BelowNormal) { thread.Priority = ThreadPriority.BelowNormal; changed = true; }
   } catch { }
  }
  public void Dispose() {
   if (changed) { try { thread.Priority = previous; } catch { } changed = false; }
  }
 }

 sealed class LegacyWorkloadGuard {
  private readonly Stopwatch clock = Stopwatch.StartNew();
  /// <summary>
  /// Starts 1000 ms in the past so the first Refresh samples at once.
  /// </summary>
  private long lastSample = -1000;
  internal int CpuPercent { get; private set; } = -1;
  internal int MemoryPercent { get; private set; } = -1;
  internal int ProcessCpuPercent { get; private set; } = -1;
  internal long ProcessPrivateMB { get; private set; } = -1;
  private long processTime = -1;
  internal bool AllowMotion { get; private set; }
  internal bool AllowBalancedMotion { get; private set; }
  private long idle, kernel, user;
  private bool baseline;
  private int calmSamples;
  private int balancedSamples;
  private long processSampleTime;
  [StructLayout(LayoutKind.Sequential)] private struct Memory { public uint Length, Load; public ulong Total, Available, PageTotal, PageAvailable, VirtualTotal, VirtualAvailable, Extended; }
  [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
  [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref Memory memory);
  internal void Observe(int cpu, int memory) { Observe(cpu, memory, -1, 1); }
  internal void Observe(int cpu, int memory, int ownCpu, int cores) {
   // The balanced gate also needs two or more cores and a known own-process CPU of 12% or less.
   // The two-argument overload passes -1, so it always closes this gate.
   bool balanced = cores >= 2 && cpu >= 0 && cpu < 80 && memory >= 0 && memory < 80 && ownCpu >= 0 && ownCpu <= 12;
   if (!balanced) { AllowBalancedMotion = false; balancedSamples = 0; } else { if (balancedSamples < 2) balancedSamples++; if (balancedSamples >= 2) AllowBalancedMotion = true; }
   CpuPercent = cpu; MemoryPercent = memory;
   if (cpu < 0 || cpu > 100 || memory < 0 || memory >= 85 || cpu >= 80) { AllowMotion = false; calmSamples = 0; return; }
   // CPU of 66..79 or memory of 80..84 keeps an open gate open but resets a count below two. For
   // example, samples of 70, 50 and 50 open the gate on the third, and a later 75 leaves it open
   // until a reading of 80 or more.
   if (cpu <= 65 && memory < 80) { if (calmSamples < 2) calmSamples++; if (calmSamples >= 2) AllowMotion = true; }
   else if (!AllowMotion) calmSamples = 0;
  }
  internal void Refresh() {
   long now = clock.ElapsedMilliseconds;
   if (now - lastSample < 500) return;
   lastSample = now;
   try {
    using (var process = Process.GetCurrentProcess()) {
     long currentProcessTime = process.TotalProcessorTime.Ticks;
     // Ticks are 100 ns, so /10000 gives ms. For example, 2,000,000 ticks over 500 ms on 4 cores
     // gives 200*100/500/4 = 10%.
     ProcessCpuPercent = processTime < 0 || now <= processSampleTime ? -1 : (int)Math.Min(100, Math.Max(0, (currentProcessTime - processTime) / 10000.0 * 100.0 / (now - processSampleTime) / Environment.ProcessorCount));
     ProcessPrivateMB = process.PrivateMemorySize64 / 1024 / 1024; processTime = currentProcessTime; processSampleTime = now;
    }
   } catch { ProcessCpuPercent = -1; ProcessPrivateMB = -1; processTime = -1; }
   try {
    long i, k, u; Memory memory = new Memory { Length = (uint)Marshal.SizeOf(typeof(Memory)) };
    if (!GetSystemTimes(out i, out k, out u) || !GlobalMemoryStatusEx(ref memory)) { baseline = false; Observe(-1, -1); return; }
    // Kernel time from GetSystemTimes includes idle time, so busy time is the kernel plus user
    // delta minus the idle delta. A kernel delta of 600 and a user delta of 400 with 700 idle
    // gives 30%.
    long systemTotal = k - kernel + (u - user), delta = i - idle;
    int cpu = !baseline || systemTotal <= 0 || delta < 0 || delta > systemTotal ? -1 : (int)(((systemTotal - delta) * 100) / systemTotal);
    idle = i; kernel = k; user = u; baseline = true;
    Observe(cpu, (int)memory.Load, ProcessCpuPercent, Environment.ProcessorCount);
   } catch { baseline = false; Observe(-1, -1); }
  }
 }
 /// <summary>
 /// The wait is twice the capture time, or the capture time when balanced, or half of it rounded up
 /// when sustained. It is capped at 1000 ms, less any overrun past the capture, and never falls
 /// below frameDelay. For example, frameDelay 50, capture 40 and elapsed 60 give 80 - 20 = 60.
 /// </summary>
 internal static class LegacyCaptureBudget { internal static int Delay(int frameDelay, long captureMs, long elapsedMs) { return Delay(frameDelay, captureMs, elapsedMs, false); } internal static int Delay(int frameDelay, long captureMs, long elapsedMs, bool sustainedMotion) { return Delay(frameDelay, captureMs, elapsedMs, sustainedMotion, false); } internal static int Delay(int frameDelay, long captureMs, long elapsedMs, bool sustainedMotion, bool balancedMotion) { long capture = Math.Min(1000, Math.Max(0, captureMs)), target = Math.Min(1000, sustainedMotion ? (capture + 1) / 2 : balancedMotion ? capture : capture * 2) - Math.Max(0, elapsedMs - captureMs); return (int)Math.Max(frameDelay, Math.Max(0, target)); } }
}
