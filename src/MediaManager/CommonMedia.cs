using System;
using System.IO;

namespace MediaManager
{
    /// <summary>
    /// What every media file has: where it lies, its file name and its size. Where a file goes on
    /// a player depends on its kind, so each kind of media works that out itself.
    /// </summary>
    [Serializable]
    public abstract class CommonMedia
    {
        protected string m_strLocation;
        protected string m_strFileName;
        protected uint m_nSize;

        protected CommonMedia()
        {
        }

        protected CommonMedia(string strLocation, MediaLoacationType MediaLocType)
        {
            m_strLocation = strLocation;
            m_strFileName = Path.GetFileName(strLocation);
        }

        public abstract string GetLocation(string strPath);
    }
}
