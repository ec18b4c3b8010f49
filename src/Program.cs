/*
 * Measures H.264 encode and decode speed on synthetic NV12 frames at three sizes and writes a text
 * report, holding back whenever the machine is busy. The process runs at below-normal priority and
 * is restored in the finally. A LegacyWorkloadGuard checks load before each size and before each
 * frame. Each frame is encoded, passed through H264Packet Write and Read, decoded, then paced. The
 * exit code is 0 for a pass, 2 when load skipped or stopped the run, and 1 for any exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using QuickSupport.Streaming;
using QuickSupport.Customer;
internal class Program {
 static void Main(string[] args) {
  var lines = new System.Collections.Generic.List<string>();
  int code = 0;
  using (var process = Process.GetCurrentProcess()) {
   var oldPriority = process.PriorityClass;
   try {
    process.PriorityClass = ProcessPriorityClass.BelowNormal;
    lines.Add("OS=" + Environment.OSVersion + " Framework=" + Environment.Version + " x86=" + !Environment.Is64BitProcess);
    lines.Add("Synthetic NV12 only: no desktop, keyboard, clipboard, sound, user files or operating QuickSupport session is accessed.");
    var guard = new LegacyWorkloadGuard();
    var sizes = new[] { (640, 360), (1280, 720), (1920, 1080) };
    foreach (var size in sizes) {
     // Refresh samples at most once every 500 ms, and its first sample has no CPU baseline, so the
     // 550 ms sleeps make every pass take a new sample. Two calm samples are needed, so waiting
     // takes at least about 1.1 s and gives up after eight tries.
     for (int wait = 0; wait < 8 && !guard.AllowMotion; wait++) { guard.Refresh(); if (!guard.AllowMotion) System.Threading.Thread.Sleep(550); }
     guard.Refresh();
     if (!guard.AllowMotion) {
      code = 2; lines.Add("SKIP busy/unknown system: CPU=" + guard.CpuPercent + " memory=" + guard.MemoryPercent); break;
     }
     var encoder = WindowsH264Encoder.Create(size.Item1, size.Item2, 15, 2000000);
     try {
      var decoder = new WindowsH264Decoder(size.Item1, size.Item2);
      try {
       // NV12 is a full luma plane plus a half-size interleaved chroma plane, so 640x360 gives
       // 230400 + 115200 = 345600 bytes. Chroma is set to 128 once and kept for every frame.
       var frame = new byte[size.Item1 * size.Item2 * 3 / 2];
       for (int i = size.Item1 * size.Item2; i < frame.Length; i++) frame[i] = 128;
       var encodeMs = new System.Collections.Generic.List<double>();
       long totalBytes = 0;
       int decodedCount = 0;
       var timer = Stopwatch.StartNew();
       var startCpu = process.TotalProcessorTime;
       for (int index = 0; index < 24; index++) {
        guard.Refresh();
        // Refresh may return early, so this can test the previous sample. An unknown reading (-1)
        // stops the run just as a high one does.
        if (guard.CpuPercent < 0 || guard.MemoryPercent < 0 || guard.CpuPercent >= 80 || guard.MemoryPercent >= 85) { code = 2; lines.Add("STOP workload protection: CPU=" + guard.CpuPercent + " memory=" + guard.MemoryPercent); break; }
        var frameTimer = Stopwatch.StartNew();
        // Luma runs 16..235 in diagonal bands that shift by 7 each frame, so no two consecutive
        // frames are alike.
        for (int y = 0; y < size.Item2; y++) for (int x = 0; x < size.Item1; x++) frame[y * size.Item1 + x] = (byte)(16 + ((x / 4 + y / 4 + index * 7) % 220));
        var encodeTimer = Stopwatch.StartNew();
        var encodedPacket = encoder.Encode(frame);
        encodeTimer.Stop();
        encodeMs.Add(encodeTimer.Elapsed.TotalMilliseconds);
        totalBytes += encodedPacket.Length;
        var packet = H264Packet.Read(new H264Packet { Width = size.Item1, Height = size.Item2, Sequence = index + 1, Data = encodedPacket }.Write());
        var image = decoder.Decode(packet.Data);
        // A null image means the decoder is still holding input; the drain loop counts it later.
        if (image != null) { if (image.Length != frame.Length) throw new IOException("Decoded size mismatch"); decodedCount++; }
        // Pads each frame to about 67 ms, roughly 15 frames per second, including the time to
        // build, encode and decode it.
        int wait = Math.Max(0, 67 - (int)frameTimer.ElapsedMilliseconds);
        if (wait > 0) System.Threading.Thread.Sleep(wait);
       }
       // Frames that the decoder still holds count too.
       decoder.Drain();
       for (byte[] image; (image = decoder.Decode(null)) != null; decodedCount++) if (image.Length != frame.Length) throw new IOException("Decoded size mismatch");
       encodeMs.Sort(); process.Refresh(); var endCpu = process.TotalProcessorTime;
       // Process CPU time over wall time, spread across all cores: 960 ms of CPU in 2400 ms on 4
       // cores gives 10%.
       double processPercent = (endCpu - startCpu).TotalMilliseconds / Math.Max(1, timer.Elapsed.TotalMilliseconds) / Environment.ProcessorCount * 100.0;
       // After sorting, index Count/2 is the upper median; for 24 frames that is element 12.
       lines.Add("CODEC=" + encoder.Name + " size=" + size.Item1 + "x" + size.Item2 + " frames=" + encodeMs.Count + " decoded=" + decodedCount + " median_encode_ms=" + (encodeMs.Count == 0 ? 0 : encodeMs[encodeMs.Count / 2]).ToString("F2") + " max_encode_ms=" + (encodeMs.Count == 0 ? 0 : encodeMs[encodeMs.Count - 1]).ToString("F2") + " process_cpu_percent=" + processPercent.ToString("F2") + " bytes=" + totalBytes);
       // A mismatch throws into the outer catch, which reports FAIL and sets code 1.
       if (encodeMs.Count != decodedCount) throw new IOException("Not every encoded frame was decoded");
      } finally { decoder.Dispose(); }
     } finally { encoder.Dispose(); }
    }
    lines.Add("RESULT=" + (code == 0 ? "PASS" : "INCOMPLETE_WORKLOAD_PROTECTION"));
    lines.Add("This probes codec availability on the CURRENT OS only. Windows 10 success is not Windows 7 validation or a remote-support FPS result.");
   } catch (Exception ex) { code = 1; lines.Add("FAIL " + ex.GetType().Name + " HRESULT=0x" + ex.HResult.ToString("X8") + " " + ex.Message); }
   finally { process.PriorityClass = oldPriority; }
  }
  string output = args.Length == 2 && args[0] == "--report" ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Win7VideoProbe-result.txt");
  File.WriteAllLines(output, lines, new UTF8Encoding(false));
  foreach (var line in lines) Console.WriteLine(line);
  Environment.ExitCode = code;
 }
}
