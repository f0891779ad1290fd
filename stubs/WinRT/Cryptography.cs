// Stands in for the Windows Runtime on machines without it: the buffer that carries GATT values
// between the program and the simulated radio.
using Buffer = Windows.Storage.Streams.Buffer;

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        // The bytes are copied, so a later change to the caller's array does not alter a value
        // already handed to the radio.
        public static Buffer CreateFromByteArray(byte[] value) => new([.. value]);
    }
}

namespace Windows.Storage.Streams
{
    public sealed class Buffer(byte[] bytes)
    {
        internal byte[] Bytes => bytes;
    }
}
