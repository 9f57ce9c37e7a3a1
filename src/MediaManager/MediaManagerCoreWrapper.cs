/*
 * Declares the managed bindings to the native core library and to shell32, plus a few static
 * helpers that wrap them. The helpers hand fixed 256-character StringBuilder buffers and
 * out-parameters to native calls and turn the results into strings, collections and dictionaries.
 * Where a native call has both a path form and an _ID form, the helpers test the argument with
 * FileEx and pick one. GetAllItems shows the call order the playlist readers need: open
 * (InitialPlaylist or MTPOpenPlaylist_ID), read entries until a call returns false, then release
 * or close. MTP locations are written as a drive number, a colon and a backslash, the same form
 * RegisterMTPDevice returns.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Security.Permissions;

namespace MediaManager
{
    /// <summary>
    /// In the .NET Framework code access security model, this Assert means callers higher up the
    /// stack are not checked for unmanaged-code permission when they reach these native calls.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    class MediaManagerCoreWrapper
    {
        /// <summary>
        /// Each message id is 1024 plus a fixed offset. The ten values in this class are all
        /// distinct, so a new id should keep clear of all of them.
        /// </summary>
        public const int WM_CURSIZE = 1024 + 1100;
        public const int WM_FIN = 1024 + 1200;
        public const int WM_THREADSTOP = 1024 + 1400;
        public const int WM_NEWFILENAME = 1024 + 1500;

        public const int WM_UPGRADE_ONEFINISH = (1024 + 110);

        public const int WM_SENDTOPROGRESS = 1024 + 16;
        public const int WM_GRAPHNOTIFY = 1024 + 20;
        public const int WM_PLAYFIN = 1024 + 30;
        public const int WM_DISPLAYONEPIC = 1024 + 50;
        public const int WM_FINTRAN = 1024 + 60;

        /// <summary>
        /// These match the vType codes listed on MovieInfoCSharp.vType: 0 AVI, 1 WMV, 2 RMVB, 10
        /// AMV, 11 AVI with XVID and MP3. Code 12 (MP4) has no constant here.
        /// </summary>
        public const int vt_AMV = 10;
        public const int vt_AVIS = 11;
        public const int vt_AVI = 0;
        public const int vt_WMV = 1;
        public const int vt_RMVB = 2;

        /// <summary>
        /// Entry points are bound by decorated C++ names, so any change to a native signature
        /// changes the name and breaks the binding at the first call, not at load. The names mark
        /// __cdecl functions, so every import is declared Cdecl.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?TestMessage@@YAXPAUHWND__@@@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern void TestWin32Message(IntPtr hwnd);

        /// <summary>
        /// A bool return uses the default 4-byte BOOL marshalling, so any nonzero native result
        /// becomes true and zero becomes false. The same holds for every bool-returning import
        /// below.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?StopVideoTransfer@@YAHXZ", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StopVideoTransfer();

        /// <summary>
        /// Sequential layout sends the fields in declaration order, so the order and the types must
        /// match the native structure exactly. Inserting, removing or reordering a field shifts
        /// every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MovieInfoCSharp
        {
            /// <summary>
            /// The struct has no CharSet, so it uses the default Ansi. Each string field is
            /// therefore passed as an ANSI char pointer that stays valid only for the duration of
            /// the call.
            /// </summary>
            public string filename;      //输入的视频文件路径末尾不带\\*/
            public string audioname;     //输出的音频文件路径为该路径必须已经存在（此处不需要写文件名了）
            public int enablecut;			//是否裁剪
            public int stime;			//裁剪的起始时间
            public int etime;			//裁剪的终止时间
            public int vwidth;			//转换后的视频宽
            public int vheight;			//转换后的视频高
            public int abps;			//转换后的音频比特率
            public string objpath;			//输出的视频文件路径（如果没有的话会创建）
            public int addaudio;			//是不是增加暴风影音字幕
            public string afile;			//暴风影音KalOK字幕文件路径
            public int overwrite;			//是否要覆盖已经存在的文件
            public int attempothertransform;	//是不是尝试其他的途径进行转换（会消耗许多额外的时间）
            public int insertwave;			//是不是将音频信息插入输出文件
            public int insertpic;			//是不是将封面插入输出文件
            public int imagequality;		//转成图片的质量(0-100)0最好
            public int zoommode;			//输出缩放模式 0是自动 1是手动
            public int vType;				//0 AVI| 1 WMV | 2 RMVB | 10 AMV | 11 AVI输出XVID视频，MP3音频 12 MP4转码输出

            public int bitrate;				// 传纯视频的比特率，单位 in KBit/sec(没用上)
            public int framerate;			// 传纯视频的帧率，单位 in 25.0(没用上)
        }

        /// <summary>
        /// Both parameters are passed by reference. The native side reads the marshalled struct,
        /// and any value it writes to filetime is copied back into the caller's UInt32 when the
        /// call returns.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?VideoTransfer@@YAHPAU_MOVIE_INFO_CSHARP@@AAK@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool VideoTransfer(ref MovieInfoCSharp mi, ref UInt32 filetime);

        [DllImport("MediaManagerCore2.dll", EntryPoint = "?ReleaseVideoTransferModule@@YAXXZ", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ReleaseVideoTransferModule();

        /// <summary>
        /// Takes a window handle rather than a callback, so any results from the module arrive
        /// through that window and not through return values.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?InitialVideoTransferModule@@YAHPAUHWND__@@@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitialVideoTransferModule(IntPtr hReciever);

        /// <summary>
        /// The strings carry no MarshalAs, so they go to native code as ANSI text under the default
        /// DllImport charset. Characters that the current code page cannot represent are not
        /// preserved.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MMCopyFile2PD@@YAHPBD0@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool MMCopyFile2PD(string strSrc, string strDest);

        /// <summary>
        /// The native side writes the name into strNewFileName. The caller has to size the builder
        /// beforehand, because the buffer is allocated from its capacity.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?GetDefaultFileNameFromServer@@YAHHPAD@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDefaultFileNameFromServer(int nDownloaderID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strNewFileName);

        [DllImport("MediaManagerCore2.dll", EntryPoint = "?BeginDownloadXML@@YAHHPBD0@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool BeginDownloadXML(int nDownloaderID, string strLocalDest, string strUrl);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?BeginDownloadMediaFile@@YAHHPBD00@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool BeginDownloadMediaFile(int nDownloaderID, string strTimeString, string strLocalDest, string strServerUrl);
        /// <summary>
        /// pParameter is passed through as a raw pointer. The four values are written by the native
        /// side, and they must only be read when the call returns true.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?GetParameters@@YAHPAU_down_msg@@AAH111@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetParameters(IntPtr pParameter, out int nDownloadID, out int nCurSize, out int nTotalsize, out int nSpeed);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?FinalizeDownloadModule@@YAHXZ", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FinalizeDownloadModule();
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?InitialDownloadModule@@YAHXZ", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitialDownloadModule();

        /// <summary>
        /// nDownloaderID is chosen by the caller and identifies the downloader in the later
        /// BeginDownload, BeginDownloadXML, BeginDownloadMediaFile, GetParameters and
        /// ReleaseDownloader calls.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?CreateDownloader@@YAHPAXH@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateDownloader(IntPtr hReciever, int nDownloaderID);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?BeginDownload@@YAHHPBD0@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool BeginDownload(int nDownloaderID, string strURL, string strLocalDest);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?ReleaseDownloader@@YAHH@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ReleaseDownloader(int nDownloaderID);

        /// <summary>
        /// On success the chosen directory is written into strDir. The builder must be allocated
        /// with enough capacity before the call.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?SelectDirectory@@YAHPAD@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SelectDirectory([MarshalAs(UnmanagedType.LPStr)]StringBuilder strDir);

        [DllImport("MediaManagerCore2.dll", EntryPoint = "?GetUsbDevice@@YAHPAD@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetUsbInfo([MarshalAs(UnmanagedType.LPStr)] StringBuilder strDir);

        [DllImport("MediaManagerCore2.dll", EntryPoint = "?OpenFileProperty@@YAXPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ShowFilePropertiesVC6(string Filename);

        [DllImport("MediaManagerCore2.dll", EntryPoint = "?SelectFile@@YAHPBD0@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SelectFile(string strFilter, string strIntialPath);

        /// <summary>
        /// The nIndex value is returned through an out parameter, so the caller has no way to pick
        /// a starting position. Each call moves on to the next file.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?GetNextFile@@YAHPADAAI@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetNextFile([MarshalAs(UnmanagedType.LPStr)] StringBuilder strPathname, out UInt32 nIndex);

        /// <summary>
        /// Under the default Ansi charset, a C# char is passed as a single byte. GetAllItems passes
        /// the first character of the path, for example 'E' for "E:\\Lists\\a.pla".
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?InitialPlaylist@@YAHPBDD@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitialPlaylist(string strPathname, char chDrive);
        /// <summary>
        /// Each call writes the next category name into strItem and returns false once no category
        /// is left. GetAllItems calls it only between InitialPlaylist and ReleasePlaylist.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?GetNextCatItem@@YAHPADAAI@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetNextCatItem([MarshalAs(UnmanagedType.LPStr)] StringBuilder strItem, out UInt32 nIndex);
        /// <summary>
        /// This lists the entries of the category named by strCat, one per call, until the call
        /// returns false.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?GetNextItemByCat@@YAHPBDPADAAI@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetNextItemByCat(string strCat, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strCatItem, out UInt32 nIndex);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?ReleasePlaylist@@YAXXZ", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ReleasePlaylist();
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?AddPlaylistItem@@YAHPBD0@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool AddPlaylistItem(string strCat, string strPathname);
        /// <summary>
        /// chDrive is passed in the same single-byte form as in InitialPlaylist.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?CreatePlaylist@@YAXPBDD@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CreatePlaylist(string strName, char chDrive);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?SavePlaylist@@YAHXZ", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SavePlaylist();

        /// <summary>
        /// The layout follows the Win32 SHELLEXECUTEINFO structure, so fields must not be
        /// reordered. Under Win32 rules, cbSize must be set to the marshalled size of the struct
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb;
            public string lpFile;
            public string lpParameters;
            public string lpDirectory;
            public int nShow;
            public int hInstApp;
            public int lpIDList;
            public string lpClass;
            public int hkeyClass;
            public uint dwHotKey;
            public int hIcon;
            public int hProcess;
        }

        [DllImport("shell32.dll")]
        static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);
        /// <summary>
        /// OpenLocation and OpenFile discard the returned value.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern IntPtr ShellExecute(IntPtr hWnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);
        /// <summary>
        /// This is passed as nShowCmd so that the opened window is shown.
        /// </summary>
        const int SW_SHOW = 5;
        /// <summary>
        /// A flag value for the fMask field of SHELLEXECUTEINFO.
        /// </summary>
        const uint SEE_MASK_INVOKEIDLIST = 12;

        [DllImport("MediaManagerCore2.dll", EntryPoint = "?InitialUpgradeModule@@YAHPAUHWND__@@@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitialUpgradeModule(IntPtr hReciever);
        /// <summary>
        /// Five caller-allocated builders receive the device details. The internal wrapper of the
        /// same name below calls this overload, and overload resolution picks it by parameter
        /// count.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?GetDeviceInfo@@YAHPBD0PAD1111@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDeviceInfo(string strDevice, string strFWFullName, 
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder strBootDiskType, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strDeviceName, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strDeviceID,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder strProductor, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strVersion);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?GetFirmwareInfo@@YAHPBDPAD1111@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetFirmwareInfo(string strFWFullName,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder strBootDiskType, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strDeviceName, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strDeviceID,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder strProductor, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strVersion);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?UpgradeDevice@@YAXPBD0@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern void UpgradeDevice(string strDevice, string strFWFullName);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?ReleaseUpgradeModule@@YAXXZ", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ReleaseUpgradeModule();

        /// <summary>
        /// Private, and reached only through RegisterMTPDevice, which turns the returned int into a
        /// drive string.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPRegisterDevice@@YAHPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DllRegisterMTPDevice(string strDevicePath);
        /// <summary>
        /// Copies to or from the device; the native side writes an object id into pszID.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPCopy_ID@@YAXHPBD0_NPAD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MTPCopy_ID(int nDriveLetter, string sourceFileName, string destFileName, bool overwrite,
            [MarshalAs(UnmanagedType.LPStr)]
            StringBuilder pszID);

        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPCopy@@YAXHPBD0_N@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MTPCopy(int nDriveLetter, string sourceFileName, string destFileName, bool overwrite);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPDelete@@YAHHPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MTPDelete(int nDriveLetter, string path);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPDelete_ID@@YAHHPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MTPDelete_ID(int nDriveLetter, string path);
        /// <summary>
        /// The _ID variants take an object id, while the plain ones take a path.
        /// MTPSetFileAttributesEx and MTPAddPlaylistItemEx choose between the two with
        /// FileEx.IsMTPID.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPExists_ID@@YAHHPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPExists_ID(int nDriveLetter, string path);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPExists@@YAHHPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPExists(int nDriveLetter, string path);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPCreateDirectory@@YAXHPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MTPCreateDirectory(int nDriveLetter, string path);

        /// <summary>
        /// Reports duration, size and modify date through out parameters and six text fields
        /// through builders. MTPGetFileName keeps only the original file name.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPGetFileAtrribute_ID@@YAHHPBDAA_K1AAKPAD33333@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool MTPGetFileAtrribute_ID(int nDriveLetter, string path, out ulong ulDuration, out ulong ulFileSize, out UInt32 dwModifyDate,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszAlbum, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszArtist, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszGenre,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszComposer, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszTitle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszOrignalFileName);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPSetFileAtrribute@@YAHHPBD_K00000@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool MTPSetFileAtrribute(int nDriveLetter, string path, ulong ulDuration,
            string strAlbum, string strArtist,
            string strGenre, string strComposer, string strTitle);

        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPSetFileAtrribute_ID@@YAHHPBD_K00000@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool MTPSetFileAtrribute_ID(int nDriveLetter, string path, ulong ulDuration,
            string strAlbum, string strArtist,
            string strGenre, string strComposer, string strTitle);

        /// <summary>
        /// The handle returned here must be passed back to MTPFindNextFile and then MTPFindClose,
        /// each time with the same drive number.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPFindFirstFile@@YAPAXHPBDPAU_WIN32_FIND_DATAA@@@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern FindFiles.Win32.SafeFindHandle MTPFindFirstFile(int nDriveLetter, string p, FindFiles.Win32.FindData findData);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPFindNextFile@@YAHHPAXPAU_WIN32_FIND_DATAA@@@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPFindNextFile(int nDriveLetter, FindFiles.Win32.SafeFindHandle handle, FindFiles.Win32.FindData findData);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPFindClose@@YAHHPAX@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPFindClose(int nDriveLetter, FindFiles.Win32.SafeFindHandle handle);
        /// <summary>
        /// This overload binds a different export that returns the name as text and the directory
        /// flag as an int. Overload resolution picks it when a StringBuilder and an out int are
        /// passed.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPFindNextFile@@YAHHPAXPADAAH@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPFindNextFile(int nDriveLetter, FindFiles.Win32.SafeFindHandle safeFindHandle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder sb, out int bIsDir);

        /// <summary>
        /// One playlist is opened per drive number. GetAllItems follows each open with
        /// MTPGetNextPlaylistItem_ID reads and then MTPClosePlayList_ID on the same drive.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPOpenPlaylist_ID@@YAHHPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPOpenPlaylist_ID(int nDrive, string strID);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPClosePlayList_ID@@YAHH@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPClosePlayList_ID(int nDrive);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPSavePlayList_ID@@YAHH@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPSavePlayList_ID(int nDrive);
        /// <summary>
        /// The managed name adds "Next". The export is bound through EntryPoint, so renaming the C#
        /// method does not affect the binding.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPGetPlaylistItem_ID@@YAHHPADAAI@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPGetNextPlaylistItem_ID(int nDrive, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strCatBuilder, out UInt32 nIndex);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPAddPlaylistItem@@YAHHPBD0@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPAddPlaylistItem(int nDriveLetter, string strMTPPath, string strPathname);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPAddPlaylistItem_ID@@YAHHPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPAddPlaylistItem_ID(int nDriveLetter, string strPathname);
        /// <summary>
        /// These two convert between the path form and the object-id form on a given drive. The
        /// result is written into the caller's builder.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPConvertID2Path@@YAHHPBDPAD@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool MTPConvertID2Path(int nDriveLetter, string strID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strPathname);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPConvertPath2ID@@YAHHPBDPAD@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool MTPConvertPath2ID(int nDriveLetter, string strPathname, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strID);
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPCreatePlaylist@@YAHHPBD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPCreatePlaylist(int nDriveLetter, string strMTPPath);
        /// <summary>
        /// Creates the playlist and writes its new object id into pszID.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPCreatePlaylist_ID@@YAHHPBDPAD@Z", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool MTPCreatePlaylist_ID(int nDriveLetter, string strMTPPath, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszID);

        /// <summary>
        /// Private. The internal overload of the same name, which takes two strings, is the one
        /// other code calls.
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?MTPGetFriendlyName@@YAHHPBDPAD@Z", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MTPGetFriendlyName(int nDriveLetter, string strDevicePath, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strFriendlyName);

        /// <summary>
        /// nDriveLetter is the number that RegisterMTPDevice put in front of ":\\".
        /// </summary>
        [DllImport("MediaManagerCore2.dll", EntryPoint = "?UnregisterMTPDevice@@YAXH@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern void UnregisterMTPDevice(int nDriveLetter);

        [DllImport("MediaManagerCore2.dll", EntryPoint = "?TestException@@YAXXZ", CallingConvention = CallingConvention.Cdecl)]
        public static extern void TestException();

        /// <summary>
        /// Fills CatItems with one collection per playlist category, keyed by the category name.
        /// For an MTP path, the whole playlist becomes a single category named after the playlist
        /// file.
        /// </summary>
        public static void GetAllItems(string strPathname, Dictionary<string, Collection<string>> CatItems)
        {
            // Returns on null or empty input without touching the dictionary.
            if (string.IsNullOrEmpty(strPathname))
                return;
            string strCatName;
            // The native reads write into this buffer, which is sized from its capacity of 256
            // characters. The same builder is reused for every read, and its text is copied out
            // with ToString after each call.
            StringBuilder strCatBuilder = new StringBuilder(256);
            UInt32 nIndex = 0;

            int nDriveLetter = 0;
            string strID;
            Collection<string> ColItems;
            string strItem;

            // FileEx.IsMTPPath supplies the drive number and the object id of the playlist.
            if (FileEx.IsMTPPath(strPathname, out nDriveLetter, out strID))
            {
                ColItems = new Collection<string>();
                MediaManagerCoreWrapper.MTPOpenPlaylist_ID(nDriveLetter, strID);
                while (MediaManagerCoreWrapper.MTPGetNextPlaylistItem_ID(nDriveLetter, strCatBuilder, out nIndex))
                {
                    // The drive number is formatted as an integer. For example, drive 3 and item
                    // "Music\\a.mp3" give "3:\\Music\\a.mp3", the same form RegisterMTPDevice
                    // returns.
                    strItem = string.Format("{0}:\\{1}", nDriveLetter, strCatBuilder.ToString());
                    ColItems.Add(strItem);
                }

                // The category name comes from the playlist's original file name with the
                // extension removed, so "Road.pla" gives "Road". If no name is returned, the key
                // is the empty string.
                strCatName = MTPGetFileName(nDriveLetter, strID);
                strCatName = System.IO.Path.GetFileNameWithoutExtension(strCatName);
                // Assigning through the indexer replaces any collection already stored under the
                // same name.
                CatItems[strCatName] = ColItems;
                // The playlist is closed only after every item has been read.
                MediaManagerCoreWrapper.MTPClosePlayList_ID(nDriveLetter);
                return;
            }

            // The local branch assumes the first character is a drive letter.
            char chDrive = strPathname[0];
            // A failed open returns before ReleasePlaylist, and CatItems is left unchanged.
            if (!InitialPlaylist(strPathname, chDrive))
                return;
            Log("After InitialPlaylist");
            // Each pass reads one category name, and the loop stops when GetNextCatItem returns
            // false.
            while (GetNextCatItem(strCatBuilder, out nIndex))
            {
                strCatName = strCatBuilder.ToString();

                Collection<string> strCatItems = new Collection<string>();
                UInt32 nCatItemIndex = 0;
                string strCatItem;
                // A fresh builder and collection are created for each category, so categories
                // never share entries.
                StringBuilder strItemBuilder = new StringBuilder(256);
                while (GetNextItemByCat(strCatName, strItemBuilder, out nCatItemIndex))
                {
                    strCatItem = strItemBuilder.ToString();
                    // Empty entries are skipped here, so a category with nothing but blank lines
                    // ends up with an empty collection instead of no key.
                    if (strCatItem.Length != 0)
                    {
                        strCatItems.Add(strCatItem);
                    }
                }
                // A category name that repeats replaces the earlier collection for that name.
                CatItems[strCatName] = strCatItems;
            }
            Log("Before ReleasePlaylist");
            // Called only after both loops have finished, since the reads depend on the playlist
            // opened by InitialPlaylist.
            ReleasePlaylist();
            Log("After ReleasePlaylist");
        }

        /// <summary>
        /// strPathname is treated as an object id. The result of the native call is not checked, so
        /// on failure the builder is still empty and this returns "".
        /// </summary>
        static string MTPGetFileName(int nDriveLetter, string strPathname)
        {
            StringBuilder strTitle = new StringBuilder(256);
            StringBuilder strOrignalFileName = new StringBuilder(256);
            StringBuilder pszAlbum = new StringBuilder(256);
            StringBuilder pszArtist = new StringBuilder(256);
            StringBuilder pszGenre = new StringBuilder(256);
            StringBuilder pszComposer = new StringBuilder(256);
            UInt64 nDuration;
            UInt64 nFileSize;
            UInt32 nModifyDate;
            MTPGetFileAtrribute_ID(nDriveLetter, strPathname, out nDuration, out nFileSize, out nModifyDate, pszAlbum, pszArtist, pszGenre, pszComposer, strTitle, strOrignalFileName);
            return strOrignalFileName.ToString();
        }

        public static void ShowFileProperties(string Filename)
        {
            MediaManagerCoreWrapper.ShowFilePropertiesVC6(Filename);
        }
        /// <summary>
        /// Does nothing if the directory does not exist. Otherwise the shell opens it with the
        /// "open" verb and no owner window.
        /// </summary>
        public static void OpenLocation(string strPath)
        {
            if (!Directory.Exists(strPath))
                return;
            // open the folder with default explorers
            MediaManagerCoreWrapper.ShellExecute(IntPtr.Zero, "open", strPath, string.Empty, string.Empty, SW_SHOW);
        }
        public static void OpenFile(string strPathname)
        {
            // File.Exists is false for a directory, so passing a folder path here does nothing.
            if (!System.IO.File.Exists(strPathname))
                return;
            MediaManagerCoreWrapper.ShellExecute(IntPtr.Zero, "open", strPathname, string.Empty, string.Empty, SW_SHOW);
        }

        /// <summary>
        /// A carrier for MTPSetFileAttributesEx. Only uDuration and the five strings are sent;
        /// FileSize and ModifyDate are not passed on.
        /// </summary>
        internal sealed class MediaAttributes
        {
            /// <summary>
            /// The empty-string defaults mean the native call receives empty text, not null, for
            /// any field the caller leaves unset.
            /// </summary>
            public string strArtist = "";
            public string strAlbum = "";
            public string strComposer = "";
            public string strGenre = "";
            public string strTitle = "";

            public ulong uDuration = 0;
            public ulong FileSize = 0;
            public UInt32 ModifyDate = 0;
        }

        /// <summary>
        /// The returned number is formatted without any check, so 7 becomes "7:\\".
        /// </summary>
        internal static string RegisterMTPDevice(string strDevicePath)
        {
            int nDriveNumber = DllRegisterMTPDevice(strDevicePath);
            return string.Format("{0}:\\", nDriveNumber);
        }

        /// <summary>
        /// An argument that FileEx.IsMTPID recognises goes to the _ID export. Anything else is
        /// treated as a path.
        /// </summary>
        internal static void MTPSetFileAttributesEx(int nDriveLetter, string path, MediaAttributes mAttributes)
        {
            if (FileEx.IsMTPID(path))
                MTPSetFileAtrribute_ID(nDriveLetter, path, mAttributes.uDuration, mAttributes.strAlbum,
                    mAttributes.strArtist, mAttributes.strGenre, mAttributes.strComposer, mAttributes.strTitle);
            else
                MTPSetFileAtrribute(nDriveLetter, path, mAttributes.uDuration, mAttributes.strAlbum,
                    mAttributes.strArtist, mAttributes.strGenre, mAttributes.strComposer, mAttributes.strTitle);
        }

        internal static bool MTPAddPlaylistItemEx(int nDriveLetter, string strPathname)
        {
            // Only the _ID export is used to add items, so a path is first converted to its object
            // id on the same drive.
            if (!FileEx.IsMTPID(strPathname))
            {
                StringBuilder strBuilder = new StringBuilder(256);
                MTPConvertPath2ID(nDriveLetter, strPathname, strBuilder);
                strPathname = strBuilder.ToString();
            }
            return MTPAddPlaylistItem_ID(nDriveLetter, strPathname);
        }

        /// <summary>
        /// Returns false if the native call fails, or if it succeeds without a device id. In both
        /// cases the dictionary is left untouched.
        /// </summary>
        internal static bool GetDeviceInfo(string strDevice, string strFWFullName, ref Dictionary<string, string> dDeviceInfos)
        {
            StringBuilder strBootDiskType = new StringBuilder(256);
            StringBuilder strDeviceName = new StringBuilder(256);
            StringBuilder strDeviceID = new StringBuilder(256);
            StringBuilder strProductor = new StringBuilder(256);
            StringBuilder strVersion = new StringBuilder(256);
            if (!GetDeviceInfo(strDevice, strFWFullName, strBootDiskType, strDeviceName, strDeviceID, strProductor, strVersion))
                return false;

            // A device id is required: a successful call that leaves the id empty is treated as
            // failure.
            if (string.IsNullOrEmpty(strDeviceID.ToString()))
                return false;
            // The existing keys are overwritten. The boot disk type is read but not stored.
            dDeviceInfos["DeviceName"] = strDeviceName.ToString();
            dDeviceInfos["Productor"] = strProductor.ToString();
            dDeviceInfos["Version"] = strVersion.ToString();
            dDeviceInfos["DeviceID"] = strDeviceID.ToString();
            return true;
        }

        /// <summary>
        /// strDriveLetter is reused as the out id argument of IsMTPPath, so its original text is
        /// lost after the check. Only the parsed drive number is used.
        /// </summary>
        internal static string MTPGetFriendlyName(string strDriveLetter, string strDevicePath)
        {
            int nDriveLetter;
            if (FileEx.IsMTPPath(strDriveLetter, out nDriveLetter, out strDriveLetter))
            {
                StringBuilder strName = new StringBuilder(256);
                MTPGetFriendlyName(nDriveLetter, strDevicePath, strName);
                return strName.ToString();
            }
            // Non-MTP input gives "" without calling native code.
            return "";
        }

        /// <summary>
        /// The body is empty, so the trace calls in GetAllItems produce no output.
        /// </summary>
        internal static void Log(string strText)
        {
        }
    }
}
