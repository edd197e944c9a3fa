/*
 * Feeds Silverlight's media pipeline from a file of Speex records, each a 2-byte length followed
 * by that many encoded bytes, and decodes one record into 16-bit PCM per sample request. The
 * caller hands in a BinaryReader already positioned past the file's 4-byte header through
 * SetReader, then gives the instance to a MediaElement. OpenMediaAsync describes the audio stream,
 * and GetSampleAsync then pulls records until the reader reaches the end of its stream. Decode
 * turns each record into sample bytes. With each sample, the running timestamp and a wall-clock
 * elapsed string move forward.
 */
using System;
using System.Windows.Media;
using System.IO;
using NSpeex;
using System.Collections.Generic;
using System.Globalization;

namespace Silverlight5_Speex.Audio
{
    public class CustomSourcePlayer : MediaStreamSource
    {
        /// <summary>
        /// Elapsed playback time as "hh:mm:ss", refreshed after each sample and read by the page's
        /// timer.
        /// </summary>
        private string _timeSpan = "00:00:00";
        public string timeSpan { get { return _timeSpan; } set { _timeSpan = value; } }

        BinaryReader reader;
        /// <summary>
        /// Must be set before the source is handed to a MediaElement, because GetAudioSample and
        /// cleanup use the reader directly.
        /// </summary>
        public BinaryReader SetReader { set { reader = value; } }

        #region Constants
        private const int _audioBitsPerSample = 16;
        private const int _audioChannels = 2;
        private const int _audioSampleRate = 44100;
        #endregion
        #region Private Members
        /// <summary>
        /// Presentation time of the next sample in 100-nanosecond ticks; it grows by each decoded
        /// buffer's duration.
        /// </summary>
        private long _currentAudioTimeStamp = 0;
        /// <summary>
        /// Offset into each sample's stream; it stays 0 because every sample gets a fresh stream
        /// that holds only its own decoded bytes.
        /// </summary>
        private int _audioStreamOffset = 0;
        MemoryStream memStream = new MemoryStream();
        short encodedByteSize = 0;
        WaveFormatEx _waveFormat = new WaveFormatEx();
        private Dictionary<MediaSampleAttributeKeys, string> _emptySampleDict = new Dictionary<MediaSampleAttributeKeys, string>();
        /// <summary>
        /// A single ultra-wideband decoder serves every record of the stream, in file order.
        /// </summary>
        private SpeexDecoder decoder = new SpeexDecoder(BandMode.UltraWide, true);
        private MediaStreamDescription _audioDesc;
        DateTime playTime;

        #endregion
        #region Media Stream Source Overrides
        protected override void SeekAsync(long seekToTime)
        {
            // Reports completion at the requested time without moving the reader, so playback goes
            // on from the current record.
            ReportSeekCompleted(seekToTime);
        }

        protected override void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind)
        {
            throw new NotSupportedException();
        }

        protected override void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription)
        {
            throw new NotSupportedException();
        }

        protected override void OpenMediaAsync()
        {
            // Start point for the wall-clock elapsed time shown in timeSpan.
            playTime = DateTime.Now;
            _timeSpan = "00:00:00";

            // Tell the MediaStreamSource to start operating now by providing the
            // minimal attributes and description for audio. 
            Dictionary<MediaSourceAttributesKeys, string> mediaSourceAttributes = new Dictionary<MediaSourceAttributesKeys, string>();
            List<MediaStreamDescription> mediaStreamDescriptions = new List<MediaStreamDescription>();

            _audioDesc = PrepareAudio();

            mediaStreamDescriptions.Add(_audioDesc);

            // The stream is declared with zero duration and no seeking, so the pipeline simply
            // pulls samples until the end-of-stream sample.
            mediaSourceAttributes[MediaSourceAttributesKeys.Duration]
                = TimeSpan.FromSeconds(0).Ticks.ToString(CultureInfo.InvariantCulture);

            mediaSourceAttributes[MediaSourceAttributesKeys.CanSeek]
                = false.ToString();

            // Return the completed message with the description
            ReportOpenMediaCompleted(mediaSourceAttributes, mediaStreamDescriptions);
        }
        private MediaStreamDescription PrepareAudio()
        {
            // 44100 samples × 2 channels × 16 bits / 8 = 176400 bytes per second.
            var averageBytesPerSecond = _audioSampleRate * _audioChannels * _audioBitsPerSample / 8;

            // Populate the WaveFormatEx struct with our
            // audio information.
            _waveFormat = new WaveFormatEx();
            _waveFormat.BitsPerSample = _audioBitsPerSample;
            _waveFormat.AvgBytesPerSec = averageBytesPerSecond;
            _waveFormat.Channels = _audioChannels;
            // Bytes per sample frame: 2 channels × 2 bytes.
            _waveFormat.BlockAlign = 4;
            _waveFormat.ext = null;
            // Format tag 1 is the standard WAVE PCM tag.
            _waveFormat.FormatTag = 1;
            _waveFormat.SamplesPerSec = _audioSampleRate;
            _waveFormat.Size = 0;


            Dictionary<MediaStreamAttributeKeys, string> streamAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
            // The PCM format reaches the pipeline as the wave format's hex string in the codec
            // private data.
            streamAttributes[MediaStreamAttributeKeys.CodecPrivateData] = _waveFormat.ToHexString();
            return new MediaStreamDescription(MediaStreamType.Audio, streamAttributes);

        }
        protected override void CloseMedia()
        {
            cleanup();
        }

        public void cleanup()
        {
            // Closes the reader passed in through SetReader, together with its file; CloseMedia
            // calls this, and so does the page when playback stops.
            reader.Close();
        }
        protected override void GetSampleAsync(MediaStreamType mediaStreamType)
        {
            GetAudioSample();
        }
        private void GetAudioSample()
        {
            MediaStreamSample _audioSample;

            // Each pass consumes exactly one record. The length prefix is read as a signed 16-bit
            // value, which matches how the recorder writes it.
            if (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                encodedByteSize = BitConverter.ToInt16(reader.ReadBytes(2), 0);
                byte[] tempBuffer = Decode(reader.ReadBytes(encodedByteSize));

                // A fresh stream per sample, so the offset stays 0 and the length is the whole
                // decoded buffer.
                memStream = new MemoryStream(tempBuffer);

                _audioSample = new MediaStreamSample(
                    _audioDesc, memStream, _audioStreamOffset, memStream.Length, _currentAudioTimeStamp, _emptySampleDict);



                // Advances by the duration the wave format gives this many bytes, so the next
                // sample follows this one in time.
                _currentAudioTimeStamp += _waveFormat.AudioDurationFromBufferSize((uint)memStream.Length);
            }
            else
            {
                // A sample with a null stream tells the pipeline that the stream has ended, which
                // leads to the page's MediaEnded handler.
                _audioSample = new MediaStreamSample(
                    _audioDesc, null, 0, 0, 0, _emptySampleDict);
            }

            ReportGetSampleCompleted(_audioSample);
            // Wall-clock time since OpenMediaAsync, cut to whole seconds; for example, 75.6 s
            // gives "00:01:15".
            _timeSpan = TimeSpan.FromSeconds((int)DateTime.Now.Subtract(playTime).TotalSeconds).ToString();

        }

        #endregion

        #region Public Methods
        public byte[] Decode(byte[] encodedData)
        {
            try
            {
                // The output array holds up to 88200 samples, one second at the declared rate and
                // channels, which bounds what a single record can decode to.
                short[] samples = new short[_audioSampleRate * _audioChannels];
                // Returns the number of samples written into the array, and that count sets how
                // many bytes the record yields.
                int decodedSamples = decoder.Decode(encodedData, 0, encodedData.Length, samples, 0, false);

                // Two bytes per 16-bit sample; for example, 640 samples give a 1280-byte buffer.
                byte[] decodedBuffer = new byte[decodedSamples * 2];

                try
                {
                    for (int i = 0, j = 0; i < decodedSamples; i++, j += 2)
                    {
                        // Each sample's bytes are copied in BitConverter's order into consecutive
                        // pairs of the output.
                        var bytes = BitConverter.GetBytes(samples[i]);
                        decodedBuffer[j] = bytes[0];
                        decodedBuffer[j + 1] = bytes[1];
                    }
                }
                catch (Exception)
                {
                    return decodedBuffer;
                }
                return decodedBuffer;
            }
            catch (Exception)
            {
                // A decode failure goes on to the caller with its own cause.
                throw;
            }
        }
        #endregion
    }
}
