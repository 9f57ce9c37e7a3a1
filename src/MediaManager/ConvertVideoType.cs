namespace MediaManager
{
    /// <summary>
    /// The video type codes stored as vcVType, the numbers the converter takes as vType: AVI with
    /// a video bit rate is MPEG-4 (0), AVI without one is H.264 (11).
    /// </summary>
    public enum ConvertVideoType
    {
        VideoType_MPEG_4 = MediaManagerCoreWrapper.vt_AVI,
        VideoType_WMV = MediaManagerCoreWrapper.vt_WMV,
        VideoType_RMVB = MediaManagerCoreWrapper.vt_RMVB,
        VideoType_AMV = MediaManagerCoreWrapper.vt_AMV,
        VideoType_H264 = MediaManagerCoreWrapper.vt_AVIS
    }

    /// <summary>
    /// The conversion settings as the convert dialog reads them; the stream types are the same
    /// vcVType codes as ConvertVideoType.
    /// </summary>
    public class CConvCtrl
    {
        public enum StreamType
        {
            ST_WMV = ConvertVideoType.VideoType_WMV,
            ST_RMVB = ConvertVideoType.VideoType_RMVB,
            ST_AMV = ConvertVideoType.VideoType_AMV
        }
    }
}
