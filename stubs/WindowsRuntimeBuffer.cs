// Stand-in for the Windows runtime's buffers: IBuffer, InputStreamOptions and AsBuffer, a buffer over
// (a part of) a byte array, so that what a read puts into it lands in that array.
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public enum InputStreamOptions
    {
        Partial = 1
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new WindowsRuntimeBuffer(source, 0, source.Length);
        }

        public static IBuffer AsBuffer(this byte[] source, int offset, int length)
        {
            return new WindowsRuntimeBuffer(source, offset, length);
        }
    }

    internal sealed class WindowsRuntimeBuffer : IBuffer
    {
        internal WindowsRuntimeBuffer(byte[] array, int offset, int length)
        {
            Array = array;
            Offset = offset;
            Length = (uint)length;
        }

        internal byte[] Array { get; private set; }

        internal int Offset { get; private set; }

        public uint Length { get; private set; }
    }
}
