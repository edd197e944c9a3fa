// Stands for the MainPage.g.cs that Silverlight's markup compiler generates from MainPage.xaml.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Silverlight5_Speex
{
    public partial class MainPage : UserControl
    {
        internal Grid LayoutRoot;
        internal MediaElement MediaPlayer;
        internal Button StartRecording;
        internal Button StopRecording;
        internal Button StartPlaying;
        internal Button StopPlaying;
        internal Slider Quality;
        internal ComboBox comboDeviceType;
        internal DataGrid RecordedFiles;
        internal DataGrid SourceDetailsFormats;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/Silverlight5_Speex;component/MainPage.xaml", UriKind.Relative));
            this.LayoutRoot = ((Grid)(this.FindName("LayoutRoot")));
            this.MediaPlayer = ((MediaElement)(this.FindName("MediaPlayer")));
            this.StartRecording = ((Button)(this.FindName("StartRecording")));
            this.StopRecording = ((Button)(this.FindName("StopRecording")));
            this.StartPlaying = ((Button)(this.FindName("StartPlaying")));
            this.StopPlaying = ((Button)(this.FindName("StopPlaying")));
            this.Quality = ((Slider)(this.FindName("Quality")));
            this.comboDeviceType = ((ComboBox)(this.FindName("comboDeviceType")));
            this.RecordedFiles = ((DataGrid)(this.FindName("RecordedFiles")));
            this.SourceDetailsFormats = ((DataGrid)(this.FindName("SourceDetailsFormats")));
        }
    }
}
