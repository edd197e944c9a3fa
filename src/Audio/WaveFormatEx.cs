using System;
using System.IO;

namespace Silverlight5_Speex.Audio
{
    /// <summary>
    /// The WAVEFORMATEX structure that tells the media pipeline the format of the PCM it is handed.
    /// </summary>
    public class WaveFormatEx
    {
        public short FormatTag;
        public short Channels;
        public int SamplesPerSec;
        public int AvgBytesPerSec;
        public short BlockAlign;
        public short BitsPerSample;
        public short Size;
        public byte[] ext;

        /// <summary>
        /// The fields in WAVEFORMATEX order, little-endian, then ext, as hexadecimal digits for
        /// MediaStreamAttributeKeys.CodecPrivateData.
        /// </summary>
        public string ToHexString()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(FormatTag);
            writer.Write(Channels);
            writer.Write(SamplesPerSec);
            writer.Write(AvgBytesPerSec);
            writer.Write(BlockAlign);
            writer.Write(BitsPerSample);
            writer.Write(Size);
            if (ext != null)
                writer.Write(ext);
            return Convert.ToHexString(stream.ToArray());
        }

        /// <summary>
        /// How long that many bytes play, in 100-nanosecond units.
        /// </summary>
        public long AudioDurationFromBufferSize(uint audioDataSize)
        {
            return audioDataSize * 10000000L / AvgBytesPerSec;
        }
    }
}
