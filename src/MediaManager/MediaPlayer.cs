/*
 * Declares three enumerations for playback state, playback operation and play mode; only the
 * play-mode enum gives its members explicit values, running from 0 to 4.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using WMFSDKWrapper;

namespace MediaManager
{
    public enum PlayState
    {
        None,
        PlayState,
        PauseState
    }
    public enum PlayOperation
    {
        Start,
        Restart,
        Resume,
        Pause,
        Stop
        
    }
    public enum PlayMode2
    {
        None = 0,
        Sequential = 1,
        Random = 2,
        RepeatSingle = 3, 
        RepeatAll = 4
    }
}
