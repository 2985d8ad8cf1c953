// Stand-in for fo-dicom 4 (not served by any registry): Dicom.IO.Buffer.IByteBuffer and
// MemoryByteBuffer (bytes held in memory), and Dicom.IO.PinnedIntArray (an int array pinned for
// native access, as rendered images hold their pixels).
using System;
using System.Runtime.InteropServices;

namespace Dicom.IO.Buffer
{
    public interface IByteBuffer
    {
        byte[] Data { get; }
        uint Size { get; }
        byte[] GetByteRange(int offset, int count);
    }

    public class MemoryByteBuffer : IByteBuffer
    {
        public MemoryByteBuffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
        public uint Size => (uint)Data.Length;

        public byte[] GetByteRange(int offset, int count)
        {
            var range = new byte[count];
            Array.Copy(Data, offset, range, 0, count);
            return range;
        }
    }
}

namespace Dicom.IO
{
    public sealed class PinnedIntArray : IDisposable
    {
        private GCHandle _handle;

        public PinnedIntArray(int count) : this(new int[count]) { }

        public PinnedIntArray(int[] data)
        {
            Data = data;
            _handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            Pointer = _handle.AddrOfPinnedObject();
        }

        public int[] Data { get; }
        public int Count => Data.Length;
        public IntPtr Pointer { get; private set; }

        ~PinnedIntArray() => Dispose();

        public void Dispose()
        {
            if (_handle.IsAllocated) _handle.Free();
            Pointer = IntPtr.Zero;
        }
    }
}
