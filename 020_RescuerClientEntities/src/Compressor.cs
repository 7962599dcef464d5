/*
 * Compresses a byte array into the standalone LZMA layout: 5 bytes of coder properties, then the
 * input length as 8 little-endian bytes, then the compressed data.
 */
using SevenZip;
using SevenZip.Compression.LZMA;
using System.IO;

namespace Rescuer.Client.Entities
{
    public class Compressor
    {
        static readonly int dictionary = 1 << 23;
        static readonly CoderPropID[] propIDs = new CoderPropID[]
        {
            CoderPropID.DictionarySize,
            CoderPropID.PosStateBits,
            CoderPropID.LitContextBits,
            CoderPropID.LitPosBits,
            CoderPropID.Algorithm,
            CoderPropID.NumFastBytes,
            CoderPropID.MatchFinder,
            CoderPropID.EndMarker
        };

        /// <summary>
        /// Values pair with propIDs by position: an 8 MiB dictionary, pb 2, lc 3, lp 0, algorithm
        /// 2, 128 fast bytes, bt4 match finder and no end marker, so a decoder must rely on the
        /// stored length.
        /// </summary>
        static readonly object[] _properties = new object[]
        {
            dictionary,
            2,
            3,
            0,
            2,
            128,
            @"bt4",
            false
        };

        static internal byte[] CompressToLzma(byte[] inputBytes)
        {
            byte[] outputBytes = null;
            Encoder encoder = new Encoder();
            encoder.SetCoderProperties(propIDs, _properties);

            using (var input = new MemoryStream(inputBytes))
            {
                using (var output = new MemoryStream())
                {
                    encoder.WriteCoderProperties(output);
                    long fileSize = input.Length;

                    // Writes the length low byte first, e.g. 1000 bytes gives E8 03 00 00 00 00 00
                    // 00.
                    for (int i = 0; i < 8; i++)
                        output.WriteByte((byte)(fileSize >> (8 * i)));

                    // Passing -1 for both sizes makes the encoder read the input stream to its
                    // end.
                    encoder.Code(input, output, -1, -1, null);
                    outputBytes = output.ToArray();
                }
            }

            return outputBytes;
        }
    }
}
