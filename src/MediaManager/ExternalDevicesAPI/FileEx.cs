using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MediaManager.ExternalDevicesAPI
{
    /// <summary>
    /// File operations on PC paths and on the paths of MTP devices. An MTP device is reached as the
    /// root "N:\" that MediaManagerCoreWrapper.RegisterMTPDevice gives for drive number N, and
    /// below it by a device path such as "3:\MUSIC\song.mp3" or an object ID such as "3:\o1A2B".
    /// </summary>
    public static class FileEx
    {
        private static Regex m_regMTPPath = new Regex(@"^(\d+):\\(.*)$");

        /// <summary>
        /// "3:\" gives drive 3 and "", "3:\o1A2B" gives drive 3 and "o1A2B". A drive letter or any
        /// other path gives false, drive 0 and "".
        /// </summary>
        public static bool IsMTPPath(string strPath, out int nDrive, out string strID)
        {
            nDrive = 0;
            strID = "";
            Match match = m_regMTPPath.Match(strPath ?? "");
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out nDrive) || nDrive <= 0)
            {
                nDrive = 0;
                return false;
            }
            strID = match.Groups[2].Value;
            return true;
        }

        /// <summary>
        /// An object ID names a device object by itself; a device path has folders or an
        /// extension. Both a bare ID and "N:\" followed by an ID are accepted.
        /// </summary>
        public static bool IsMTPID(string strPath)
        {
            int nDrive;
            string strID;
            if (IsMTPPath(strPath, out nDrive, out strID))
            {
                strPath = strID;
            }
            return !string.IsNullOrEmpty(strPath) && strPath.IndexOfAny(new char[] { '\\', '/', '.', ':' }) < 0;
        }

        public static bool Exists(string strPath)
        {
            int nDrive;
            string strID;
            if (string.IsNullOrEmpty(strPath))
            {
                return false;
            }
            if (IsMTPPath(strPath, out nDrive, out strID))
            {
                if (IsMTPID(strID))
                {
                    return MediaManagerCoreWrapper.MTPExists_ID(nDrive, strID);
                }
                return MediaManagerCoreWrapper.MTPExists(nDrive, strID);
            }
            return File.Exists(strPath);
        }

        public static void Delete(string strPath)
        {
            int nDrive;
            string strID;
            if (IsMTPPath(strPath, out nDrive, out strID))
            {
                if (IsMTPID(strID))
                {
                    MediaManagerCoreWrapper.MTPDelete_ID(nDrive, strID);
                }
                else
                {
                    MediaManagerCoreWrapper.MTPDelete(nDrive, strID);
                }
                return;
            }
            if (File.Exists(strPath))
            {
                File.Delete(strPath);
            }
        }

        /// <summary>
        /// Copies a file between the PC and a device or within the PC, making the target's folder
        /// first. An existing target is replaced.
        /// </summary>
        public static void Copy(string strSource, string strTarget)
        {
            int nDrive;
            string strPath;
            if (IsMTPPath(strTarget, out nDrive, out strPath))
            {
                MediaManagerCoreWrapper.MTPCreateDirectory(nDrive, Path.GetDirectoryName(strPath));
                MediaManagerCoreWrapper.MTPCopy(nDrive, strSource, strPath, true);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(strTarget));
            if (IsMTPPath(strSource, out nDrive, out strPath))
            {
                MediaManagerCoreWrapper.MTPCopy(nDrive, strPath, strTarget, true);
                return;
            }
            File.Copy(strSource, strTarget, true);
        }

        /// <summary>
        /// Every file under the folder, subfolders included, whose name fits one of the
        /// ';'-separated patterns, such as "*.mp3;*.wma" or "MYLIST.A3L".
        /// </summary>
        public static void GetFiles(string strFolder, string strPatterns, ref StringCollection sc)
        {
            int nDrive;
            string strPath;
            string[] patterns = strPatterns.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (IsMTPPath(strFolder, out nDrive, out strPath))
            {
                GetMTPFiles(nDrive, strPath, patterns, ref sc);
                return;
            }
            if (!Directory.Exists(strFolder))
            {
                return;
            }
            EnumerationOptions options = new EnumerationOptions();
            options.RecurseSubdirectories = true;
            options.IgnoreInaccessible = true;
            // Hidden and system files are found too, as Directory.GetFiles finds them.
            options.AttributesToSkip = 0;
            foreach (string strFile in Directory.EnumerateFiles(strFolder, "*", options))
            {
                if (IsMatch(Path.GetFileName(strFile), patterns))
                {
                    sc.Add(strFile);
                }
            }
        }

        private static void GetMTPFiles(int nDrive, string strFolder, string[] patterns, ref StringCollection sc)
        {
            FindFiles.Win32.FindData findData = new FindFiles.Win32.FindData();
            using (FindFiles.Win32.SafeFindHandle handle = MediaManagerCoreWrapper.MTPFindFirstFile(nDrive, strFolder, findData))
            {
                if (handle.IsInvalid)
                {
                    return;
                }
                StringBuilder sbName = new StringBuilder(256);
                int bIsDir;
                while (MediaManagerCoreWrapper.MTPFindNextFile(nDrive, handle, sbName, out bIsDir))
                {
                    string strPath = string.IsNullOrEmpty(strFolder) ? sbName.ToString() : strFolder + "\\" + sbName.ToString();
                    if (bIsDir != 0)
                    {
                        GetMTPFiles(nDrive, strPath, patterns, ref sc);
                    }
                    else if (IsMatch(sbName.ToString(), patterns))
                    {
                        sc.Add(string.Format("{0}:\\{1}", nDrive, strPath));
                    }
                }
                MediaManagerCoreWrapper.MTPFindClose(nDrive, handle);
            }
        }

        private static bool IsMatch(string strFileName, string[] patterns)
        {
            foreach (string strPattern in patterns)
            {
                if (strPattern.StartsWith("*") ? strFileName.EndsWith(strPattern.Substring(1), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(strFileName, strPattern, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
