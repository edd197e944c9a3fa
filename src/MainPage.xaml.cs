/*
 * Runs recording and playback from the page. A record click opens a new timestamped .spx file,
 * attaches a MemoryAudioSink to the default microphone and starts a 200 ms timer. The timer shows
 * elapsed time and stops the recording once it passes the minute limit. Stopping adds the
 * recording to FileItems and rewrites recordedAudio.s2x, a 4-byte length followed by the list
 * serialized with DataContractSerializer; the page reads that file back when it loads. Playing
 * opens the selected file, reads its 4-byte duration header and hands the reader to a
 * CustomSourcePlayer set on the MediaElement. The page is its own DataContext, so bindings update
 * through NotifyPropertyChanged.
 */
using Silverlight5_Speex.Audio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Silverlight5_Speex
{
    public partial class MainPage : UserControl, INotifyPropertyChanged
    {
        #region Definition
        public MainPage()
        {
            InitializeComponent();

            this.Loaded += (s, e) =>
            {
                this.DataContext = this;

                timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(200),
                };

                timer.Tick += timer_Tick;
                path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "recordedAudio.s2x");
                if (reader != null)
                    reader.Close();

                // The list file holds a 4-byte length followed by that many bytes of a serialized
                // FileList; if the file is missing, the list stays empty.
                if (File.Exists(path))
                {
                    reader = new BinaryReader(File.Open(path, FileMode.Open));
                    var readDataSize = BitConverter.ToInt32(reader.ReadBytes(4), 0);
                    var dvc = reader.ReadBytes(readDataSize);

                    var fl = (FileList)WriteFromByte(dvc);
                    FileItems = fl._files;

                    reader.Close();
                }
                // Selecting the first entry raises SelectionChanged, which sets fileToPlay, so
                // Play works without a manual choice.
                RecordedFiles.SelectedIndex = 0;
            };
        }

        private MemoryAudioSink _sink;
        private CustomSourcePlayer _mediaSource;
        private DispatcherTimer timer;
        private short _quality = 3;
        /// <summary>
        /// Capture devices are queried once, when the page is built.
        /// </summary>
        private IEnumerable _audioDevices = CaptureDeviceConfiguration.GetAvailableAudioCaptureDevices();
        private ObservableCollection<FileItem> _files = new ObservableCollection<FileItem>();
        /// <summary>
        /// Path of the selected recording; while it is empty, Play does nothing.
        /// </summary>
        private string fileToPlay = "";
        private CaptureSource _captureSource;
        /// <summary>
        /// Shared with the sink, which writes to it and closes it; the page also reads its length
        /// when a recording stops.
        /// </summary>
        private BinaryWriter writer;
        private BinaryReader reader;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        public ObservableCollection<FileItem> FileItems
        {
            get { return _files; }
            set
            {
                _files = value;
                NotifyPropertyChanged("FileItems");
            }
        }

        public IEnumerable AudioDevices
        {
            get
            {
                return _audioDevices;
            }
        }

        public short QualityValue
        {
            get
            {
                return _quality;
            }
            set
            {
                _quality = value;
                NotifyPropertyChanged("QualityValue");
            }
        }

        string _timeSpan = "00:00:00";
        public string timeSpan { get { return _timeSpan; } set { _timeSpan = value; NotifyPropertyChanged("timeSpan"); } }

        int _recLimit = 2;
        public int RecLimit { get { return _recLimit; } set { _recLimit = value; NotifyPropertyChanged("RecLimit"); } }

        string _playTime = "00:00:00";
        public string PlayTime { get { return _playTime; } set { _playTime = value; NotifyPropertyChanged("PlayTime"); } }

        #region Timer and Record handling
        private void timer_Tick(object sender, EventArgs e)
        {
            if (_sink != null)
            {
                // RecLimit is in minutes. With 2, recording goes on while the elapsed count is at
                // most 120 s and stops on the first tick that sees more than that.
                if (_sink.timeSpan <= (_recLimit * 60))
                {
                    timeSpan = TimeSpan.FromSeconds(_sink.timeSpan).ToString();
                    PlayTime = timeSpan;
                }
                else
                    StopRec();
            }
            else
            {
                // With no sink, the timer only runs during playback, so it shows the player's
                // elapsed time.
                timeSpan = _mediaSource.timeSpan;
            }
        }
        private bool EnsureAudioAccess()
        {
            // Prompts the user only when access has not already been granted.
            return CaptureDeviceConfiguration.AllowedDeviceAccess
                || CaptureDeviceConfiguration.RequestDeviceAccess();
        }

        private string path = "";

        private void StartRecording_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAudioAccess()) return;
            long ticks = DateTime.Now.Ticks;

            // The current tick count gives each recording a distinct file name.
            path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ticks.ToString() + ".spx");

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            writer = new BinaryWriter(File.Open(path, FileMode.OpenOrCreate));


            AudioCaptureDevice device = CaptureDeviceConfiguration.GetDefaultAudioCaptureDevice();
            _captureSource = new CaptureSource()
            {
                AudioCaptureDevice = device
            };

            _sink = new MemoryAudioSink();
            _sink.CaptureSource = _captureSource;

            // The writer must reach the sink before Start, because OnCaptureStarted writes the
            // header through it.
            _sink.SetWriter = writer;
            // Quality is read from the slider at each start, not from QualityValue.
            _sink.Quality = (short)Quality.Value;

            _captureSource.Start();

            // Resets the backing field without a change notification; the next tick shows the new
            // count.
            _timeSpan = "00:00:00";
            timer.Start();
            StartRec();

        }

        private void StartRec()
        {
            StartRecording.IsEnabled = false;
            StopRecording.IsEnabled = true;
            StartPlaying.IsEnabled = false;
        }

        private void StopRecording_Click(object sender, RoutedEventArgs e)
        {
            StopRec();
        }


        private void StopRec()
        {
            var f = new FileItem();
            f.FilePath = path;
            // Path and size are taken before path is reused for the list file and before the
            // writer is closed.
            f.FileSize = writer.BaseStream.Length;
            f.FileDuration = timeSpan;

            FileItems.Add(f);
            FileList fl = new FileList(FileItems);


            var newFilesList = WriteFromObject(fl);

            // From here on, path names the list file; the next recording computes a new one.
            path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "recordedAudio.s2x");
            
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            
            BinaryWriter filesWriter = new BinaryWriter(File.Open(path, FileMode.OpenOrCreate));
            int dataSize = newFilesList.Length;
            // The length prefix lets the loader read exactly the serialized bytes.
            filesWriter.Write(dataSize);
            filesWriter.Write(newFilesList);


            // Stopping capture runs OnCaptureStopped, which rewrites the duration header and
            // closes the recording's writer.
            _captureSource.Stop();

            timer.Stop();
            writer.Close();
            filesWriter.Close();
            // Clearing the sink makes later timer ticks count as playback.
            _sink = null;

            StartRecording.IsEnabled = true;
            StopRecording.IsEnabled = false;
            StartPlaying.IsEnabled = true;
        }

        #endregion

        // pokrecemo plejer
        private void StartPlaying_Click(object sender, RoutedEventArgs e)
        {
            // A reader left from earlier playback or loading is closed before the next file is
            // opened.
            if (reader != null)
                reader.Close();

            if (fileToPlay != "")
            {
                reader = new BinaryReader(File.Open(fileToPlay, FileMode.Open));
                _mediaSource = new CustomSourcePlayer();
                // Reads the 4-byte header so the player starts at the first record. The shown
                // total is one second less; for example, a header of 10 shows "00:00:09".
                PlayTime = TimeSpan.FromSeconds(BitConverter.ToInt32(reader.ReadBytes(4), 0) - 1).ToString();

                // The reader must be set before SetSource, because opening the source leads to
                // sample requests that read from it.
                _mediaSource.SetReader = reader;
                MediaPlayer.SetSource(_mediaSource);


                StartPlaying.IsEnabled = false;
                StopPlaying.IsEnabled = true;
                StartRecording.IsEnabled = false;
            }

        }

        private void StopPlaying_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Stop();
            StopPlay();
        }

        private void MediaPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            // The timer starts only once the media is open, so its ticks find a
            // CustomSourcePlayer.
            timer.Start();
        }

        private void MediaPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            StopPlay();
        }


        private void StopPlay()
        {
            // Stopping the timer first keeps a tick from reading the player after it has been
            // cleared.
            timer.Stop();
            // Closes the reader and the recording's file.
            _mediaSource.cleanup();
            _mediaSource = null;

            StartPlaying.IsEnabled = true;
            StopPlaying.IsEnabled = false;
            StartRecording.IsEnabled = true;
        }

        #region Serialize Object/Byte

        public static byte[] WriteFromObject(FileList files)
        {
            // Serializes the list to DataContractSerializer's XML bytes; WriteFromByte reads the
            // same format back.
            MemoryStream ms = new MemoryStream();
            var dcs = new DataContractSerializer(typeof(FileList));
            dcs.WriteObject(ms, files);
            // ovim se dobije ceo slog ako koristis BinaryWriter
            byte[] buffer = ms.ToArray();
            ms.Close();
            ms.Dispose();
            return buffer;
        }

        public static object WriteFromByte(byte[] array)
        {
            MemoryStream ms = new MemoryStream(array);
            DataContractSerializer dcs = new DataContractSerializer(typeof(FileList));
            // Returns object, so callers cast the result to FileList.
            return dcs.ReadObject(ms);
        }

        #endregion

       
        #region Settings

        private void RecordedFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var added = e.AddedItems;
            // Only the first newly selected item is used; a change that only removes items keeps
            // the previous file.
            if (added.Count > 0)
                fileToPlay = ((FileItem)added[0]).FilePath;

        }

        #endregion

    }
}
