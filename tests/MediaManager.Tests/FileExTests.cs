/*
 * Exercises the FileEx helpers on real files in a temporary folder and on the string forms of MTP
 * device paths. It covers copying into folders that do not exist yet, repeated deletes, pattern
 * searches through subfolders, and splitting a numbered root such as 3:\ into a drive number and
 * an object ID.
 */
using System.Collections.Specialized;
using System.IO;
using MediaManager.ExternalDevicesAPI;
using Xunit;

namespace MediaManager.Tests
{
    public class FileExTests
    {
        [Fact]
        public void PCFilesAreFoundCopiedAndDeleted()
        {
            using (TestFiles files = new TestFiles())
            {
                string strSource = files.Create("a.mp3", "song");
                // None of the folders E, MUSIC and Artist exist yet, so Copy must create the whole
                // chain before it writes the file.
                string strTarget = Path.Combine(files.Folder, "E", "MUSIC", "Artist", "a.mp3");

                FileEx.Copy(strSource, strTarget);
                Assert.True(FileEx.Exists(strTarget));
                Assert.Equal("song", File.ReadAllText(strTarget));

                FileEx.Delete(strTarget);
                Assert.False(FileEx.Exists(strTarget));
                // Deleting a file that is already gone is expected to pass without an exception.
                FileEx.Delete(strTarget);
                Assert.False(FileEx.Exists(""));
                Assert.False(FileEx.Exists(null));
            }
        }

        [Fact]
        public void GetFilesFindsFilesInSubfoldersByPattern()
        {
            using (TestFiles files = new TestFiles())
            {
                string strSong = files.Create(Path.Combine("MUSIC", "x", "b.MP3"));
                string strPlaylist = files.Create("MYLIST.A3L");
                // Hidden: the dot hides the folder on Linux, the attribute the file on Windows.
                string strHidden = files.Create(Path.Combine(".MUSIC", "h.wma"));
                File.SetAttributes(strHidden, FileAttributes.Hidden);
                files.Create("c.txt");
                StringCollection found = new StringCollection();

                // The pattern list is split on semicolons and matched without regard to case, so
                // b.MP3 fits *.mp3 and MYLIST.A3L is found by its full name. c.txt matches none
                // and stays out, leaving exactly three paths in found.
                FileEx.GetFiles(files.Folder, "*.mp3;*.wma;MYLIST.A3L", ref found);

                Assert.Equal(3, found.Count);
                Assert.True(found.Contains(strSong));
                Assert.True(found.Contains(strPlaylist));
                Assert.True(found.Contains(strHidden));
            }
        }

        [Fact]
        public void MTPPathsAreTheNumberedRootsOfRegisteredDevices()
        {
            int nDrive;
            string strID;

            Assert.True(FileEx.IsMTPPath(@"3:\", out nDrive, out strID));
            Assert.Equal(3, nDrive);
            Assert.Equal("", strID);
            Assert.True(FileEx.IsMTPPath(@"12:\o1A2B", out nDrive, out strID));
            Assert.Equal(12, nDrive);
            Assert.Equal("o1A2B", strID);
            // A path with a drive letter is not an MTP path, and the out values are still reset to
            // 0 and an empty ID.
            Assert.False(FileEx.IsMTPPath(@"C:\Music\a.mp3", out nDrive, out strID));
            Assert.Equal(0, nDrive);
            Assert.Equal("", strID);
            Assert.False(FileEx.IsMTPPath("", out nDrive, out strID));
        }

        [Fact]
        public void MTPIDsAreToldFromDevicePaths()
        {
            // IsMTPID accepts the ID with or without its numbered root, but a root alone or a
            // named file under it is not an ID.
            Assert.True(FileEx.IsMTPID(@"3:\o1A2B"));
            Assert.True(FileEx.IsMTPID("o1A2B"));
            Assert.False(FileEx.IsMTPID(@"3:\Playlists\Mine.pla"));
            Assert.False(FileEx.IsMTPID(@"3:\"));
            Assert.False(FileEx.IsMTPID(""));
        }
    }
}
