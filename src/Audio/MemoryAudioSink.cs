/*
 * Takes raw PCM buffers from a capture source, Speex-encodes them and appends each result to a
 * file through the BinaryWriter supplied via SetWriter, which must be set before capture starts.
 * The file begins with a 4-byte seconds count. That count is written as a placeholder on start and
 * overwritten with the final elapsed time on stop. After it come records, each a 2-byte length and
 * that many encoded bytes. Samples that don't fill a whole codec frame are held over for the next
 * buffer.
 */
using System;
using System.IO;
using NSpeex;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO.IsolatedStorage;

namespace Silverlight5_Speex.Audio
{
    public class MemoryAudioSink : AudioSink
    {
        /// <summary>
        /// Speex quality applied to the encoder when capture starts; the page sets it from its
        /// slider.
        /// </summary>
        private short _quality = 5;
        public short Quality { set { _quality = value; } }

        #region Private Members
        SpeexEncoder encoder = new SpeexEncoder(BandMode.UltraWide);
        #endregion

        public MemoryAudioSink() : base() { }

        private int _timeSpan = 0;
        /// <summary>
        /// Whole seconds since capture started, updated with each buffer; the page stops recording
        /// once this passes its limit.
        /// </summary>
        public int timeSpan { get { return _timeSpan; } set { _timeSpan = value; } }

        private MemoryStream _stream;
        private int _length;

        BinaryWriter writer;

        DateTime recTime;



        public BinaryWriter SetWriter
        {
            set
            {
                writer = value;
            }
        }

        #region Public Properties
        public MemoryStream BackingStream
        {
            get
            {
                return _stream;
            }
        }

        public int Length
        {
            get
            {
                return _length;
            }
        }

        int numBuffers = 0;
        short encodedByteSize = 0;
        // Samples short of a whole codec frame, kept for the next buffer.
        short[] leftover = new short[0];


        #endregion

        #region Protected Methods
        protected override void OnCaptureStarted()
        {

            // Quality is applied here, so a value set after construction still takes effect.
            encoder.Quality = _quality;

            // Reserves the 4-byte header; OnCaptureStopped seeks back and overwrites it.
            writer.Write(BitConverter.GetBytes(timeSpan));

            recTime = DateTime.Now;
            _timeSpan = 0;
        }
        protected override void OnCaptureStopped()
        {
            writer.Seek(0, SeekOrigin.Begin);
            // Writes the final elapsed seconds into the header, then closes the writer and its
            // file.
            writer.Write(BitConverter.GetBytes(timeSpan));
            writer.Close();

        }
        protected override void OnFormatChange(AudioFormat audioFormat)
        {
            // Only PCM is accepted, because EncodeAudio reads each buffer as 16-bit samples.
            if (audioFormat.WaveFormat != WaveFormatType.Pcm)
                throw new InvalidOperationException("MemoryAudioSink supports only PCM audio format.");
        }
        protected override void OnSamples(long sampleTimeInHundredNanoseconds, long sampleDurationInHundredNanoseconds, byte[] sampleData)
        {
            numBuffers++;

            byte[] encodedBuffer = EncodeAudio(sampleData);
            _timeSpan = (int)DateTime.Now.Subtract(recTime).TotalSeconds;

            #region Write to file
            try
            {
                // When EncodeAudio returns null because no whole frame was ready, reading its
                // length throws here and no record is written for that buffer. The length is
                // stored as a signed 16-bit value, which the player reads back the same way.
                encodedByteSize = (short)encodedBuffer.Length;
                writer.Write(BitConverter.GetBytes(encodedByteSize));
                writer.Write(encodedBuffer);
            }
            catch (Exception)
            {
            }
            #endregion
        }
        public byte[] EncodeAudio(byte[] rawData)
        {
            // Example: 100 held-over samples plus a 1280-byte buffer give 100 + 640 = 740 samples.
            // With a frame size of 640, 640 samples are encoded and 100 are kept.
            int numSamples = leftover.Length + rawData.Length / 2;
            short[] samples = new short[numSamples];
            leftover.CopyTo(samples, 0);

            //In the sample framework, the data is provided as a byte array, so the short
            //values need to be constructed from the data.
            for (int i = 0; i < rawData.Length; i += 2)
            {
                samples[leftover.Length + i / 2] = BitConverter.ToInt16(rawData, i);
            }


            // Only whole codec frames are encoded; leftover samples, fewer than FrameSize, wait
            // for the next buffer.
            numSamples -= (numSamples % encoder.FrameSize);
            leftover = new short[samples.Length - numSamples];
            Array.Copy(samples, numSamples, leftover, 0, leftover.Length);
            // The output buffer is as large as the raw input, which bounds the encoded bytes for
            // each call.
            byte[] outputBuffer = new byte[rawData.Length];

            int encodedBytes = encoder.Encode(samples, 0, numSamples, outputBuffer, 0, outputBuffer.Length);

            byte[] encodedBuffer = null;
            // Null is returned when nothing was encoded.
            if (encodedBytes != 0)
            {
                encodedBuffer = new byte[encodedBytes];
                // skapiranje enkodovanog zvuka
                Array.Copy(outputBuffer, 0, encodedBuffer, 0, encodedBytes);
            }

            return encodedBuffer;
        }

        #endregion
    }
}
