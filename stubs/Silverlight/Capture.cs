// Stand-in for the Silverlight 5 plug-in's audio capture (System.Windows.Media) and for the microphone:
// one device, 44100 Hz, 2 channels, 16 bits, PCM, that delivers the data chunk of the WAV file named by
// MICROPHONE_WAV in real time, in half-second buffers on the dispatcher loop, and silence past its end.
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

namespace System.Windows.Media
{
    public enum WaveFormatType
    {
        Pcm = 1,
    }

    public class AudioFormat
    {
        public int BitsPerSample { get; internal set; }
        public int Channels { get; internal set; }
        public int SamplesPerSecond { get; internal set; }
        public WaveFormatType WaveFormat { get; internal set; }
    }

    public class AudioCaptureDevice
    {
        public string FriendlyName { get; internal set; }
        public ReadOnlyCollection<AudioFormat> SupportedFormats { get; internal set; }
    }

    public static class CaptureDeviceConfiguration
    {
        static readonly AudioCaptureDevice microphone = new AudioCaptureDevice
        {
            FriendlyName = "Microphone stand-in (MICROPHONE_WAV)",
            SupportedFormats = Array.AsReadOnly(new[] { new AudioFormat { BitsPerSample = 16, Channels = 2, SamplesPerSecond = 44100, WaveFormat = WaveFormatType.Pcm } }),
        };

        public static bool AllowedDeviceAccess { get; private set; }

        public static ReadOnlyCollection<AudioCaptureDevice> GetAvailableAudioCaptureDevices()
        {
            return Array.AsReadOnly(new[] { microphone });
        }

        public static AudioCaptureDevice GetDefaultAudioCaptureDevice()
        {
            return microphone;
        }

        /// <summary>
        /// Stands for the consent prompt, answered yes.
        /// </summary>
        public static bool RequestDeviceAccess()
        {
            return AllowedDeviceAccess = true;
        }
    }

    public abstract class AudioSink
    {
        CaptureSource captureSource;

        public CaptureSource CaptureSource
        {
            get { return captureSource; }
            set
            {
                captureSource = value;
                captureSource.sink = this;
            }
        }

        protected internal abstract void OnCaptureStarted();
        protected internal abstract void OnCaptureStopped();
        protected internal abstract void OnFormatChange(AudioFormat audioFormat);
        protected internal abstract void OnSamples(long sampleTimeInHundredNanoseconds, long sampleDurationInHundredNanoseconds, byte[] sampleData);
    }

    public class CaptureSource
    {
        const long BufferTime = 5000000;
        const int BufferBytes = 88200;
        internal AudioSink sink;
        object capturing;

        public AudioCaptureDevice AudioCaptureDevice { get; set; }

        public void Start()
        {
            var run = capturing = new object();
            sink.OnCaptureStarted();
            sink.OnFormatChange(AudioCaptureDevice.SupportedFormats[0]);
            Deliver(run, Microphone(), 0, DateTime.Now);
        }

        /// <summary>
        /// Ends the delivery, then lets the sink know, before it returns.
        /// </summary>
        public void Stop()
        {
            capturing = null;
            sink.OnCaptureStopped();
        }

        void Deliver(object run, byte[] pcm, int buffer, DateTime started)
        {
            // Silverlight calls an AudioSink's OnSamples on a worker thread. This stub calls it on
            // the dispatcher loop, the same thread that runs the page's handlers.
            Deployment.Current.Dispatcher.BeginInvoke(started.AddTicks((buffer + 1) * BufferTime) - DateTime.Now, () =>
            {
                if (run != capturing)
                    return;
                Deliver(run, pcm, buffer + 1, started);
                var data = new byte[BufferBytes];
                var from = Math.Min((long)buffer * BufferBytes, pcm.Length);
                Array.Copy(pcm, from, data, 0, Math.Min(BufferBytes, pcm.Length - from));
                sink.OnSamples(buffer * BufferTime, BufferTime, data);
            });
        }

        /// <summary>
        /// The data chunk of the WAV file that MICROPHONE_WAV names, or nothing.
        /// </summary>
        static byte[] Microphone()
        {
            var path = Environment.GetEnvironmentVariable("MICROPHONE_WAV");
            var wav = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            for (int at = 12; at + 8 <= wav.Length; at += 8 + ((BitConverter.ToInt32(wav, at + 4) + 1) & ~1))
            {
                if (Encoding.ASCII.GetString(wav, at, 4) == "data")
                    return wav.AsSpan(at + 8, Math.Min(BitConverter.ToInt32(wav, at + 4), wav.Length - at - 8)).ToArray();
            }
            return new byte[0];
        }
    }
}
