// Stand-in for the Media Foundation .NET binding (namespace MediaFoundation): only the functions,
// constants and types that WindowsH264Encoder and WindowsH264Decoder call, written from those
// callers. The functions are mfplat.dll's, answered off Windows by stubs/mfplat.
using System;
using System.Runtime.InteropServices;

namespace MediaFoundation {
 /// <summary>
 /// The binding's HResult enum names many codes. This stub names only the two its callers compare
 /// against, so every other result stays an unnamed number and counts as a failure only by being
 /// negative.
 /// </summary>
 public enum HResult { MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61), MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72) }
 public enum MFStartup { Full = 0 }

 public static class MFMediaType { public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71"); }

 public static class MFAttributesClsid {
  public static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
  public static readonly Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
  public static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
  public static readonly Guid MF_MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
  public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
  public static readonly Guid MF_MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
  public static readonly Guid MF_MT_AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
  public static readonly Guid MF_LOW_LATENCY = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
  public static readonly Guid MFT_FRIENDLY_NAME_Attribute = new Guid("314ffbae-5b41-4c95-9c19-4e7d586face3");
 }

 public static class MFExtern {
  [DllImport("mfplat.dll")] public static extern HResult MFStartup(int version, MFStartup flags);
  [DllImport("mfplat.dll")] public static extern HResult MFShutdown();
  [DllImport("mfplat.dll")] public static extern HResult MFCreateMediaType(out IMFMediaType type);
  [DllImport("mfplat.dll")] public static extern HResult MFCreateSample(out IMFSample sample);
  [DllImport("mfplat.dll")] public static extern HResult MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);
  [DllImport("mfplat.dll", EntryPoint = "MFTEnumEx")] private static extern HResult EnumEx(Guid category, Transform.MFT_EnumFlag flags, Transform.MFTRegisterTypeInfo input, Transform.MFTRegisterTypeInfo output, out IntPtr activates, out int count);
  // Mono does not marshal an out array of interfaces, so the native array comes as a pointer.
  public static HResult MFTEnumEx(Guid category, Transform.MFT_EnumFlag flags, Transform.MFTRegisterTypeInfo input, Transform.MFTRegisterTypeInfo output, out IMFActivate[] activates, out int count) {
   HResult result = EnumEx(category, flags, input, output, out IntPtr array, out count);
   activates = new IMFActivate[result < 0 ? 0 : count];
   for (int i = 0; i < activates.Length; i++) {
    IntPtr item = Marshal.ReadIntPtr(array, i * IntPtr.Size);
    activates[i] = (IMFActivate)Marshal.GetObjectForIUnknown(item); Marshal.Release(item);
   }
   if (array != IntPtr.Zero) Marshal.FreeCoTaskMem(array);
   return result;
  }
 }
}
