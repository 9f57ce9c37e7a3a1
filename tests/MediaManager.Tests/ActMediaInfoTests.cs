/*
 * Checks how ActMediaInfo turns a path into a Media element. The file's extension is looked up in
 * the four extension lists of a settings dictionary to pick the Type. The element also carries
 * Key, Location, Title and, for music, placeholder tags. Each test builds its files in a TestFiles
 * folder, which is deleted when the using block ends.
 */
using System.Collections.Generic;
using System.Xml;
using Xunit;

namespace MediaManager.Tests
{
    public class ActMediaInfoTests
    {
        /// <summary>
        /// Builds a fresh dictionary on each call, so a test may change its copy without touching
        /// another test. Each value is a semicolon-separated list of extensions with their dots,
        /// and the key names are used as they stand.
        /// </summary>
        private static Dictionary<string, string> Settings()
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            settings["MusicsExtensions"] = ".mp3;.wma";
            settings["PictruesExtensions"] = ".jpg;.jpeg;.png;.bmp";
            settings["VideosExtensions"] = ".wmv;.avi;.asf;.mpeg";
            settings["FirmwareExtensions"] = ".fw;.fwu";
            return settings;
        }

        [Fact]
        public void MusicFileIsDescribedWithItsSizeAndUnknownTags()
        {
            using (TestFiles files = new TestFiles())
            {
                // The content "12345" is five bytes, which is why Size is expected as "5"; the
                // upper-case .MP3 must still match ".mp3" in the music list.
                string strPath = files.Create("Cage.MP3", "12345");

                XmlElement xmMedia = new ActMediaInfo(Settings()).GetDescription(strPath);

                Assert.Equal("Media", xmMedia.Name);
                Assert.Equal("Music", xmMedia.GetAttribute("Type"));
                Assert.StartsWith("Music_", xmMedia.GetAttribute("Key"));
                Assert.Equal(strPath, xmMedia.GetAttribute("Location"));
                Assert.Equal("5", xmMedia.GetAttribute("Size"));
                Assert.Equal("Cage", xmMedia.GetAttribute("Title"));
                Assert.Equal("Unknown Artist", xmMedia.GetAttribute("Artist"));
                Assert.Equal("Unknown Album", xmMedia.GetAttribute("Album"));
                Assert.Equal("Unknown Track", xmMedia.GetAttribute("Track"));

                // A file on an MTP player is described from its path, with no size.
                XmlElement xmDevice = new ActMediaInfo(Settings()).GetDescription(@"3:\MUSIC\Cage.mp3");
                Assert.Equal("Music", xmDevice.GetAttribute("Type"));
                Assert.Equal(@"3:\MUSIC\Cage.mp3", xmDevice.GetAttribute("Location"));
                Assert.False(xmDevice.HasAttribute("Size"));
            }
        }

        [Fact]
        public void TheSettingsExtensionListsDecideTheType()
        {
            using (TestFiles files = new TestFiles())
            {
                Dictionary<string, string> settings = Settings();
                ActMediaInfo mediaInfo = new ActMediaInfo(settings);
                string strPicture = files.Create("photo.jpg");
                string strVideo = files.Create("clip.avi");
                string strOther = files.Create("notes.txt");

                Assert.Equal("Picture", mediaInfo.GetDescription(strPicture).GetAttribute("Type"));
                Assert.Equal("photo", mediaInfo.GetDescription(strPicture).GetAttribute("Title"));
                Assert.Equal("Video", mediaInfo.GetDescription(strVideo).GetAttribute("Type"));
                // notes.txt is in none of the four lists, so GetDescription is expected to return
                // null instead of an element.
                Assert.Null(mediaInfo.GetDescription(strOther));

                // The dictionary is changed after mediaInfo was built, and the next call is
                // expected to see the change: .avi now appears only in the firmware list, so the
                // same file becomes Firmware.
                settings["VideosExtensions"] = ".wmv";
                settings["FirmwareExtensions"] = ".fw;.avi";
                Assert.Equal("Firmware", mediaInfo.GetDescription(strVideo).GetAttribute("Type"));
            }
        }
    }
}
