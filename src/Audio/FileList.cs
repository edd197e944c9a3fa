using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Silverlight5_Speex.Audio
{
    /// <summary>
    /// The list of recordings as DataContractSerializer writes it to recordedAudio.s2x.
    /// </summary>
    [DataContract]
    public class FileList
    {
        [DataMember]
        public ObservableCollection<FileItem> _files;

        public FileList(ObservableCollection<FileItem> files)
        {
            _files = files;
        }
    }
}
