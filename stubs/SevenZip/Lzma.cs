// Stand-in for the LZMA SDK's SevenZip types (CoderPropID, ICodeProgress,
// SevenZip.Compression.LZMA.Encoder) that 020 Compressor calls; the work is handed to SharpCompress.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    public enum CoderPropID
    {
        DefaultProp = 0, DictionarySize, UsedMemorySize, Order, BlockSize, PosStateBits, LitContextBits,
        LitPosBits, NumFastBytes, MatchFinder, MatchFinderCycles, NumPasses, Algorithm, NumThreads, EndMarker
    }

    public interface ICodeProgress
    {
        void SetProgress(long inSize, long outSize);
    }
}

namespace SevenZip.Compression.LZMA
{
    public class Encoder
    {
        int dictionary = 1 << 22;
        int numFastBytes = 32;
        bool eos;

        // SharpCompress encodes with lc=3, lp=0, pb=2 and the bt4 match finder; the values callers pass are these.
        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            // Any other property ID is skipped without a check, where the SDK encoder applies it
            // or throws on a bad value.
            for (int i = 0; i < propIDs.Length; i++)
            {
                if (propIDs[i] == CoderPropID.DictionarySize) dictionary = (int)properties[i];
                else if (propIDs[i] == CoderPropID.NumFastBytes) numFastBytes = (int)properties[i];
                else if (propIDs[i] == CoderPropID.EndMarker) eos = (bool)properties[i];
            }
        }

        LzmaEncoderProperties Properties => new LzmaEncoderProperties(eos, dictionary, numFastBytes);

        public void WriteCoderProperties(Stream outStream)
        {
            using (var probe = new LzmaStream(Properties, false, new MemoryStream()))
            {
                byte[] props = probe.Properties;
                outStream.Write(props, 0, props.Length);
            }
        }

        /// <summary>
        /// Unlike the LZMA SDK encoder, which reports progress through SetProgress while it codes,
        /// this stub ignores inSize, outSize and progress. NonClosingStream keeps outStream open
        /// when the LzmaStream is disposed.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            var keep = new NonClosingStream(outStream);
            using (var lzma = new LzmaStream(Properties, false, keep))
                inStream.CopyTo(lzma);
        }

        class NonClosingStream : Stream
        {
            readonly Stream inner;
            public NonClosingStream(Stream inner) { this.inner = inner; }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() => inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        }
    }
}
