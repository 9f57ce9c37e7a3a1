using System;
using System.Windows;
using System.Windows.Media;


namespace MediaManager.Media
{
    /// <summary>
    /// Wraps a WPF MediaPlayer with a play state and two timers: a slider-refresh timer and a
    /// photo-advance timer.
    /// </summary>
    public class MediaManagerPlayer
    {
        #region Field

        //enum状态名称的表示：将当前状态作为前缀，可选选项如下：
        //      PlayState有三个值： Stop ，Play，Pause
        private PlayState m_PlayState;

        //creat a mediaplayer
        System.Windows.Media.MediaPlayer theMediaPlayer = new MediaPlayer();

        //creat a timer for slider
        System.Windows.Threading.DispatcherTimer MediaPlayerSliderTimer = new System.Windows.Threading.DispatcherTimer();

        //creat a timer for phto
        System.Windows.Threading.DispatcherTimer m_PhotoTimer = new System.Windows.Threading.DispatcherTimer();

        bool m_bIsShow = true;

        #endregion

        /// <summary>
        /// The slider timer is set to 500 ms to refresh playback position, and the photo timer to 4
        /// s per picture; intervals are set here but neither timer is started.
        /// </summary>
        public MediaManagerPlayer()
        {
            //create a timer of slider and  picture 
            this.MediaPlayerSliderTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            this.m_PhotoTimer.Interval = new TimeSpan(0, 0, 0, 4);
        }
    }
}
