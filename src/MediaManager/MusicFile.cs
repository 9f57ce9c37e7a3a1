/*
 * Builds a serializable record for one .mp3 or .wma file. The constructor checks the file, reads
 * its tags through MetaDataReader in ReadMusicTags, then replaces blank tags with defaults. The
 * XML attribute properties let XmlSerializer save the record and rebuild it through the
 * parameterless constructor. GetLocation and CopyTo turn the tags into folder names through
 * ToPathSegment. The static GetDescription pair writes the same tags, with nearly the same
 * defaults, straight onto an XmlElement without building an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

using WMFMetadataReader;

namespace MediaManager
{
    [Serializable]
    public class MusicFile : CommonMedia
    {
        #region Define variables

        private string m_strArtist;			//the artist
        private string m_strAlbum;			//the album
        private string m_strGenre;			//the genre
        private uint m_nRated;				//the rated
        private string m_strSongTitle;		//the song title
        private string m_strComposer;		//the composer
        private string m_strDuration;		//the duration

        /// <summary>
        /// Filled from the track tag when that tag parses as a whole number. No property exposes
        /// this field, so XmlSerializer does not write it.
        /// </summary>
        private uint m_nTrackNumber;		

        //the key is file ext name (.mp3 or .wma),the value is music type enun(MP3 or WMA)
        [XmlIgnore]
        private Dictionary<string, MusicType> m_ExtensionMap = new Dictionary<string, MusicType>();

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="strLocation">file location</param>
        public MusicFile(string strLocation, MediaLoacationType  MediaLocType)
            : base(strLocation,MediaLocType)
        {			            
            // A missing file, or one with any of the excluded attributes below, makes the
            // constructor return early. The tag fields and size are then still unassigned, and
            // nothing is thrown.
            if (!File.Exists(strLocation)) return;
            
            //get the attribute of the file
            FileInfo f = new FileInfo(strLocation);

            //check the attributes,only need the common attribute,ignore system,hidden,devices,compressed etc.
            if ((f.Attributes & (FileAttributes.System | FileAttributes.Directory |
                FileAttributes.Device | FileAttributes.Compressed |
                FileAttributes.Offline | FileAttributes.Encrypted)) != 0) return;

            // The map is filled separately for each instance here. ToLower lets ".MP3" match,
            // while any other extension, such as ".flac", throws before any tag is read.
            m_ExtensionMap[".mp3"] = MusicType.MP3;
            m_ExtensionMap[".wma"] = MusicType.WMA;

            string strExt = f.Extension.ToLower();
            if (!m_ExtensionMap.ContainsKey(strExt))
            {
                throw new Exception(strExt + " Not Support!");
            }

            // Every tag is blanked first so that the fallback checks below see an empty string,
            // not null, for any tag ReadMusicTags never reaches.
            m_strArtist = m_strAlbum = m_strDuration = m_strGenre = m_strSongTitle = m_strComposer = "";
            MusicType mtEnum;
            m_ExtensionMap.TryGetValue(strExt, out mtEnum);	//get the music type from map

            m_nSize = (uint)f.Length;

            //get music common attributes from the file's metadata.
            ReadMusicTags(strLocation);
						
            // Only blank tags are replaced. A title falls back to the bare file name, so
            // C:\Music\song.mp3 becomes "song". Artist, album, genre and composer get fixed
            // Unknown labels, while duration and track get no fallback.
            if (m_strSongTitle.Length == 0)
            {
                m_strSongTitle = Path.GetFileNameWithoutExtension(strLocation);
            }

            if (m_strArtist.Length == 0)
            {
                m_strArtist = "Unknown Artist";
            }

            if (m_strAlbum.Length == 0)
            {
                m_strAlbum = "Unknown Album";
            }

            if (m_strGenre.Length == 0)
            {
                m_strGenre = "Unknown Genre";
            }

            if (m_strComposer.Length == 0)
            {
                m_strComposer = "Unknown Composer";
            }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild the object. This path
        /// reads no file and leaves every field at its default.
        /// </summary>
        public MusicFile()
        {

        }

        #endregion

        #region Properity
        /// <summary>
        /// Attribute:the music name's artist
        /// Operation:get/set Artist
        /// Accessor:public 
        /// </summary>
        [XmlAttribute(AttributeName = "Artist")]
        public string Artist
        {
            get { return m_strArtist; }
            set { m_strArtist = value; }
        }

        [XmlAttribute(AttributeName = "Composer")]
        public string Composer
        {
            get { return m_strComposer; }
            set { m_strComposer = value; }
        }

        /// <summary>
        /// Attribute:the music name's duration
        /// Operation:get/set Duration
        /// Accessor:public 
        /// </summary>
        [XmlAttribute(AttributeName = "Duration")]
        public string Duration
        {
            get { return m_strDuration; }
            set { m_strDuration = value; }
        }

        /// <summary>
        /// Attribute:the music name's album
        /// Operation:get/set Album
        /// Accessor:public 
        /// </summary>
        [XmlAttribute(AttributeName = "Album")]
        public string Album
        {
            get { return m_strAlbum; }
            set { m_strAlbum = value; }
        }

        /// <summary>
        /// Attribute:the music name's genre
        /// Operation:get/set Genre
        /// Accessor:public 
        /// </summary>
        [XmlAttribute(AttributeName = "Genre")]
        public string Genre
        {
            get { return m_strGenre; }
            set { m_strGenre = value; }
        }

        /// <summary>
        /// Attribute:the music name's rated
        /// Operation:get/set Rated
        /// Accessor:public 
        /// </summary>
        [XmlAttribute(AttributeName = "Rated")]
        public uint nRated
        {
            get { return m_nRated; }
            set { m_nRated = value; }
        }

        /// <summary>
        /// Attribute:the music name's title
        /// Operation: get/set SongTitle
        /// Accessor:public 
        /// </summary>
        [XmlAttribute(AttributeName = "SongTitle")]
        public string SongTitle
        {
            get { return m_strSongTitle; }
            set { m_strSongTitle = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// 解析mp3文件
        /// </summary>
        /// <param name="FileFullPath"></param>
        public void ReadID3Tags(string FileFullPath)
        {
            // The path must contain a backslash. The folder part goes to the Shell namespace and
            // the rest to ParseName; with no backslash, the second Substring call throws.
            string sFileName = FileFullPath.Substring(FileFullPath.LastIndexOf(@"\") + 1);
            string sFilePath = FileFullPath.Substring(0, FileFullPath.LastIndexOf(@"\"));

            Shell32.Shell shell = new Shell32.ShellClass();
            Shell32.Folder dir = shell.NameSpace(sFilePath);
            Shell32.FolderItem fItem = dir.ParseName(sFileName);
            // When the Shell finds no such item, every field is left as it was. Otherwise the file
            // name and location are set as well, which ReadMusicTags does not do.
            if (fItem != null)
            {
                m_strFileName = sFileName.Trim();
                m_strArtist = dir.GetDetailsOf(fItem, 9).Trim();
                m_strAlbum = dir.GetDetailsOf(fItem, 17).Trim();
                m_strSongTitle = dir.GetDetailsOf(fItem, 10).Trim();
                m_strGenre = dir.GetDetailsOf(fItem, 20).Trim();
                m_strDuration = dir.GetDetailsOf(fItem, 21).Trim();
                string[] details = new string[25];
                for (int i = 0; i < 25; i++)
                {
                    try
                    {
                        details[i] = dir.GetDetailsOf(fItem, i);
                    }
                    catch
                    {
                    }
                }
                m_strLocation = FileFullPath.Trim();
                // A track value that is empty or not a plain whole number makes uint.Parse throw.
                // The exception is swallowed, so the previous track number stays.
                try
                {
                    m_nTrackNumber = uint.Parse(dir.GetDetailsOf(fItem, 19));
                }
                catch
                {	//not in mp3 file ID3tag, maybe
                }
            }
            fItem = null;
            dir = null;
            shell = null;
        }

        /// <summary>
        /// Follows the same flow as ReadID3Tags, but the artist comes from a different Shell detail
        /// column. The same backslash precondition applies.
        /// </summary>
        public void ReadWMATags(string FileFullPath)
        {
            string sFileName = FileFullPath.Substring(FileFullPath.LastIndexOf(@"\") + 1);
            string sFilePath = FileFullPath.Substring(0, FileFullPath.LastIndexOf(@"\"));

            Shell32.Shell shell = new Shell32.ShellClass();
            Shell32.Folder dir = shell.NameSpace(sFilePath);
            Shell32.FolderItem fItem = dir.ParseName(sFileName);
            if (fItem != null)
            {
                m_strFileName = sFileName.Trim();
                string[] allDetails = new string[34];
                for (int i = 0; i < 34; i++)
                {
                    try
                    {
                        allDetails[i] = dir.GetDetailsOf(fItem, i).Trim();
                    }
                    catch
                    {
                    }
                }
                m_strArtist = dir.GetDetailsOf(fItem, 16).Trim();
                m_strAlbum = dir.GetDetailsOf(fItem, 17).Trim();
                m_strSongTitle = dir.GetDetailsOf(fItem, 10).Trim();
                m_strGenre = dir.GetDetailsOf(fItem, 20).Trim();
                m_strDuration = dir.GetDetailsOf(fItem, 21).Trim();
                string[] details = new string[25];
                for (int i = 0; i < 25; i++)
                {
                    try
                    {
                        details[i] = dir.GetDetailsOf(fItem, i);
                    }
                    catch
                    {
                    }
                }
                m_strLocation = FileFullPath.Trim();
                try
                {
                    m_nTrackNumber = uint.Parse(dir.GetDetailsOf(fItem, 19));
                }
                catch
                {	//not in wma file ID3tag, maybe
                }
            }
            fItem = null;
            dir = null;
            shell = null;
        }

        //get media tags through WindowsMediaFileMetaData.dll
        public void ReadMusicTags(string strFileFullPath)
        {
            MetaDataReader reader = new MetaDataReader();                      //打开Metadata读取器
            try
            {
                // The constructor relies on this method swallowing every exception, so an
                // unreadable file still yields a record with default tags.
                reader.Open(strFileFullPath);

                m_strArtist = reader.GetFieldByName("Author");                 //artist
                m_strAlbum = reader.GetFieldByName("WM/AlbumTitle");           //album
                m_strSongTitle = reader.GetFieldByName("Title");               //title
                m_strGenre = reader.GetFieldByName("WM/Genre");                //genre
                m_strDuration = reader.GetFieldByName("Duration");             //duration
                // A track such as "3/12" or an empty string makes uint.Parse throw. The inner
                // catch keeps the read going, so the composer is still fetched.
                string strTrack = reader.GetFieldByName("WM/Track");                //trackno
                try
                {
                    m_nTrackNumber = uint.Parse(strTrack);
                }
                catch{}
                m_strComposer = reader.GetFieldByName("WM/Composer");          //composer

                // Any exception from Open or a field read jumps past Close and leaves the fields
                // set up to that point; the reader is still released below.
                reader.Close();
            }
            catch (Exception)
            {
                //filter all exception of the media files
            }
            finally
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// 得到一个媒体文件相对于U盘根的位置
        /// MUSIC\\艺术家名\\专辑名\\歌名.扩展名
        /// </summary>
        /// <param name="strPath">需要添加的路径</param>
        /// <returns>字符串</returns>
        public override string GetLocation(string strPath)
        {
            // strPath must be non-empty, since its last character is indexed. A root such as E:
            // gains a backslash, so artist "AC/DC", album "Live" and file name x.mp3 give
            // E:\MUSIC\AC_DC\Live\x.mp3.
            string strRelPath = strPath;

            if (strRelPath[strRelPath.Length - 1] != '\\')
                strRelPath += "\\";

            strRelPath += @"MUSIC\" + ToPathSegment(m_strArtist) + @"\" + ToPathSegment(m_strAlbum) + @"\" + m_strFileName;

            return strRelPath;
        }

        /// <summary>
        /// 按照format写入新文件
        /// </summary>
        /// <param name="strPathFormat">路径格式化串</param>
        /// <returns>拷贝是否成功</returns>
        public bool CopyTo(string strPathFormat)
        {
            // Placeholders are replaced case-sensitively. Tag values pass through ToPathSegment,
            // but {FileName} is inserted as is. For example, D:\{Artist}\{Title}.mp3 with artist
            // AC/DC and title Hi yields D:\AC_DC\Hi.mp3.
            strPathFormat = strPathFormat.Replace("{Album}", ToPathSegment(m_strAlbum));
            strPathFormat = strPathFormat.Replace("{Artist}", ToPathSegment(m_strArtist));
            strPathFormat = strPathFormat.Replace("{Title}", ToPathSegment(m_strSongTitle));
            strPathFormat = strPathFormat.Replace("{Genre}", ToPathSegment(m_strGenre));
            strPathFormat = strPathFormat.Replace("{FileName}", m_strFileName);

            // The whole folder chain is created when missing, since CreateDirectory builds every
            // absent parent.
            if (!Directory.Exists(Path.GetDirectoryName(strPathFormat)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(strPathFormat));
            }

            // An existing destination is left untouched and the method still returns true. So true
            // means the file is present, not that it was copied just now; copy errors surface as
            // exceptions rather than as false.
            if (!File.Exists(strPathFormat))
            {
                File.Copy(m_strLocation, strPathFormat, false);
            }

            return true;
        }

        /// <summary>
        /// Writes tag attributes onto xmMedia without creating a MusicFile. A missing file returns
        /// before touching xmMedia or lFileLength.
        /// </summary>
        internal static void GetDescription(ref System.Xml.XmlElement xmMedia, string strPathname, ref long lFileLength)
        {
            if (!System.IO.File.Exists(strPathname)) return;
            MetaDataReader mTags = new MetaDataReader();
            try
            {
                // Blank tags take the same defaults as the constructor, with two differences:
                // Duration is written exactly as read, and Track gets its own Unknown label.
                mTags.Open(strPathname);
                //音乐属性
                xmMedia.SetAttribute("Artist", GetDescription(ref mTags, "Author", "Unknown Artist"));
                xmMedia.SetAttribute("Album", GetDescription(ref mTags, "WM/AlbumTitle", "Unknown Album"));
                xmMedia.SetAttribute("Title", GetDescription(ref mTags, "Title", System.IO.Path.GetFileNameWithoutExtension(strPathname)));
                xmMedia.SetAttribute("Genre", GetDescription(ref mTags, "WM/Genre", "Unknown Genre"));
                xmMedia.SetAttribute("Duration", mTags.GetFieldByName("Duration"));
                xmMedia.SetAttribute("Composer", GetDescription(ref mTags, "WM/Composer", "Unknown Composer"));
                xmMedia.SetAttribute("Track", GetDescription(ref mTags, "WM/Track", "Unknown Track"));

                mTags.Close();
            }
            catch (Exception)
            {
                // If opening or any read fails, every attribute except Duration is reset to its
                // default. This replaces any values already written in the try block.
                xmMedia.SetAttribute("Artist", "Unknown Artist");
                xmMedia.SetAttribute("Album", "Unknown Album");
                xmMedia.SetAttribute("Title", System.IO.Path.GetFileNameWithoutExtension(strPathname));
                xmMedia.SetAttribute("Genre", "Unknown Genre");
                xmMedia.SetAttribute("Composer", "Unknown Composer");
                xmMedia.SetAttribute("Track", "Unknown Track");
            }
            finally
            {
                mTags.Close();
                // This runs on success and on failure alike, so lFileLength is set after a failed
                // tag read as well.
                System.IO.FileInfo NewFile = new System.IO.FileInfo(strPathname);
                lFileLength = NewFile.Length;
            }
        }

        //turn a tag value into a single folder or file name component
        private static string ToPathSegment(string strValue)
        {
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(strValue))
                return strValue;

            char[] chars = strValue.ToCharArray();
            char[] invalid = Path.GetInvalidFileNameChars();
            // Each character that the platform forbids in a file name becomes an underscore, so
            // AC/DC turns into AC_DC.
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                    chars[i] = '_';
            }
            string strSegment = new string(chars);
            // A value made only of dots and spaces has its dots turned to underscores. For
            // example, ".." would name the parent folder, so it becomes "__".
            if (strSegment.Trim(' ', '.').Length == 0)
                strSegment = strSegment.Replace('.', '_');
            return strSegment;
        }

        internal static string GetDescription(ref MetaDataReader MReader, string strField, string strDefault)
        {
            // A null or empty field yields strDefault, so callers of this helper never write an
            // empty value for a defaulted tag.
            string strTmp = MReader.GetFieldByName(strField);
            if (string.IsNullOrEmpty(strTmp))
                return strDefault;
            else
                return strTmp;
        }

        #endregion
    }
}
