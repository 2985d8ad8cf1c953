// Stand-in for fo-dicom 4 (not served by any registry): Dicom.IO.Buffer.IByteBuffer and
// MemoryByteBuffer (bytes held in memory), and Dicom.IO.PinnedIntArray (the int array rendered
// images hold their pixels in; fo-dicom pins it for native access, which no caller here uses).
namespace Dicom.IO.Buffer
{
    public interface IByteBuffer
    {
        byte[] Data { get; }
        uint Size { get; }
    }

    public class MemoryByteBuffer : IByteBuffer
    {
        public MemoryByteBuffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
        public uint Size => (uint)Data.Length;
    }
}

namespace Dicom.IO
{
    public sealed class PinnedIntArray
    {
        public PinnedIntArray(int count)
        {
            Data = new int[count];
        }

        public int[] Data { get; }
    }
}
