/*
 * Checks MusicFile on files that hold no tags. It covers the defaults the constructor fills in,
 * the exception for an unsupported extension, and CopyTo, which builds a target path from a format
 * of placeholders.
 */
using System;
using System.IO;
using Xunit;

namespace MediaManager.Tests
{
    public class MusicFileTests
    {
        [Fact]
        public void Mp3WithoutReadableTagsGetsFileNameAsTitleAndUnknownTags()
        {
            using (TestFiles files = new TestFiles())
            {
                // The file's content is just "data", so no tag can be read and the title falls
                // back to the file name without its extension.
                MusicFile music = new MusicFile(files.Create("Cage.mp3"), MediaLoacationType.PC);

                Assert.Equal("Cage", music.SongTitle);
                Assert.Equal("Unknown Artist", music.Artist);
                Assert.Equal("Unknown Album", music.Album);
                Assert.Equal("Unknown Genre", music.Genre);
                Assert.Equal("Unknown Composer", music.Composer);
            }
        }

        [Fact]
        public void OtherExtensionIsNotSupported()
        {
            using (TestFiles files = new TestFiles())
            {
                // Assert.Throws demands the exact type Exception, not a subclass, along with this
                // exact message.
                Exception ex = Assert.Throws<Exception>(() => new MusicFile(files.Create("notes.txt"), MediaLoacationType.PC));
                Assert.Equal(".txt Not Support!", ex.Message);
            }
        }

        [Fact]
        public void CopyToFillsTheFormatWithPathSafeTagsAndCopiesTheFile()
        {
            using (TestFiles files = new TestFiles())
            {
                MusicFile music = new MusicFile(files.Create("Cage.mp3", "song bytes"), MediaLoacationType.PC);
                music.Artist = "AC/DC";
                music.Album = "..";
                music.Genre = "Rock";
                string strFormat = Path.Combine(files.Folder, "MUSIC", "{Artist}", "{Album}", "{Genre}-{Title}-{FileName}");

                Assert.True(music.CopyTo(strFormat));

                // AC/DC becomes AC_DC and .. becomes __, so each tag stays a single folder name;
                // {FileName} keeps its extension, giving Rock-Cage-Cage.mp3.
                string strTarget = Path.Combine(files.Folder, "MUSIC", "AC_DC", "__", "Rock-Cage-Cage.mp3");
                Assert.Equal("song bytes", File.ReadAllText(strTarget));
            }
        }
    }
}
