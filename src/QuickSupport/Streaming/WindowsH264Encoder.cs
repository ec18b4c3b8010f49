/*
 * Wraps a synchronous Media Foundation transform that turns NV12 frames into H.264 bytes. The
 * constructor starts Media Foundation, enumerates video encoders that take NV12 and give H.264,
 * activates the first one, sets its output type (with the bitrate) and then its input type, and
 * sends the begin-streaming and start-of-stream messages. If any of that throws, it releases the
 * transform and calls MFShutdown before rethrowing. Encode feeds one frame per call and pulls
 * output until the transform asks for more input. The `time` counter carries across calls, so
 * frames must be passed in display order. Dispose ends streaming, releases the transform and calls
 * MFShutdown once.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using MediaFoundation;
using MediaFoundation.Transform;

namespace QuickSupport.Streaming {
 sealed class WindowsH264Encoder : IDisposable {
  private static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
  private static readonly Guid NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
  // As in WindowsH264Decoder: each successful construction is matched by MFShutdown in Dispose.
  private const int MFVersion = 0x20070;
  private IMFTransform transform;
  private readonly int width, height, fps;
  private readonly long duration;
  private long time;
  internal string Name { get; private set; }
  private static void Check(HResult result) { if ((int)result < 0) Marshal.ThrowExceptionForHR((int)result); }
  internal static WindowsH264Encoder Create(int width, int height, int fps, int bitrate) { return new WindowsH264Encoder(width, height, fps, bitrate); }
  private WindowsH264Encoder(int width, int height, int fps, int bitrate) {
   // Duration is in 100 ns units and truncates: at 15 fps it is 666,666, so 15 frames span
   // 9,999,990 rather than exactly one second. An fps of 0 throws DivideByZeroException here,
   // before MFStartup runs.
   this.width = width; this.height = height; this.fps = fps; duration = 10000000L / fps;
   Check(MFExtern.MFStartup(MFVersion, MFStartup.Full));
   try {
    MFTRegisterTypeInfo input = new MFTRegisterTypeInfo { guidMajorType = MFMediaType.Video, guidSubtype = NV12 };
    MFTRegisterTypeInfo output = new MFTRegisterTypeInfo { guidMajorType = MFMediaType.Video, guidSubtype = H264 };
    IMFActivate[] activates; int count;
    // SyncMFT limits the search to synchronous transforms, which is what the direct
    // ProcessInput/ProcessOutput calls in Encode need. SortAndFilter orders the results, and the
    // code takes the first entry.
    Check(MFExtern.MFTEnumEx(MFTransformCategory.MFT_CATEGORY_VIDEO_ENCODER, MFT_EnumFlag.SyncMFT | MFT_EnumFlag.SortAndFilter, input, output, out activates, out count));
    try {
     if (count == 0) throw new IOException("H.264 인코더 없음");
     string name; int length; Check(activates[0].GetAllocatedString(MFAttributesClsid.MFT_FRIENDLY_NAME_Attribute, out name, out length)); Name = name;
     object value; Check(activates[0].ActivateObject(typeof(IMFTransform).GUID, out value)); transform = (IMFTransform)value;
    } finally { foreach (IMFActivate item in activates) Marshal.ReleaseComObject(item); }
    // The H.264 encoder takes its output type first, and the NV12 input type must then match it.
    IMFMediaType type = Type(H264);
    try { Check(type.SetUINT32(MFAttributesClsid.MF_MT_AVG_BITRATE, bitrate)); Check(transform.SetOutputType(0, type, 0)); } finally { Marshal.ReleaseComObject(type); }
    type = Type(NV12);
    try { Check(transform.SetInputType(0, type, 0)); } finally { Marshal.ReleaseComObject(type); }
    IMFAttributes attributes;
    // MF_LOW_LATENCY is set only on Windows 8 and later, as the decoder sets it.
    if (Environment.OSVersion.Version >= new Version(6, 2) && transform.GetAttributes(out attributes) >= 0) {
     try { attributes.SetUINT32(MFAttributesClsid.MF_LOW_LATENCY, 1); } finally { Marshal.ReleaseComObject(attributes); }
    }
    // These two messages are sent only after both media types are set, and before any Encode call.
    Check(transform.ProcessMessage(MFTMessageType.NotifyBeginStreaming, IntPtr.Zero));
    Check(transform.ProcessMessage(MFTMessageType.NotifyStartOfStream, IntPtr.Zero));
   } catch { if (transform != null) Marshal.ReleaseComObject(transform); MFExtern.MFShutdown(); throw; }
  }
  private IMFMediaType Type(Guid subtype) {
   IMFMediaType type; Check(MFExtern.MFCreateMediaType(out type));
   Check(type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video));
   Check(type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, subtype));
   // Width goes in the high 32 bits and height in the low 32 bits. For example, 640x360 packs as
   // 0x00000280_00000168. The uint cast keeps a height's sign bit from spreading into the width
   // half.
   Check(type.SetUINT64(MFAttributesClsid.MF_MT_FRAME_SIZE, ((long)width) << 32 | (uint)height));
   Check(type.SetUINT64(MFAttributesClsid.MF_MT_FRAME_RATE, ((long)fps << 32) | 1L));
   Check(type.SetUINT64(MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, (1L << 32) | 1L));
   // A value of 2 is Media Foundation's progressive interlace mode, and it is set on both the
   // H.264 and NV12 types.
   Check(type.SetUINT32(MFAttributesClsid.MF_MT_INTERLACE_MODE, 2));
   return type;
  }
  /// <summary>
  /// Returns every byte the encoder gives for this frame, or an empty array while it holds the
  /// frame back. Timestamps advance 10,000,000 / fps in 100 ns units.
  /// </summary>
  internal byte[] Encode(byte[] frame) {
   IMFSample input; Check(MFExtern.MFCreateSample(out input));
   // The buffer is exactly frame.Length bytes, and nothing checks that length against width and
   // height. An NV12 frame at 640x360 is 640*360*3/2 = 345,600 bytes.
   IMFMediaBuffer buffer; Check(MFExtern.MFCreateMemoryBuffer(frame.Length, out buffer));
   IntPtr pointer; int max, length;
   try {
    Check(buffer.Lock(out pointer, out max, out length));
    try { Marshal.Copy(frame, 0, pointer, frame.Length); } finally { buffer.Unlock(); }
    Check(buffer.SetCurrentLength(frame.Length)); Check(input.AddBuffer(buffer));
    // `time` advances before ProcessInput. If ProcessInput throws, that timestamp is skipped
    // rather than reused for the next frame.
    Check(input.SetSampleTime(time)); Check(input.SetSampleDuration(duration)); time += duration;
    Check(transform.ProcessInput(0, input, 0));
   } finally { Marshal.ReleaseComObject(buffer); Marshal.ReleaseComObject(input); }
   using (var encoded = new MemoryStream()) {
    while (true) {
     // Each pass asks for the current output size and supplies a fresh sample of that size for the
     // transform to fill.
     MFTOutputStreamInfo info; Check(transform.GetOutputStreamInfo(0, out info));
     IMFSample output; Check(MFExtern.MFCreateSample(out output));
     Check(MFExtern.MFCreateMemoryBuffer(info.cbSize, out buffer));
     try { Check(output.AddBuffer(buffer)); } finally { Marshal.ReleaseComObject(buffer); }
     // This adds a COM reference for the raw pSample pointer, which the finally block drops with
     // Marshal.Release.
     IntPtr outputPointer = Marshal.GetIUnknownForObject(output);
     MFTOutputDataBuffer[] outputs = { new MFTOutputDataBuffer { dwStreamID = 0, pSample = outputPointer } };
     try {
      HResult result = transform.ProcessOutput(MFTProcessOutputFlags.None, 1, outputs, out ProcessOutputStatus status);
      // This is the only way out of the loop. If the encoder is still holding the frame, the first
      // pass ends here and an empty array comes back. Any other failure, including a stream
      // change, throws through Check.
      if (result == HResult.MF_E_TRANSFORM_NEED_MORE_INPUT) return encoded.ToArray();
      Check(result);
      // The output sample may hold several buffers, so it is flattened before its bytes are
      // appended to the result.
      Check(output.ConvertToContiguousBuffer(out buffer));
      try {
       Check(buffer.Lock(out pointer, out max, out length));
       try { byte[] bytes = new byte[length]; Marshal.Copy(pointer, bytes, 0, length); encoded.Write(bytes, 0, length); } finally { buffer.Unlock(); }
      } finally { Marshal.ReleaseComObject(buffer); }
     } finally {
      // The transform may attach an events collection to the output buffer, and that has to be
      // released too.
      if (outputs[0].pEvents != null) Marshal.ReleaseComObject(outputs[0].pEvents);
      Marshal.Release(outputPointer); Marshal.ReleaseComObject(output);
     }
    }
   }
  }
  /// <summary>
  /// Once `transform` is null, a second Dispose does nothing, so MFShutdown runs only once per
  /// successful construction. The result of the end-streaming message is ignored.
  /// </summary>
  public void Dispose() { if (transform != null) { transform.ProcessMessage(MFTMessageType.NotifyEndStreaming, IntPtr.Zero); Marshal.ReleaseComObject(transform); transform = null; MFExtern.MFShutdown(); } }
 }
}
