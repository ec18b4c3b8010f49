/*
 * Tests four pieces of the streaming and probe code in one class.
 * WorkloadGuardFollowsItsMotionRules feeds sample rows to a fresh LegacyWorkloadGuard and checks
 * its two motion flags. PacketFramingRoundTripsAndRejectsBadLengths checks H264Packet framing.
 * DecoderCropsTheCodedFrameBackToTheFrameEncoded round-trips one random frame through the encoder
 * and decoder. The last two tests share RunProbe, which runs Win7VideoProbe.exe under mono with a
 * temporary report file and returns its exit code, printed lines and report lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using QuickSupport.Customer;
using QuickSupport.Streaming;
using Xunit;

// One class, so that no test loads the cores while a probe run measures them.
public class ProbeTests {
 /// <summary>
 /// Samples are fed in argument order as system CPU %, memory load %, own CPU % and core count, so
 /// the tests can assert on sequences.
 /// </summary>
 private static LegacyWorkloadGuard Feed(params int[][] samples) {
  var guard = new LegacyWorkloadGuard();
  foreach (int[] s in samples) guard.Observe(s[0], s[1], s[2], s[3]);
  return guard;
 }

 // Samples as Refresh hands them on: system CPU %, memory load %, own process CPU %, cores.
 [Fact]
 public void WorkloadGuardFollowsItsMotionRules() {
  int[] calm = { 30, 40, 5, 2 }, warm = { 70, 40, 5, 2 };
  Assert.False(Feed(calm).AllowMotion);
  Assert.True(Feed(calm, calm).AllowMotion);
  foreach (int[] hard in new[] { new[] { 80, 40, 5, 2 }, new[] { 30, 85, 5, 2 }, new[] { -1, 40, 5, 2 }, new[] { 30, -1, 5, 2 } })
   Assert.False(Feed(calm, calm, hard).AllowMotion);
  Assert.True(Feed(calm, calm, warm).AllowMotion);
  // Per these assertions, a warm sample does not withdraw motion already allowed. Before motion is
  // allowed, though, it restarts the count, so two calm samples must follow it, as the next
  // assertion shows.
  Assert.False(Feed(calm, warm, calm).AllowMotion);
  Assert.True(Feed(calm, warm, calm, calm).AllowMotion);
  int[] balanced = { 79, 79, 12, 2 };
  Assert.False(Feed(balanced).AllowBalancedMotion);
  Assert.True(Feed(balanced, balanced).AllowBalancedMotion);
  // Each unbalanced row breaks one bound, and these cases require each bound to hold: CPU under
  // 80, memory under 80, own CPU from 0 to 12, and at least 2 cores. A balanced sample on either
  // side is not enough to restore balanced motion.
  foreach (int[] unbalanced in new[] { new[] { 80, 40, 5, 2 }, new[] { 30, 80, 5, 2 }, new[] { 30, 40, 13, 2 }, new[] { 30, 40, -1, 2 }, new[] { 30, 40, 5, 1 } })
   Assert.False(Feed(balanced, unbalanced, balanced).AllowBalancedMotion);
 }

 [Fact]
 public void PacketFramingRoundTripsAndRejectsBadLengths() {
  byte[] data = { 0, 1, 2, 250, 251 };
  byte[] bytes = new H264Packet { Width = 1280, Height = 720, Sequence = 7, Data = data }.Write();
  H264Packet packet = H264Packet.Read(bytes);
  Assert.Equal(new[] { 1280, 720, 7 }, new[] { packet.Width, packet.Height, packet.Sequence });
  Assert.Equal(data, packet.Data);
  // Fifteen bytes is one short of the header.
  Assert.Throws<IOException>(() => H264Packet.Read(bytes.Take(15).ToArray()));
  // The header still says 5 data bytes while only 4 follow, so the exact-length check must reject
  // it.
  Assert.Throws<IOException>(() => H264Packet.Read(bytes.Take(bytes.Length - 1).ToArray()));
 }

 // 360 rows come out of the decoder as 368 coded rows, so its crop decides what comes back.
 [Fact]
 public void DecoderCropsTheCodedFrameBackToTheFrameEncoded() {
  // NV12 at 640x360 needs 345,600 bytes. Seed 1 makes the frame the same on every run.
  byte[] frame = new byte[640 * 360 * 3 / 2];
  new Random(1).NextBytes(frame);
  using (var encoder = WindowsH264Encoder.Create(640, 360, 15, 2000000))
  using (var decoder = new WindowsH264Decoder(640, 360)) {
   // The first Decode result is ignored. The test expects the frame only after Drain, from
   // Decode(null), byte for byte.
   decoder.Decode(encoder.Encode(frame));
   decoder.Drain();
   Assert.Equal(frame, decoder.Decode(null));
  }
 }

 private static int RunProbe(out string[] printed, out string[] reported) {
  // The temporary file gives the probe a report path, and the finally block deletes it even if the
  // run or the read throws.
  string report = Path.GetTempFileName();
  try {
   string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Win7VideoProbe.exe");
   var start = new ProcessStartInfo("mono", "\"" + exe + "\" --report \"" + report + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
   using (Process process = Process.Start(start)) {
    // Reading standard output to the end before WaitForExit keeps the child from blocking on a
    // full pipe. Splitting on both \r and \n with empty entries removed drops blank lines.
    printed = process.StandardOutput.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    process.WaitForExit();
    reported = File.ReadAllLines(report);
    return process.ExitCode;
   }
  } finally { File.Delete(report); }
 }

 [Fact]
 public void ProbePassesAtEverySizeAndWritesTheReport() {
  int code = RunProbe(out string[] printed, out string[] reported);
  Assert.True(code == 0, string.Join("\n", printed));
  // File.ReadAllLines keeps blank lines that `printed` has dropped, so this equality also requires
  // the report to contain none.
  Assert.Equal(printed, reported);
  foreach (string size in new[] { "640x360", "1280x720", "1920x1080" })
   Assert.Single(reported, line => line.StartsWith("CODEC=") && line.Contains(" size=" + size + " frames=24 decoded=24 "));
  Assert.Contains("RESULT=PASS", reported);
 }

 [Fact]
 public void ProbeStopsForWorkloadProtectionWhenEveryCoreIsBusy() {
  bool done = false;
  // One spinning thread per logical processor keeps every core busy. Volatile.Read makes sure the
  // loop sees `done` once the finally block sets it.
  Thread[] spinners = Enumerable.Range(0, Environment.ProcessorCount).Select(_ => new Thread(() => { while (!Volatile.Read(ref done)) { } })).ToArray();
  foreach (Thread spinner in spinners) spinner.Start();
  try {
   // An exit code of 2 is the probe's answer when it declines to run because of load, as opposed
   // to 0 for a pass.
   Assert.Equal(2, RunProbe(out string[] printed, out string[] reported));
   Assert.Contains(reported, line => line.StartsWith("SKIP busy") || line.StartsWith("STOP workload"));
   Assert.Contains("RESULT=INCOMPLETE_WORKLOAD_PROTECTION", reported);
  } finally { Volatile.Write(ref done, true); foreach (Thread spinner in spinners) spinner.Join(); }
 }
}
