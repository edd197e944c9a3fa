// Stand-in for the Silverlight 5 plug-in's media pipeline (MediaStreamSource, MediaElement) and for the
// speaker: a source's samples are played in real time on the dispatcher loop and, when SPEAKER_WAV names
// a file, written there as a WAV file whose fmt chunk is the stream's CodecPrivateData.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace System.Windows.Media
{
    public enum MediaStreamType
    {
        Audio,
    }

    public enum MediaSourceAttributesKeys
    {
        CanSeek,
        Duration,
    }

    public enum MediaStreamAttributeKeys
    {
        CodecPrivateData,
    }

    public enum MediaSampleAttributeKeys
    {
    }

    public enum MediaStreamSourceDiagnosticKind
    {
    }

    public class MediaStreamDescription
    {
        public MediaStreamDescription(MediaStreamType type, IDictionary<MediaStreamAttributeKeys, string> mediaStreamAttributes)
        {
            MediaAttributes = mediaStreamAttributes;
        }

        public IDictionary<MediaStreamAttributeKeys, string> MediaAttributes { get; private set; }
    }

    public class MediaStreamSample
    {
        /// <summary>
        /// The description and attributes arguments are not kept, unlike Silverlight's
        /// MediaStreamSample, which exposes them as the MediaStreamDescription and Attributes
        /// properties.
        /// </summary>
        public MediaStreamSample(MediaStreamDescription mediaStreamDescription, Stream stream, long offset, long count, long timestamp, IDictionary<MediaSampleAttributeKeys, string> attributes)
        {
            Stream = stream;
            Offset = offset;
            Count = count;
            Timestamp = timestamp;
        }

        public Stream Stream { get; private set; }
        public long Offset { get; private set; }
        public long Count { get; private set; }
        public long Timestamp { get; private set; }
    }

    public abstract class MediaStreamSource
    {
        internal System.Windows.Controls.MediaElement element;

        protected internal abstract void OpenMediaAsync();
        protected internal abstract void SeekAsync(long seekToTime);
        protected internal abstract void GetSampleAsync(MediaStreamType mediaStreamType);
        protected abstract void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription);
        protected abstract void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind);
        protected internal abstract void CloseMedia();

        /// <summary>
        /// Only the first stream is used, and the source attributes, Duration and CanSeek among
        /// them, are ignored.
        /// </summary>
        protected void ReportOpenMediaCompleted(IDictionary<MediaSourceAttributesKeys, string> mediaStreamAttributes, IEnumerable<MediaStreamDescription> availableMediaStreams)
        {
            element.Opened(availableMediaStreams.First());
        }

        /// <summary>
        /// timeSeekedTo is ignored. Seeked restarts the playback clock at zero whatever position is
        /// reported.
        /// </summary>
        protected void ReportSeekCompleted(long timeSeekedTo)
        {
            element.Seeked();
        }

        protected void ReportGetSampleCompleted(MediaStreamSample mediaStreamSample)
        {
            element.Sampled(mediaStreamSample);
        }
    }
}

namespace System.Windows.Controls
{
    public class MediaElement : FrameworkElement
    {
        MediaStreamSource source;
        // A new token on every SetSource and Stop; what was posted under an older one is dropped.
        object playing;
        byte[] format;
        DateTime started;
        long playedTo;
        BinaryWriter speaker;

        /// <summary>
        /// AutoPlay is false unless set, unlike Silverlight, where MediaElement.AutoPlay defaults
        /// to true. While it is false, this stub never asks the source for samples.
        /// </summary>
        public bool AutoPlay { get; set; }
        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;

        public void SetSource(MediaStreamSource mediaStreamSource)
        {
            Stop();
            if (source != null)
                source.CloseMedia();
            source = mediaStreamSource;
            source.element = this;
            Post(TimeSpan.Zero, source.OpenMediaAsync);
        }

        public void Stop()
        {
            playing = new object();
            if (speaker != null)
                speaker.Close();
            speaker = null;
        }

        void Post(TimeSpan delay, Action action)
        {
            var token = playing;
            Deployment.Current.Dispatcher.BeginInvoke(delay, () =>
            {
                if (token == playing)
                    action();
            });
        }

        internal void Opened(MediaStreamDescription description)
        {
            format = Convert.FromHexString(description.MediaAttributes[MediaStreamAttributeKeys.CodecPrivateData]);
            Post(TimeSpan.Zero, () => source.SeekAsync(0));
        }

        internal void Seeked()
        {
            Post(TimeSpan.Zero, () =>
            {
                MediaOpened?.Invoke(this, new RoutedEventArgs());
                started = DateTime.Now;
                playedTo = 0;
                if (AutoPlay)
                    source.GetSampleAsync(MediaStreamType.Audio);
            });
        }

        /// <summary>
        /// Plays the sample at its timestamp, then asks for the next; a sample with no stream ends the
        /// media once the last one has played.
        /// </summary>
        internal void Sampled(MediaStreamSample sample)
        {
            if (sample.Stream == null)
            {
                Post(started.AddTicks(playedTo) - DateTime.Now, () =>
                {
                    Stop();
                    MediaEnded?.Invoke(this, new RoutedEventArgs());
                });
                return;
            }
            Post(started.AddTicks(sample.Timestamp) - DateTime.Now, () =>
            {
                var pcm = new byte[sample.Count];
                sample.Stream.Position = sample.Offset;
                sample.Stream.ReadExactly(pcm);
                Speak(pcm);
                // Bytes 8 to 11 of WAVEFORMATEX are its average bytes per second.
                playedTo = sample.Timestamp + pcm.Length * 10000000L / BitConverter.ToInt32(format, 8);
                source.GetSampleAsync(MediaStreamType.Audio);
            });
        }

        void Speak(byte[] pcm)
        {
            var path = Environment.GetEnvironmentVariable("SPEAKER_WAV");
            if (string.IsNullOrEmpty(path))
                return;
            if (speaker == null)
            {
                speaker = new BinaryWriter(File.Create(path));
                speaker.Write("RIFF"u8);
                speaker.Write(0);
                speaker.Write("WAVEfmt "u8);
                speaker.Write(format.Length);
                speaker.Write(format);
                speaker.Write("data"u8);
                speaker.Write(0);
            }
            speaker.Write(pcm);
            var length = (int)speaker.BaseStream.Length;
            speaker.Seek(4, SeekOrigin.Begin);
            speaker.Write(length - 8);
            speaker.Seek(24 + format.Length, SeekOrigin.Begin);
            speaker.Write(length - 28 - format.Length);
            speaker.Seek(0, SeekOrigin.End);
            speaker.Flush();
        }
    }
}
