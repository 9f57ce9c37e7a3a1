/*
 * Declares six enumerations for media class, playlist kind, container, location, music format and
 * node operation; each begins with a None member, and only the location enum is marked
 * Serializable.
 */
using System;
namespace MediaManager
{
    public enum MediaClassType
    {
        None,
        MUSIC,
        VIDEO,
        PICTURE,
        Firmware,
        MISC
    }
    public enum PlaylistType
    {
        None,
        AutoPlaylist,
        CustomPlaylist
    }
    public enum MediaContainerType
    {
        None,
        MEDIA_LIB,
        PLAY_LIST

    }
    [Serializable]
    public enum MediaLoacationType
    {
        None,
        PC,
        MP3
    }
    public enum MusicType
    {
        None,
        MP3,
        WMA
    }
    public enum MP3NodeOp
    {
        None,
        Add,
        Remove
    }
}
