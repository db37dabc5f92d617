using System.Security.Cryptography;

namespace LEGO.BCL
{
    /// <summary>
    /// CRC-32 (IEEE, as zip stores it). The hash is its 4 bytes, most significant first.
    /// </summary>
    public class Crc32 : HashAlgorithm
    {
        static readonly uint[] Table = new uint[256];

        uint _crc;

        static Crc32()
        {
            for (uint i = 0; i < 256; i++)
            {
                var c = i;
                for (var k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                Table[i] = c;
            }
        }

        public Crc32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        /// <summary>
        /// Runs the table over the bytes on a crc that is already inverted.
        /// </summary>
        internal static uint Update(uint crc, byte[] buffer, int offset, int count)
        {
            for (var i = offset; i < offset + count; i++)
                crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        public override void Initialize()
        {
            _crc = 0xFFFFFFFFu;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _crc = Update(_crc, array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            var crc = ~_crc;
            return new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
        }
    }
}
