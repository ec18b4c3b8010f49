using System;
using System.IO;

namespace QuickSupport.Streaming {
 /// <summary>
 /// Framing of one encoded video packet: a fixed 16-byte header of width, height, sequence and data
 /// length (32-bit each, in the machine's byte order), followed by the data.
 /// </summary>
 sealed class H264Packet {
  private const int HeaderLength = 16;
  internal int Width { get; set; }
  internal int Height { get; set; }
  internal int Sequence { get; set; }
  internal byte[] Data { get; set; }
  internal byte[] Write() {
   byte[] bytes = new byte[HeaderLength + Data.Length];
   int offset = 0;
   foreach (int value in new[] { Width, Height, Sequence, Data.Length }) { BitConverter.GetBytes(value).CopyTo(bytes, offset); offset += 4; }
   Data.CopyTo(bytes, HeaderLength);
   return bytes;
  }
  internal static H264Packet Read(byte[] bytes) {
   if (bytes.Length < HeaderLength) throw new IOException("H.264 패킷 머리글 부족");
   // The data length must match exactly what follows the header, so a cut or padded packet fails.
   int length = BitConverter.ToInt32(bytes, 12);
   if (length != bytes.Length - HeaderLength) throw new IOException("H.264 패킷 길이 오류");
   byte[] data = new byte[length]; Buffer.BlockCopy(bytes, HeaderLength, data, 0, length);
   return new H264Packet { Width = BitConverter.ToInt32(bytes, 0), Height = BitConverter.ToInt32(bytes, 4), Sequence = BitConverter.ToInt32(bytes, 8), Data = data };
  }
 }
}
