/*
 * Exercises the Speex audio path and the page's serialization without the page loop. A synthetic
 * tone is encoded through a MemoryAudioSink at two qualities, decoded by CustomSourcePlayer, and
 * compared by length and loudness. The player's wave format is checked byte for byte, and a file
 * list is serialized and read back. Tone and Rms are shared with PageTests, which builds its
 * microphone input from Tone.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Silverlight5_Speex;
using Silverlight5_Speex.Audio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AudioTests
{
    /// <summary>
    /// Half a second of a 440 Hz tone in the microphone's format: 44100 Hz, 2 channels, 16 bits.
    /// </summary>
    public static byte[] Tone()
    {
        // 88200 bytes are 44100 16-bit samples, and i / 2 gives both channels of a frame the same
        // value. That makes 22050 stereo frames, half a second at 44100 Hz.
        var pcm = new byte[88200];
        for (int i = 0; i < pcm.Length / 2; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(i / 2 * 2 * Math.PI * 440 / 44100)));
        return pcm;
    }

    public static double Rms(byte[] pcm)
    {
        // Reads every two bytes as one signed sample in platform byte order; for Tone's amplitude
        // of 8000 this comes to about 8000 / √2 ≈ 5657.
        return Math.Sqrt(Enumerable.Range(0, pcm.Length / 2).Average(i => Math.Pow(BitConverter.ToInt16(pcm, i * 2), 2)));
    }

    static byte[] Encode(short quality, byte[] pcm)
    {
        var sink = new MemoryAudioSink { Quality = quality, SetWriter = new BinaryWriter(new MemoryStream()) };
        sink.CaptureSource = new CaptureSource { AudioCaptureDevice = CaptureDeviceConfiguration.GetDefaultAudioCaptureDevice() };
        sink.CaptureSource.Start();
        var encoded = sink.EncodeAudio(pcm);
        sink.CaptureSource.Stop();
        return encoded;
    }

    [Fact]
    public void RecordingDecodesToWholeFramesOfTheInput()
    {
        var tone = Tone();
        var low = Encode(1, tone);
        var high = Encode(10, tone);
        var decoded = new CustomSourcePlayer().Decode(high);

        // 44100 samples hold 68 whole frames of 640; the 580 left over wait for the next buffer.
        Assert.Equal(68 * 640 * 2, decoded.Length);
        // Decoded loudness must stay within 30 percent of the input's, and the higher quality must
        // cost more bytes.
        Assert.InRange(Rms(decoded) / Rms(tone), 0.7, 1.3);
        Assert.True(high.Length > low.Length);
    }

    [Fact]
    public void WaveFormatDescribesThePlayersPcm()
    {
        var format = new WaveFormatEx { FormatTag = 1, Channels = 2, SamplesPerSec = 44100, AvgBytesPerSec = 176400, BlockAlign = 4, BitsPerSample = 16 };

        Assert.Equal("0100020044AC000010B10200040010000000", format.ToHexString());
        Assert.Equal(10000000, format.AudioDurationFromBufferSize(176400));
    }

    [Fact]
    public void FileListReadsBackAsWritten()
    {
        var files = new ObservableCollection<FileItem>
        {
            new FileItem { FilePath = "1.spx", FileSize = 10, FileDuration = "00:00:01" },
            new FileItem { FilePath = "2.spx", FileSize = 20, FileDuration = "00:00:02" },
        };

        var read = (FileList)MainPage.WriteFromByte(MainPage.WriteFromObject(new FileList(files)));

        Assert.Equal(new[] { "1.spx/10/00:00:01", "2.spx/20/00:00:02" }, read._files.Select(f => f.FilePath + "/" + f.FileSize + "/" + f.FileDuration));
    }
}
