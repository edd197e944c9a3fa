/*
 * Drives the whole page through the host, with each test in a fresh temporary home. The
 * constructor writes a 1.5-second tone as the microphone's WAV input, names the speaker's output
 * file, starts the plug-in and runs it briefly. Tests then post clicks and selections, run the
 * loop for set milliseconds so timers and capture fire, and check the text from Plugin.Show, the
 * .spx files in Documents and the speaker WAV. Record makes a recording, and Records checks its
 * layout and counts its records.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;

/// <summary>
/// The jobs of the page, through App and MainPage as the host joins them, in a home of their own.
/// </summary>
public class PageTests
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public PageTests()
    {
        // HOME is process-wide, so recordings land in this test's Documents folder only while
        // tests run one at a time.
        Environment.SetEnvironmentVariable("HOME", folder);
        folder = Directory.CreateDirectory(Path.Combine(folder, "Documents")).FullName;
        var wav = new MemoryStream();
        var writer = new BinaryWriter(wav);
        // The header gives the same 16-byte format that AudioTests expects from the player,
        // followed by a data chunk of 88200 × 3 = 264600 bytes, which is 1.5 seconds at 176400
        // bytes per second.
        writer.Write("RIFF\0\0\0\0WAVEfmt \x10\0\0\0"u8);
        writer.Write(Convert.FromHexString("0100020044AC000010B1020004001000"));
        writer.Write("data"u8);
        writer.Write(88200 * 3);
        for (int i = 0; i < 3; i++)
            writer.Write(AudioTests.Tone());
        File.WriteAllBytes(Path.Combine(folder, "mic.wav"), wav.ToArray());
        Environment.SetEnvironmentVariable("MICROPHONE_WAV", Path.Combine(folder, "mic.wav"));
        Environment.SetEnvironmentVariable("SPEAKER_WAV", Path.Combine(folder, "speaker.wav"));
        // The 100 ms run lets the started page settle before any test posts to it.
        Plugin.Start();
        Plugin.Run(100);
    }

    string Record()
    {
        Plugin.Post("click StartRecording");
        // 1400 ms of capture from the 1.5-second input gives two or three half-second records.
        Plugin.Run(1400);
        Plugin.Post("click StopRecording");
        Plugin.Run(50);
        return Directory.GetFiles(folder, "*.spx").OrderBy(f => f).Last();
    }

    /// <summary>
    /// How many half-second records the recording holds, read to its end; its header must be their whole seconds.
    /// </summary>
    static int Records(string spx)
    {
        var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(spx)));
        var seconds = reader.ReadInt32();
        int records = 0;
        // Each record is a 16-bit length followed by that many bytes, and a short final read fails
        // the equality. The seconds header must equal records / 2, so 3 records give 1.
        for (; reader.BaseStream.Position < reader.BaseStream.Length; records++)
        {
            var length = reader.ReadInt16();
            Assert.Equal(length, reader.ReadBytes(length).Length);
        }
        Assert.Equal(records / 2, seconds);
        return records;
    }

    [Fact]
    public void StartShowsThePage()
    {
        var page = Plugin.Show();

        Assert.Contains("Button StartRecording \"Start recording\" enabled", page);
        Assert.Contains("Button StopRecording \"Stop recording\" disabled", page);
        Assert.Contains("Button StopPlaying \"Stop\" disabled", page);
        Assert.Contains("Slider Quality 3", page);
        Assert.Contains("- Microphone stand-in", page);
    }

    [Fact]
    public void RecordWritesTheRecordingAndTheListThatTheNextStartShows()
    {
        var spx = Record();

        Assert.InRange(Records(spx), 2, 3);
        Assert.Contains("Button StopRecording \"Stop recording\" disabled", Plugin.Show());

        Plugin.Start();
        Plugin.Run(100);
        Assert.Contains("* FilePath=" + spx + "; FileSize=" + new FileInfo(spx).Length + "; FileDuration=00:00:01", Plugin.Show());
    }

    [Fact]
    public void PlayPlaysTheRecordingToTheEndAndStopCutsItShort()
    {
        var records = Records(Record());
        Plugin.Post("select RecordedFiles 0");
        Plugin.Post("click StartPlaying");
        Plugin.Run(2000);

        // The records decode to the whole frames of 640 samples that their half-seconds hold.
        var played = File.ReadAllBytes(Path.Combine(folder, "speaker.wav"));
        Assert.Equal("0100020044AC000010B10200040010000000", Convert.ToHexString(played, 20, 18));
        // For 3 records this is 132300 / 640 = 206 whole frames, or 263680 bytes. That is two
        // frames more than 3 × 68, so leftover samples carry from one record to the next.
        Assert.Equal(records * 44100 / 640 * 640 * 2, BitConverter.ToInt32(played, 42));
        Assert.True(AudioTests.Rms(played[46..]) > 1000);
        Assert.Contains("Button StartPlaying \"Play\" enabled", Plugin.Show());

        Plugin.Post("click StartPlaying");
        Plugin.Run(200);
        Plugin.Post("click StopPlaying");
        Plugin.Run(1000);
        // Stopping after 200 ms must leave at least one record's frames unplayed.
        Assert.InRange(BitConverter.ToInt32(File.ReadAllBytes(Path.Combine(folder, "speaker.wav")), 42), 1, (records - 1) * 68 * 640 * 2);
        Assert.Contains("Button StartPlaying \"Play\" enabled", Plugin.Show());
    }

    [Fact]
    public void PlayOfARemovedRecordingIsReportedToThePage()
    {
        File.Delete(Record());
        var error = new StringWriter();
        // HtmlWindow.Eval writes the page's scripts to standard error, so the unhandled-error
        // script is captured here.
        Console.SetError(error);
        Plugin.Post("select RecordedFiles 0");
        Plugin.Post("click StartPlaying");
        Plugin.Run(100);
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });

        Assert.StartsWith("throw new Error(\"Unhandled Error in Silverlight Application Could not find file", error.ToString());
        Assert.Single(error.ToString().Trim().Split('\n'));
        Assert.Contains("Button StartRecording \"Start recording\" enabled", Plugin.Show());
        Assert.True(File.Exists(Record()));
    }
}
