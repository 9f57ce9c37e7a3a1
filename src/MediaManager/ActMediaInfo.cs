using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace MediaManager
{
    /// <summary>
    /// Describes a file for the media database. Its type comes from its extension, looked up in
    /// the extension lists of the settings each time, so a changed list takes effect at once.
    /// </summary>
    public class ActMediaInfo
    {
        private Dictionary<string, string> m_GlobalSetting;

        public ActMediaInfo(Dictionary<string, string> GlobalSetting)
        {
            m_GlobalSetting = GlobalSetting;
        }

        /// <summary>
        /// A Media element with Type, Key ("Music_" and a new GUID for music), Location and, for a
        /// file on the PC, Size; music also gets its tags and other media the file name as Title.
        /// A file whose extension is in no list gives null and is not added.
        /// </summary>
        public XmlElement GetDescription(string strPathName)
        {
            string strType = GetMediaType(Path.GetExtension(strPathName));
            if (string.IsNullOrEmpty(strType))
            {
                return null;
            }
            // Each description has a document of its own, so scans on the command thread and adds
            // on the window's thread never share one.
            XmlElement xmMedia = new XmlDocument().CreateElement("Media");
            if ("Music" == strType)
            {
                long lFileLength = 0;
                try
                {
                    MusicFile.GetDescription(ref xmMedia, strPathName, ref lFileLength);
                }
                catch (Exception)
                {
                    // The tag reader is closed once more after the tags are written, and that
                    // throws when it could not open the file; the "Unknown ..." tags stay.
                }
            }
            else
            {
                xmMedia.SetAttribute("Title", Path.GetFileNameWithoutExtension(strPathName));
            }
            // A file on an MTP player, such as 3:\MUSIC\a.mp3, has no size to read on the PC.
            if (File.Exists(strPathName))
            {
                xmMedia.SetAttribute("Size", new FileInfo(strPathName).Length.ToString());
            }
            xmMedia.SetAttribute("Type", strType);
            xmMedia.SetAttribute("Key", strType + "_" + Guid.NewGuid().ToString());
            xmMedia.SetAttribute("Location", strPathName);
            return xmMedia;
        }

        private string GetMediaType(string strExtension)
        {
            Dictionary<string, string> dTypes = new Dictionary<string, string>();
            dTypes["MusicsExtensions"] = "Music";
            dTypes["VideosExtensions"] = "Video";
            dTypes["PictruesExtensions"] = "Picture";
            dTypes["FirmwareExtensions"] = "Firmware";
            foreach (string strKey in dTypes.Keys)
            {
                string strExtensions;
                if (!m_GlobalSetting.TryGetValue(strKey, out strExtensions))
                {
                    continue;
                }
                foreach (string strItem in strExtensions.Split(';'))
                {
                    if (strItem.Trim().Length > 0 && string.Equals(strItem.Trim(), strExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        return dTypes[strKey];
                    }
                }
            }
            return "";
        }
    }
}
