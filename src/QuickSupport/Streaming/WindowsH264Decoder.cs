/*
 * Wraps the first synchronous Media Foundation H.264 decoder transform it finds and returns frames
 * as tightly packed NV12 at the requested size. The constructor starts Media Foundation, sets the
 * H.264 input type, picks an NV12 output type and begins streaming. Decode feeds one packet and
 * pulls at most one frame. After Drain, Decode(null) pulls out what the decoder held. Each
 * instance pairs its own MFStartup with an MFShutdown, in Dispose or in the constructor's catch.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using MediaFoundation;
using MediaFoundation.Transform;

namespace QuickSupport.Streaming {
 sealed class WindowsH264Decoder : IDisposable {
  private static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
  private static readonly Guid NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
  private const int MFVersion = 0x20070;
  private IMFTransform transform;
  private int width, height, codedWidth, codedHeight;
  private long time;
  /// <summary>
  /// Counts need-more-input results in a row. A fourth in a row throws, and any decoded frame
  /// resets the count.
  /// </summary>
  private int pending;
  private static void Check(HResult result) { if ((int)result < 0) Marshal.ThrowExceptionForHR((int)result); }
  internal WindowsH264Decoder(int width, int height) {
   this.width = width; this.height = height;
   Check(MFExtern.MFStartup(MFVersion, MFStartup.Full));
   try {
    MFTRegisterTypeInfo info = new MFTRegisterTypeInfo { guidMajorType = MFMediaType.Video, guidSubtype = H264 };
    IMFActivate[] activates; int count;
    Check(MFExtern.MFTEnumEx(MFTransformCategory.MFT_CATEGORY_VIDEO_DECODER, MFT_EnumFlag.SyncMFT | MFT_EnumFlag.SortAndFilter, info, null, out activates, out count));
    try {
     if (count == 0) throw new IOException("H.264 디코더 없음");
     object value; Check(activates[0].ActivateObject(typeof(IMFTransform).GUID, out value)); transform = (IMFTransform)value;
    } finally { foreach (IMFActivate item in activates) Marshal.ReleaseComObject(item); }
    IMFMediaType input = Type(H264);
    try { Check(transform.SetInputType(0, input, 0)); } finally { Marshal.ReleaseComObject(input); }
    SetOutput();
    IMFAttributes attributes;
    // Low latency is set only on OS version 6.2 or later. A failed GetAttributes just skips it.
    if (Environment.OSVersion.Version >= new Version(6, 2) && transform.GetAttributes(out attributes) >= 0) {
     try { attributes.SetUINT32(MFAttributesClsid.MF_LOW_LATENCY, 1); } finally { Marshal.ReleaseComObject(attributes); }
    }
    Check(transform.ProcessMessage(MFTMessageType.NotifyBeginStreaming, IntPtr.Zero));
    Check(transform.ProcessMessage(MFTMessageType.NotifyStartOfStream, IntPtr.Zero));
   } catch { if (transform != null) Marshal.ReleaseComObject(transform); MFExtern.MFShutdown(); throw; }
  }
  private IMFMediaType Type(Guid subtype) {
   IMFMediaType type; Check(MFExtern.MFCreateMediaType(out type));
   Check(type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video));
   Check(type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, subtype));
   // Width goes in the high 32 bits and height in the low 32 bits, so 1280x720 packs as (1280 <<
   // 32) | 720.
   Check(type.SetUINT64(MFAttributesClsid.MF_MT_FRAME_SIZE, ((long)width) << 32 | (uint)height));
   Check(type.SetUINT64(MFAttributesClsid.MF_MT_FRAME_RATE, (20L << 32) | 1L));
   Check(type.SetUINT64(MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, (1L << 32) | 1L));
   Check(type.SetUINT32(MFAttributesClsid.MF_MT_INTERLACE_MODE, 2));
   return type;
  }
  private void SetOutput() {
   // Takes the first NV12 type among at most 32. Its frame size is the coded size, which may be
   // larger than the requested size and must not exceed 2048x1152.
   for (int index = 0; index < 32; index++) {
    IMFMediaType type;
    if (transform.GetOutputAvailableType(0, index, out type) < 0) break;
    try {
     Guid subtype; type.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out subtype); if (subtype != NV12) continue;
     long packed; Check(type.GetUINT64(MFAttributesClsid.MF_MT_FRAME_SIZE, out packed));
     codedWidth = (int)(packed >> 32); codedHeight = (int)(packed & 0xffffffffL);
     if (codedWidth < width || codedHeight < height || codedWidth > 2048 || codedHeight > 1152) throw new IOException("H.264 해독 화면 크기 오류");
     Check(transform.SetOutputType(0, type, 0)); return;
    } finally { Marshal.ReleaseComObject(type); }
   }
   throw new IOException("H.264 NV12 해독 형식 없음");
  }
  internal byte[] Decode(byte[] encoded) {
   IMFMediaBuffer buffer; IntPtr destination; int max, length;
   // A null packet sends no input, to take out a held frame after Drain.
   if (encoded != null) {
    IMFSample input; Check(MFExtern.MFCreateSample(out input));
    Check(MFExtern.MFCreateMemoryBuffer(encoded.Length, out buffer));
    try {
     Check(buffer.Lock(out destination, out max, out length));
     try { Marshal.Copy(encoded, 0, destination, encoded.Length); } finally { buffer.Unlock(); }
     Check(buffer.SetCurrentLength(encoded.Length)); Check(input.AddBuffer(buffer));
     // Sample times step by 500000 units of 100 ns, which is 50 ms, matching the 20 fps set in
     // Type.
     Check(input.SetSampleTime(time)); Check(input.SetSampleDuration(500000)); time += 500000;
     Check(transform.ProcessInput(0, input, 0));
    } finally { Marshal.ReleaseComObject(buffer); Marshal.ReleaseComObject(input); }
   }
   // A stream change renegotiates the output type and retries once. A second change in a row falls
   // through to the throw below.
   for (int attempts = 0; attempts < 2; attempts++) {
    MFTOutputStreamInfo info; Check(transform.GetOutputStreamInfo(0, out info));
    IMFSample output; Check(MFExtern.MFCreateSample(out output));
    // Sized to hold a whole coded NV12 frame even if the reported size is smaller; for example,
    // 1920x1088 needs 3133440 bytes.
    Check(MFExtern.MFCreateMemoryBuffer(Math.Max(info.cbSize, codedWidth * codedHeight * 3 / 2), out buffer));
    try { Check(output.AddBuffer(buffer)); } finally { Marshal.ReleaseComObject(buffer); }
    // GetIUnknownForObject adds a reference, and the finally releases it with Marshal.Release.
    IntPtr outputPointer = Marshal.GetIUnknownForObject(output);
    MFTOutputDataBuffer[] outputs = { new MFTOutputDataBuffer { dwStreamID = 0, pSample = outputPointer } };
    try {
     HResult result = transform.ProcessOutput(MFTProcessOutputFlags.None, 1, outputs, out ProcessOutputStatus status);
     if (result == HResult.MF_E_TRANSFORM_STREAM_CHANGE) { SetOutput(); continue; }
     if (result == HResult.MF_E_TRANSFORM_NEED_MORE_INPUT) { if (++pending > 3) throw new IOException("H.264 해독 프레임 지연 초과"); return null; }
     Check(result); pending = 0;
     Check(output.ConvertToContiguousBuffer(out buffer));
     try {
      IntPtr source; Check(buffer.Lock(out source, out max, out length));
      try {
       if (length != codedWidth * codedHeight * 3 / 2) throw new IOException("H.264 해독 화면 길이 오류");
       byte[] coded = new byte[length]; Marshal.Copy(source, coded, 0, length);
       byte[] image = new byte[width * height * 3 / 2];
       // Crops by copying width bytes from each row, which has a stride of codedWidth. The
       // interleaved chroma plane starts at codedWidth*codedHeight and has height/2 rows. For
       // 1920x1080 coded as 1920x1088, it starts at 2088960 in coded and at 2073600 in image.
       for (int y = 0; y < height; y++) Buffer.BlockCopy(coded, y * codedWidth, image, y * width, width);
       for (int y = 0; y < height / 2; y++) Buffer.BlockCopy(coded, codedWidth * codedHeight + y * codedWidth, image, width * height + y * width, width);
       return image;
      } finally { buffer.Unlock(); }
     } finally { Marshal.ReleaseComObject(buffer); }
    } finally {
     if (outputs[0].pEvents != null) Marshal.ReleaseComObject(outputs[0].pEvents);
     Marshal.Release(outputPointer); Marshal.ReleaseComObject(output);
    }
   }
   throw new IOException("H.264 해독 형식 확인 실패");
  }
  // Decode(null) then takes out the frames that the decoder held back.
  internal void Drain() { Check(transform.ProcessMessage(MFTMessageType.CommandDrain, IntPtr.Zero)); }
  /// <summary>
  /// Setting transform to null makes a second Dispose do nothing, so MFShutdown runs once per
  /// instance.
  /// </summary>
  public void Dispose() { if (transform != null) { transform.ProcessMessage(MFTMessageType.NotifyEndStreaming, IntPtr.Zero); Marshal.ReleaseComObject(transform); transform = null; MFExtern.MFShutdown(); } }
 }
}
