// Stand-in for the Media Foundation .NET binding (namespace MediaFoundation.Transform): the
// transform interface and the types around it that WindowsH264Encoder and WindowsH264Decoder call.
using System;
using System.Runtime.InteropServices;

namespace MediaFoundation.Transform {
 [Flags] public enum MFT_EnumFlag { SyncMFT = 0x1, SortAndFilter = 0x40 }
 public enum MFTMessageType { CommandDrain = 0x00000001, NotifyBeginStreaming = 0x10000000, NotifyEndStreaming = 0x10000001, NotifyStartOfStream = 0x10000003 }
 [Flags] public enum MFTProcessOutputFlags { None = 0 }
 [Flags] public enum ProcessOutputStatus { None = 0 }

 public static class MFTransformCategory {
  public static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new Guid("d6c02d4b-6833-45b4-971a-05a4b04bab91");
  public static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new Guid("f79eac7d-e545-4387-bdee-d647d7bde42a");
 }

 [StructLayout(LayoutKind.Sequential)] public class MFTRegisterTypeInfo { public Guid guidMajorType; public Guid guidSubtype; }
 [StructLayout(LayoutKind.Sequential)] public struct MFTOutputStreamInfo { public int dwFlags; public int cbSize; public int cbAlignment; }
 [StructLayout(LayoutKind.Sequential)] public struct MFTOutputDataBuffer { public int dwStreamID; public IntPtr pSample; public int dwStatus; [MarshalAs(UnmanagedType.IUnknown)] public object pEvents; }

 /// <summary>
 /// Windows' IMFTransform declares many more methods, starting with GetStreamLimits. This stub
 /// keeps their relative order but drops the rest, so its vtable slots differ from the real
 /// interface's.
 /// </summary>
 [ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 public interface IMFTransform {
  [PreserveSig] HResult GetOutputStreamInfo(int outputStreamID, out MFTOutputStreamInfo info);
  [PreserveSig] HResult GetAttributes(out IMFAttributes attributes);
  [PreserveSig] HResult GetOutputAvailableType(int outputStreamID, int typeIndex, out IMFMediaType type);
  [PreserveSig] HResult SetInputType(int inputStreamID, IMFMediaType type, int flags);
  [PreserveSig] HResult SetOutputType(int outputStreamID, IMFMediaType type, int flags);
  [PreserveSig] HResult ProcessMessage(MFTMessageType message, IntPtr param);
  [PreserveSig] HResult ProcessInput(int inputStreamID, IMFSample sample, int flags);
  [PreserveSig] HResult ProcessOutput(MFTProcessOutputFlags flags, int outputBufferCount, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] MFTOutputDataBuffer[] outputSamples, out ProcessOutputStatus status);
 }
}
