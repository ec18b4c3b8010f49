// Stand-in for the Media Foundation .NET binding: its COM interfaces, with only the methods that
// WindowsH264Encoder and WindowsH264Decoder call, in the order the native stand-in's tables hold.
using System;
using System.Runtime.InteropServices;

namespace MediaFoundation {
 [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 public interface IMFAttributes {
  [PreserveSig] HResult SetUINT32(in Guid key, int value);
 }

 /// <summary>
 /// In Media Foundation, IMFMediaType extends IMFAttributes, with getters ahead of setters. This
 /// stub declares five members, setters first, so its slots match Windows' table in neither count
 /// nor order.
 /// </summary>
 [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 public interface IMFMediaType {
  [PreserveSig] HResult SetUINT32(in Guid key, int value);
  [PreserveSig] HResult SetUINT64(in Guid key, long value);
  [PreserveSig] HResult SetGUID(in Guid key, in Guid value);
  [PreserveSig] HResult GetUINT64(in Guid key, out long value);
  [PreserveSig] HResult GetGUID(in Guid key, out Guid value);
 }

 [ComImport, Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 public interface IMFActivate {
  [PreserveSig] HResult GetAllocatedString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
  [PreserveSig] HResult ActivateObject(in Guid riid, [MarshalAs(UnmanagedType.Interface)] out object value);
 }

 [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 public interface IMFMediaBuffer {
  [PreserveSig] HResult Lock(out IntPtr buffer, out int maxLength, out int currentLength);
  [PreserveSig] HResult Unlock();
  [PreserveSig] HResult SetCurrentLength(int length);
 }

 [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 public interface IMFSample {
  [PreserveSig] HResult SetSampleTime(long time);
  [PreserveSig] HResult SetSampleDuration(long duration);
  [PreserveSig] HResult ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
  [PreserveSig] HResult AddBuffer(IMFMediaBuffer buffer);
 }
}
