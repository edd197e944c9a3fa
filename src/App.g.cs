// Stands for the App.g.cs that Silverlight's markup compiler generates from App.xaml.
using System;
using System.Windows;

namespace Silverlight5_Speex
{
    public partial class App : Application
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/Silverlight5_Speex;component/App.xaml", UriKind.Relative));
        }
    }
}
