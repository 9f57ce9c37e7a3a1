using System.Windows;
using System.Windows.Controls;

namespace MediaManager
{
    /// <summary>
    /// The PC and MP3 entries mirror each other: a library root followed by four media kinds.
    /// </summary>
    public enum TreeItemType
    {
        None,
        PCMediaLibrary,
        PCMusic,
        PCVideo,
        PCPicture,
        PCMisc,
        MP3MediaLibrary,
        MP3Music,
        MP3Video,
        MP3Picture,
        MP3Misc
    }
}
