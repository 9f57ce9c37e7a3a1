using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using MediaManager.Dialog;

using USBObserver;


namespace MediaManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        ///网络功能模块
        const int XML_DOWNLOADER_ID = 0;
        /// <summary>
        /// Store list downloads go to this temporary name inside the store folder. They run under
        /// downloader ID XML_DOWNLOADER_ID, which is 0, and WndProc uses that ID to tell a finished
        /// list download from a finished media download.
        /// </summary>
        const string XML_FILE_NAME_TEMP = "NetMusicDatabaseTemp.xml";
        const string XML_FILE_NAME = "NetMusicDatabase.xml";
        /// <summary>
        /// DownPodcastRSS appends this name straight to the podcast folder path, so that path has
        /// to end with a backslash, as the default "&lt;exe dir&gt;\Podcast\" does.
        /// </summary>
        const string PODCAST_FILE_NAME = "PodcastDBTemp.xml";

        public static readonly RoutedUICommand ActivateItemCommand = new RoutedUICommand("ActivateItemCommand", "ActivateItemCommand", typeof(MainWindow));

        //USBObserver类,USB设备观察
        public ActionsUSBObserver ActUSBObserver;
        //Device Attribute Table
        private Dictionary<Int32, string> m_ADFUTable = new Dictionary<Int32, string>();
        #region 命令处理器
        /// 命令处理器
        /// 用于解析命令列表(list of command)
        /// 设备名称表(physical driver list)
        private CommandManagerEngine commandManager;

        /// <summary>
        /// True means no firmware upgrade is pending. UpgradeDevice clears it just before queuing
        /// an Upgrade command, and WndProc sets it again on the upgrade-finished message, whether
        /// the result is success or failure.
        /// </summary>
        public bool m_bIsUpgradedComplete = true;

        // 命令列表文件(command queue file)
        // generate by tack in cmd list queue
        // parse by hardware command interface
        private XmlDocument m_CommandDocument;
        #endregion

        #region 音乐设备及文件管理

        /// 音乐管理库是一个放置音频文件的文件夹。它依据文件的标签信息进行分类。保存的结构一般格式是这样:
        /// \[艺术家名字]\[专辑名字]\[音频文件名字] 比如: C:\Music\Sasha\Create\Cage.mp3 特别,对于艺术家则没有指定专辑的话, 将保存于下列文件夹:
        /// [艺术家名字] 比如 C:\Music\Sasha\Cage.mp3 另外,对于专辑则没有指定艺术家的话, 将保存于下列文件夹: [专辑名字] 比如: C:\Music\Create\Cage.mp3 
        /// 对于无名的艺术家及专辑的音频文件, 将保存于下列文件夹: C:\Music\Unknown Artist\Unknown Album\Cage.mp3;
        public String m_strMP3Path;
        /// <summary>
        /// These are path templates with tag placeholders. InitializeSetting writes the same three
        /// strings into m_GlobalSetting as defaults when the settings file is missing.
        /// </summary>
        public string m_strMusicFormat = "MUSIC\\{Artist}\\{Album}\\{FileName}";
        public string m_strPictureFormat = "PICTURES\\{FileName}";
        public string m_strVideoFormat = "VIDEO\\{FileName}";


        /// 工具当前路径
        public string m_strCurrentExeDir = "";
        /// 当前运用程序使用的临时文件路径
        public string m_strTempDataDir = "";
        /// <summary>
        /// Built from the process working directory, not from the executable folder. It is passed
        /// to the About dialog and used for the window icon only when the file exists.
        /// </summary>
        public string m_strIconPath = "";

        /// <summary>
        /// This is the central XML store for the device tree, media, playlists, stores, podcasts
        /// and download state. Almost every handler reads or changes it, and it is created in the
        /// constructor after localization has set m_strCurrentIni.
        /// </summary>
        internal MediaManagerDatabase m_MediaManagerDatabase;
        /// <summary>
        /// Holds the playlist being edited in PlayListPanel. OnEditPlayList fills it from an
        /// existing playlist, OnSavePlayList writes it through Save2Playlist, and closing or
        /// creating a playlist clears it, so its contents only live while the panel is open.
        /// </summary>
        private Details m_PlaylistDetails;
        /// <summary>
        /// The device element that the menu commands for synchronize, create playlist and refresh
        /// act on. It is set when a tree node under an available device is selected. It becomes
        /// null, or falls back to another device, when its device is removed.
        /// </summary>
        private XmlElement m_CurrentPortableDevice;

        #endregion

        #region 拖曳控制
        /// 拖放式编程是打造直式处理的扭转, 一个拖放功能能完成多个任务;
        /// 你可以选择多个元素一来拖动, 那么释放后就可以对巨多元素进行操作了;
        /// 下列有两个拖动操作:
        /// 1. 从“源UI”到“源UI”;
        /// 2. 从“源UI”到“目标UI”;
        private WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<XmlElement> m_CommonViewDrgMgr;
        /// <summary>
        /// The two drag managers are attached to CommonView and PlayListView in the constructor and
        /// are kept in fields so they stay alive for the lifetime of the window.
        /// </summary>
        private WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<XmlElement> m_PlaylistViewDrgMgr; 
        #endregion

        #region 音频/视频的播放/暂停/停止/滑块控制
        /// <summary>
        /// 播放时是否显示视频区域
        /// </summary>
        private bool m_bIsShow = true;
        /// <summary>
        /// 设置显示图片尺寸为初始值的n倍
        /// </summary>
        ScaleTransform m_ScaleTransform = new ScaleTransform(3.0, 3.0);

        /// <summary>
        /// 媒体播放器: Playing Media file
        /// </summary>
        MediaPlayer theMediaPlayer = new MediaPlayer();
        /// <summary>
        /// 媒体播放器滑块的时间间隔
        /// </summary>
        DispatcherTimer MediaPlayerSliderTimer = new DispatcherTimer();
        /// <summary>
        /// 图片播放器每张图片的停留时间
        /// </summary>
        DispatcherTimer m_PhotoTimer = new DispatcherTimer();
        /// <summary>
        /// 用于播放视频文件的控件
        /// </summary>
        VideoDrawing m_VideoDrawing = new VideoDrawing();
        /// <summary>
        /// 显示错误图片时的来源路径
        /// </summary>
        static string m_strErrPicSrc = "ErrorImageBrush";

        /// <summary>
        /// Set by the first OnClosing that queues save commands. This lets the next close attempt
        /// pass through instead of queuing the saves and the Exit command again.
        /// </summary>
        private bool m_bIsClosed;
        /// <summary>
        /// The total reported by VideoTransfer for the current conversion. WndProc divides the
        /// progress count by it to get a percentage, and skips the division while it is 0.
        /// </summary>
        private uint m_VideoTotalFileTime;
        /// <summary>
        /// Reset to 0 when a conversion starts. WndProc adds one for every WM_SENDTOPROGRESS
        /// message.
        /// </summary>
        private uint m_VideoCurrentFileTime;
        /// <summary>
        /// Set by CancelVideoConvert and cleared when a conversion starts. After the waiting thread
        /// wakes, a true value makes OnVideoConverting return 0 and leave the temporary output
        /// where it is.
        /// </summary>
        private bool m_bUserStopVideoConvert;
        /// <summary>
        /// The semaphore a converting thread blocks on. WndProc takes it out of this field and
        /// releases it on WM_FINTRAN, and OnVideoConverting releases any one still left before it
        /// stores a new one.
        /// </summary>
        private Semaphore m_semVideoConvert;
        /// <summary>
        /// Read only by OnListViewDoubleClick, where true turns a double-click into a Restart
        /// instead of a Start.
        /// </summary>
        private bool m_bIsPlay;
        /// <summary>
        /// Tracks None, playing or paused. OnPlayButton_Click maps it to the next operation, and
        /// the end of OnPlayMedia uses it to choose between the pause and play button styles.
        /// </summary>
        private PlayState m_PlayState;
        /// <summary>
        /// Set to VideoView when a picture or video is shown with visuals, and to null when it
        /// plays with visuals hidden. Tree, menu and search handlers hide or show it without
        /// stopping playback.
        /// </summary>
        private UIElement m_CurrentPlayingUIElement;
        /// <summary>
        /// Set each time OnPlayMedia starts an item.
        /// </summary>
        private object m_CurrentPlayingMedia;
        private object m_CurrentPlayingMediaCollection;
        /// <summary>
        /// A DrawingBrush over m_VideoDrawing, built once in InitializePlayer. OnMediaOpened fills
        /// RectVideo with it whenever the opened media has video.
        /// </summary>
        private DrawingBrush m_VideoBrush;
        #endregion

        /// <summary>
        /// 语言设置文件路径
        /// </summary>
        public string m_strCurrentIni = "";
        /// <summary>
        /// 界面本地化字符串表
        /// </summary>
        public Dictionary<string, string> m_GlobalLocaleStringDictionary = new Dictionary<string, string>();
        /// <summary>
        /// 保存软件的默认设置
        /// </summary>
        public Dictionary<string, string> m_GlobalSetting = new Dictionary<string, string>();

        /// <summary>
        /// 用于存放网络数据库
        /// </summary>
        DataTable m_MusicStoreTable = new DataTable();
        /// <summary>
        /// 用来存放网络数据库DataTable 
        /// </summary>
        DataSet m_MusicStoreSet = new DataSet();
        string m_WebMusicDownloadPath = "WebMusic";

        /// <summary>
        /// The final list file for the next store or podcast list download. Callers set it before
        /// DownStoreXML or DownPodcastRSS, and TransformNetMusicDatabase writes the converted list
        /// there when WM_FIN arrives.
        /// </summary>
        private string m_strCurDLXMLFilePath;
        /// <summary>
        /// The temporary file the current list download writes to. TransformNetMusicDatabase reads
        /// this file. The field holds one path at a time, so a second list download started before
        /// the first finishes replaces it.
        /// </summary>
        private string m_strTempDLXMLFilePath;
        /// <summary>
        /// 1 for a store list and 0 for a podcast feed. TransformNetMusicDatabase writes it as each
        /// entry's ItemType, and WndProc uses it to choose which status save runs for a finished
        /// media download.
        /// </summary>
        private int m_curXMLType;
        private string m_XmlCurrentDocPath;

        /// <summary>
        /// 用于对象缓存
        /// </summary>
        XmlDocument XmlCurrentDoc = new XmlDocument();

        private delegate void AddFileDelegate(string strPath);
        private delegate void NoArgDelegate();
        private delegate void OneArgDelegate(MP3NodeOp arg);
        private delegate void ScanDirectory(string strPath);

        /// <summary>
        /// Sets up the paths, loads the XAML, then the player and the database, and gives the
        /// converters and drag managers their references to this window. The executable and temp
        /// paths are set before InitializeComponent because OnInitialized, which runs inside it,
        /// reads the settings file from m_strCurrentExeDir.
        /// </summary>
        public MainWindow()
        {
            #region 图标信息的解析，实现图标，背景等的树脂分离
            // The icon is looked up in the working directory. If the file is missing, the window
            // keeps its default icon.
            m_strIconPath = Directory.GetCurrentDirectory();
            m_strIconPath += "\\MediaManager.ico";
            if (File.Exists(m_strIconPath))
            {
                Uri iconUri = new Uri(m_strIconPath);
                this.Icon = BitmapFrame.Create(iconUri);
            }
            #endregion

            // Settings, the database, language files, help and downloads are all found relative to
            // the folder of the running assembly, whatever the working directory is.
            m_strCurrentExeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            m_strTempDataDir = m_strCurrentExeDir + "\\Temp";
            if (!Directory.Exists(m_strTempDataDir))
            {
                Directory.CreateDirectory(m_strTempDataDir);
            }
            // The separator is added after the folder is created, so callers can append a file
            // name directly. For example, OnVideoConverting builds "<exe dir>\Temp\clip.AVI".
            m_strTempDataDir += "\\";

            // This raises OnInitialized, which fills m_GlobalSetting and sets m_strCurrentIni
            // through Localize. The database built just below is passed both values, so it has to
            // come after this call.
            InitializeComponent();
            InitializePlayer();

            // 多个媒体文件的初始化,并且与编译后的媒体数据库文件进行关联
            m_MediaManagerDatabase = new MediaManagerDatabase(m_strCurrentExeDir + "\\MediaDatabase.xml", m_strCurrentExeDir + "\\MMTemplate.xml", m_GlobalSetting, m_strCurrentIni);
            // The database is given the XAML data providers: Master feeds the tree, and Details is
            // the collection CommonView shows. FindResource only finds them once
            // InitializeComponent has loaded the resources.
            m_MediaManagerDatabase.Master = this.FindResource("Master") as XmlDataProvider;
            m_MediaManagerDatabase.Details = (this.FindResource("Details") as ObjectDataProvider).ObjectInstance as Details;
            m_PlaylistDetails = (this.FindResource("PlaylistDetails") as ObjectDataProvider).ObjectInstance as Details;
            MainWindowContextMenuHandler.ParentWindow = this;


            // 拖放事件的初始化
            m_CommonViewDrgMgr = new WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<XmlElement>(CommonView);
            m_PlaylistViewDrgMgr = new WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<XmlElement>(PlayListView);

            DownloadManager.Hash2MD5("Actions");
            ContextMenuConverter cmConverter = this.FindResource("cmConverter") as ContextMenuConverter;
            // These converters are created by XAML, so they get the window reference here, after
            // the resources exist.
            cmConverter.wParent = this;

            //客户评分
            MediaRefCountConverter mrConverter = this.FindResource("MediaRefCountConverterInstance") as MediaRefCountConverter;
            mrConverter.wParent = this;
        }

        /// <summary>
        /// Creates the USB observer, the command document and the command engine, and registers the
        /// window handle with the native upgrade module. It needs a real window handle, so
        /// Window_Loaded calls it. Until then m_CommandDocument and commandManager are null, and
        /// every method that builds or queues commands depends on this having run.
        /// </summary>
        private void InitialUSBObserver()
        {
            ActUSBObserver = new ActionsUSBObserver();
            m_CommandDocument = new XmlDocument();
            commandManager = new CommandManagerEngine();
            WindowInteropHelper helper = new WindowInteropHelper(this);
            // The observer is given this window's handle. WndProc then routes the DEVICE_CHANGE
            // messages to UpdateUSBDevice, with the operation in wParam and the device handle in
            // lParam.
            ActUSBObserver.HookWindow(helper.Handle.ToInt32());
            // The upgrade module reports completion to this handle, and WndProc handles that
            // report as WM_UPGRADE_ONEFINISH.
            MediaManagerCoreWrapper.InitialUpgradeModule(helper.Handle);
        }

        /// <summary>
        /// 可移动播放设备:从WM_DEVICECHANGE消息中获取关心的消息来判断,不同的设备;
        /// 负责接收Windows操作系统设备的消息;
        /// </summary>
        /// <param name="nOperationID">不同的操作ID,operations about device changed</param>
        /// <param name="nDeviceHandle">Windows操作系统返回的一个用于访问设备的句柄:DevcieHandle</param>
        /// 
        public void UpdateUSBDevice(int nOperationID, int nDeviceHandle)
        {
            // Handle 0 means no device: the observer numbers devices from 1.
            if (0 == nDeviceHandle)
            {
                return;
            }

            // 通过Windows操作系统获取的一个句柄DevcieHandle来获取对应设备的逻辑驱动和路径;
            string strDevicePath = this.ActUSBObserver.GetDevicePathByDeviceHandle(nDeviceHandle);
            // 在MP3设备中心表里定义了三类设备的设备类型标签:WPD,DiskDrive,ADFU
            string strDeviceType = this.ActUSBObserver.GetDeviceTypeByDeviceHandle(nDeviceHandle);
            // The arrival and removal branches share this list. Each branch fills it and queues it
            // under the device path.
            CommandList commandList = new CommandList();
           
            // Operation IDs other than arrival and remove-complete fall through without doing
            // anything.
            switch (nOperationID)
            {
                    //用于处理不同USB设备的插入事件
                    //包含检测对应设备是否存在,是否需要更新UI;
                    //以及对应的设备是否需要重新注册接入,更新UI;
                    //创建该UI,将对应的设备信息反馈到设备列表中去;
                    //同时自建该设备的命令单树结构,并且与获取到的设备信息进行绑定关联
                case (int)USB.DBT.DEVICE_ARRIVAL:
                    // Arrival first removes the entry with an empty key. Window_Loaded and the
                    // removal branch add an entry with that same empty key when no device is
                    // connected.
                    m_MediaManagerDatabase.RemovePortableDevice("", false);
                    // The new device element supplies the media extensions to scan for and the
                    // base Header that the branches below extend with drive or format details.
                    XmlElement xmPD = m_MediaManagerDatabase.AddPortableDevice(strDeviceType, strDevicePath, true);
                    string strExtensions = m_MediaManagerDatabase.GetExtensions(xmPD);
                    string strHeader = xmPD.GetAttribute("Header");
                    string[] driveList = null;
                    string strPlaylistExtensions = "";

                    switch (strDeviceType)
                    {
                        case "WPD":
                            strPlaylistExtensions = "*.pla";
                            // The MTP registration returns a format string. It is stored as
                            // TargetFormat and also used as the single "drive" to scan. On
                            // removal, FileEx.IsMTPPath reads the port back out of it.
                            string strFormatType = MediaManagerCoreWrapper.RegisterMTPDevice(strDevicePath);
                            string strFriendlyName = MediaManagerCoreWrapper.MTPGetFriendlyName(strFormatType, strDevicePath);
                            xmPD.SetAttribute("FriendlyName", strFriendlyName);
                            // The header takes the form "FriendlyName( format )", so the tree
                            // shows the device name together with its target.
                            xmPD.SetAttribute("Header", string.Format("{0}( {1} )", strFriendlyName, strFormatType));

                            xmPD.SetAttribute("TargetFormat", strFormatType);

                            driveList = new string[1];
                            driveList[0] = strFormatType;
                            break;

                        case "DiskDrive":
                            int nCount = 0;
                            string strDrives = ActUSBObserver.GetDriverLetterByDeviceHandle(nDeviceHandle, ref nCount);
                            // Drive letters arrive one per line and are turned into a ';' list.
                            // The trailing separator is trimmed, so the header ends with the last
                            // drive; BuildScanMediasCommandList skips empty entries anyway.
                            strDrives = strDrives.Replace('\n', ';');
                            strDrives = strDrives.TrimEnd(new char[] { ';' });
                            xmPD.SetAttribute("Header", string.Format("{0}( {1} )", strHeader, strDrives));

                            // Every later reader splits TargetFormat or this list on ';'. The
                            // first entry is taken as the device's main drive, both here and in
                            // m_strMP3Path.
                            driveList = strDrives.Split(new char[] { ';' });
                            xmPD.SetAttribute("TargetFormat", driveList[0]);
                            strPlaylistExtensions = "MYLIST.A3L";

                            // A disk drive queues its scan here and returns. The shared scan call
                            // after the switch is therefore reached only by a WPD device.
                            BuildScanMediasCommandList(xmPD, driveList, strExtensions, strPlaylistExtensions, ref commandList);
                            commandManager.Add(strDevicePath, commandList, this, m_MediaManagerDatabase);
                            return;

                        case "ADFU":
                        case "ADFU_WINUSB":
                            // Each distinct ADFU device path gets a stable number for the rest of
                            // the session. For example, the first device becomes "ADFU1" in its
                            // header. No scan is queued for ADFU devices.
                            string strADFUNumber = RegisterADFUDevice(strDevicePath);
                            xmPD.SetAttribute("Header", string.Format("{0}( ADFU{1} )", strHeader, strADFUNumber));
                            return;
                        // Other device types keep the entry added above, but no commands are
                        // queued for them.
                        default:
                            return;
                    }
                    // Reached only by the WPD case. It queues one media scan and one "*.pla"
                    // playlist scan for the device's single format entry.
                    BuildScanMediasCommandList(xmPD, driveList, strExtensions, strPlaylistExtensions, ref commandList);
                    commandManager.Add(strDevicePath, commandList, this, m_MediaManagerDatabase);
                    
                    break;
                    
                case (int)USB.DBT.DEVICE_REMOVE_COMPLETE:
                    
                    // The device path from the observer is the DeviceKey under which the device
                    // was added. A null result just skips the MTP unregister step.
                    XmlElement xmNode = m_MediaManagerDatabase.GetDeviceNodeByDeviceKey(strDevicePath);
                    
                    //断开多媒体设备
                    if (xmNode != null && "MTP" == xmNode.GetAttribute("ExtType"))
                    {
                        string strTargetFormat = xmNode.GetAttribute("TargetFormat");
                        int theTargetPort = 0;
                        string theCategoryName = "";
                        // The TargetFormat stored on arrival is parsed back into a port number,
                        // and that number is what the native unregister call expects.
                        FileEx.IsMTPPath(strTargetFormat, out theTargetPort, out theCategoryName);
                        MediaManagerCoreWrapper.UnregisterMTPDevice(theTargetPort);
                    }
                    //否则继续移除操作
                    BuildRemoveCommandList(strDevicePath, ref commandList);
                    // A DevCancel command is queued under the same key before the database entry
                    // is removed. BuildRemoveCommandList leaves XmHeader null because the device
                    // element is about to disappear.
                    commandManager.Add(strDevicePath, commandList, this, m_MediaManagerDatabase);
                    // Passing true removes the entry for this specific path, unlike the empty-key
                    // removal done on arrival.
                    m_MediaManagerDatabase.RemovePortableDevice(strDevicePath, true);
                    //如果没有其他的连接设备，那么不允许进行排行任务;
                    //如果有设备，那么将该设备设置为当前可使用设备，并进行任务排行;
                    if (!IsMP3Exist())//_Check If there are any connected PD devices.
                    {
                        // With no device left, the current device is cleared, an empty entry keeps
                        // the device root in the tree, and the PC synchronize menu is hidden.
                        m_CurrentPortableDevice = null;
                        m_MediaManagerDatabase.AddPortableDevice("", "", false);// This will make sure that PCView root is not
                        MenuPCSynchronize.Visibility = Visibility.Collapsed;
                    }
                    else if (m_CurrentPortableDevice != null && m_CurrentPortableDevice.ParentNode == null)
                    {
                        // The current device's element has no parent any more, so it was the one
                        // removed. The first remaining UDisk or MTP device becomes current; if
                        // there is none, the current device stays null.
                        Details dDevices = new Details();
                        m_MediaManagerDatabase.GetPortableDevices("UDisk|MTP", ref dDevices);
                        m_CurrentPortableDevice = (dDevices.Count > 0) ? dDevices[0] : null;
                    }
                    // m_strMP3Path always follows the current device: it is the first ';' entry of
                    // the device's TargetFormat, or null when there is none. CopyToMP3 appends
                    // folder names directly to it.
                    m_strMP3Path = (m_CurrentPortableDevice == null) ? null : m_CurrentPortableDevice.GetAttribute("TargetFormat").Split(';')[0];
                    break;
            }
        }
        ///指令移除
        private void BuildRemoveCommandList(string strDeviceKey, ref CommandList commandList)

        {
            // The list has no header element and holds a single DevCancel command naming the
            // device key.
            commandList.XmHeader = null;
            XmlElement commandItem = m_CommandDocument.CreateElement("Command");
            commandItem.SetAttribute("Action", "DevCancel");
            commandItem.SetAttribute("DeviceKey", strDeviceKey);
           
            commandList.Add(commandItem);
        }

        #region 系统信息的创建
        /// <summary>
        /// Reads live system information from the device for the upgrade dialog. It first builds a
        /// native device path: ADFU devices use their DeviceKey, and a UDISK uses the raw volume
        /// form of the first drive letter, so "E:;F:" becomes "\\.\E:". Any other type leaves the
        /// path empty and returns without adding anything.
        /// </summary>
        private void CreateDeviceInfo(XmlElement xmPD, string strFWFullName, ref Details dDeviceInfos)
        {
            string strDevicePath = "";
            string strType = xmPD.GetAttribute("ExtType");

            switch (strType)
            {
                case "ADFU":
                case "ADFU_WINUSB":
                    strDevicePath = xmPD.GetAttribute("DeviceKey");
                    break;
                case "UDISK":
                    string strFormatType = xmPD.GetAttribute("TargetFormat");
                    string[] driveList = strFormatType.Split(new char[] { ';' });
                    // Only the first character of the first entry is used, so whatever follows the
                    // drive letter in TargetFormat does not affect the path.
                    strDevicePath = string.Format(@"\\.\{0}:", driveList[0][0]);
                    break;
            }
            if (string.IsNullOrEmpty(strDevicePath))
            {
                return;
            }
            string strSysKey = xmPD.GetAttribute("DeviceKey");
            Dictionary<string, string> infoDevice = new Dictionary<string, string>();

            // If the live read fails, the method falls back to the system information already
            // stored under the device key. Either way dDeviceInfos is filled.
            if (!MediaManagerCoreWrapper.GetDeviceInfo(strDevicePath, strFWFullName, ref infoDevice))
            {
                m_MediaManagerDatabase.GetSysInfo(strSysKey, ref dDeviceInfos);
                return;
            }
            // A successful read is stored under the device key, so a later failed read can fall
            // back to it.
            m_MediaManagerDatabase.CreateSysInfo(strSysKey, infoDevice, ref dDeviceInfos);
        }
        #endregion

        /// <summary>
        /// 命令处理器的同步信息分配到物理终端;
        /// ...只支持PC到USB/USBDISK/MTPDEVICE的单向同步...
        /// <summary>
        /// Copy/Create Media Files to Devices
        /// <param name="xmSource">Element received from Device Management (like MyPC / Portable Device /...).</param>
        /// <param name="xmTarget">Element received from Device Management (like MyPC / Portable Device /...).</param>
        ///pc中的歌曲移到USB device/udisk/mtpdevice
        public void Synchronize(XmlElement xmSource, XmlElement xmTarget)
        {
            /// <summary>
            /// 当同步源文件时,是否选中其他文件, 先分析其他文件,然后合并到需要处理的多媒体文件中;.
            /// <summary>
            /// When synchronize a source,is there any other files selected. analysis them first, then combine them together...
            Details dResources = m_MediaManagerDatabase.GetMedias(xmSource, null);
            // dResources starts as every media item of the source, with no category filter. The
            // playlist loop below removes the items that will be sent as playlist entries instead.
            CommandList commandList = new CommandList();
            Dictionary<string, Details> ddSource = new Dictionary<string, Details>();

            /// 与设备进行管理及信息的汇总,对应同步多媒体文件内容及状态的初始化信息
            /// 禁止不同设备之间的多媒体内容及状态的信息交流与通信
            Details playlists = new Details();
            // Each playlist's items are removed from the loose list, so a song goes either as a
            // plain copy or inside its playlists. For example, songs A, B and C with a playlist P
            // holding B give plain commands for A and C, then P's command for B.
            m_MediaManagerDatabase.GetPlaylists(xmSource, ref playlists);
            foreach (XmlElement playlist in playlists)
            {
                // get a simple play item.
                Details tmp = new Details();
                m_MediaManagerDatabase.GetAPlaylist(ref tmp, playlist);
                String strPlaylist = playlist.GetAttribute("Header");
                // Playlists are keyed by Header. Two playlists with the same header share one
                // entry, and the later one replaces the earlier one.
                ddSource[strPlaylist] = tmp;

                foreach (XmlElement item in tmp)
                { 
                    if (dResources.Contains(item))
                    {
                        dResources.Remove(item);
                    }
                }
            }

            // A null header makes these plain media copies.
            BuildSynMediasCommandList(dResources, xmTarget, null, ref commandList);

            foreach (string header in ddSource.Keys)
            {
                // Each playlist is built separately. An empty playlist produces a single Syn
                // Playlist command, so it is still created on the target.
                BuildSynMediasCommandList(ddSource[header], xmTarget, header, ref commandList);
            }

            // Commands are queued per device: the key comes from the device ancestor of the target
            // node, not from the target itself.
            string strDeviceKey = m_MediaManagerDatabase.GetDeviceNodeParent(xmTarget).GetAttribute("DeviceKey");
            commandManager.Add(strDeviceKey, commandList, this, m_MediaManagerDatabase);
        }

        /// 直接获取物理文件表,同步到目标多媒体设备,并且与目标设备端的文件系统进行映射及关联
        /// <param name="dMedias">Medias to sync.</param>
        /// <param name="xmTarget">Element received from Device Management (like MyPC / Portable Device /...).</param>
        public void Synchronize(Details dMedias, XmlElement xmTarget)
        {
            // Sends an explicit set of media to a target, for example from a drag, a context menu
            // or SendMediaTo.
            CommandList commandList = new CommandList();
            string strHeader = "";

            /// 对于播放列表,需要一次性全部同步;
            /// 与普通同步的区别是,使用特定的指令值来进行处理;
            /// <summary>
            /// There is a difference when synchronizing a playlist.
            /// </summary>
            if ("Playlist" == xmTarget.GetAttribute("Type"))
            {
                strHeader = xmTarget.GetAttribute("Header");
            }
            // When the target is a playlist, its header turns each music item into a playlist
            // entry. Otherwise the empty header gives plain media copies.
            BuildSynMediasCommandList(dMedias, xmTarget, strHeader, ref commandList);
            string strDeviceKey = m_MediaManagerDatabase.GetDeviceNodeParent(xmTarget).GetAttribute("DeviceKey");
            commandManager.Add(strDeviceKey, commandList, this, m_MediaManagerDatabase);

        }
        //加载命令行
        private void BuildScanMediasCommandList(XmlElement xmPD, string[] strDriveList, string strExtensions, string strPlaylistExtension, ref CommandList commandList)
        {
            // The device element becomes the list header, and every non-empty drive gets two Scan
            // commands, one for media files and one for playlist files. For example, drives {"D1",
            // "D2"} give four commands, in the order media D1, playlist D1, media D2, playlist D2.
            commandList.XmHeader = xmPD;
            XmlElement commandItem = null;
            foreach (string theDrive in strDriveList)
            {
                // Empty entries, such as the one left by a trailing ';', are skipped.
                if (!string.IsNullOrEmpty(theDrive))
                {
                    commandItem = m_CommandDocument.CreateElement("Command");
                    commandItem.SetAttribute("Action", "Scan");
                    commandItem.SetAttribute("Source", theDrive);
                    commandItem.SetAttribute("FileExtensions", strExtensions);
                    commandItem.SetAttribute("Type", "Media");
                    commandList.Add(commandItem);

                    commandItem = m_CommandDocument.CreateElement("Command");
                    commandItem.SetAttribute("Action", "Scan");
                    commandItem.SetAttribute("Source", theDrive);
                    commandItem.SetAttribute("FileExtensions", strPlaylistExtension);
                    commandItem.SetAttribute("Type", "Playlist");
                    commandList.Add(commandItem);
                }
            }

        }
        //同步命令行
        private void BuildSynMediasCommandList(Details dMedias, XmlElement xmTarget, string strPlaylist, ref CommandList commandList)

        {
           // 只有当目标是一个播放列表的时候,先需要建立一个播放列表的临时摘要;
           // 其他情况下，直接生成每个多媒体音频文件到硬件目标设备的克隆;
           // 此时,需要将该音频文件属性中的“源文件标识”、“目标文件标识”的等信息添加到播放列表的摘要文件中...
           // 而对于普通文件,直接生成复制命令, 创建BuildSynMediasCommandList列表
           // <summary>
           // If the target is a playlist, then create a playlist first...
             commandList.XmHeader = xmTarget;
            // XmHeader is overwritten on every call. Synchronize passes the same target each time
            // it calls this for one list, so the header stays consistent.
            XmlElement commandItem = null;

            #region 播放列表
                // An empty named playlist gives one Syn Playlist command with a Header and no
                // Source, so the playlist name reaches the device even though it has no songs.
                if (!string.IsNullOrEmpty(strPlaylist) && dMedias.Count == 0)
                {
                    commandItem = m_CommandDocument.CreateElement("Command");
                    commandItem.SetAttribute("Action", "Syn");
                    commandItem.SetAttribute("Type", "Playlist");
                    commandItem.SetAttribute("Header", strPlaylist);
                    commandList.Add(commandItem);
                    return;
                }
            #endregion

            // Every media item gets a Syn command whose Source is its Location. The Target comes
            // from SynMediaToTarget, which is called even for items that the playlist check below
            // then skips.
            foreach (XmlElement xmMedia in dMedias)
            {
                commandItem = m_CommandDocument.CreateElement("Command");
                commandItem.SetAttribute("Action", "Syn");
                string strSource = xmMedia.GetAttribute("Location");
                commandItem.SetAttribute("Source", strSource);
                string strTarget = m_MediaManagerDatabase.SynMediaToTarget(xmTarget, xmMedia);
                commandItem.SetAttribute("Target", strTarget);
                commandItem.SetAttribute("Type", "Media");

                // Inside a playlist only music is kept. For example, a playlist "Road" holding one
                // song and one picture yields one command, with Type Playlist and Header "Road",
                // for the song.
                if (!string.IsNullOrEmpty(strPlaylist))
                {
                    if ("Music" != xmMedia.GetAttribute("Type"))
                    {
                        continue;
                    }
                    commandItem.SetAttribute("Type", "Playlist");
                    commandItem.SetAttribute("Header", strPlaylist);
                }
                commandList.Add(commandItem);
            }
        }
        #region 设备媒体资源及播放列表的管理
        /// <summary>
        /// 删除指定的多媒体文件,只支持MyComputerDevice播放列表的管理;
        /// <param name="dMedias">Medias to delete...</param>
        /// <param name="xmParent">Device element.</param>
        /// <param name="bIsDelMediaElement">check whether delete element from database.</param>
        private void DeleteMedia(Details dMedias, XmlElement xmParent, bool bIsDelMediaElement)
        {
            CommandList commandList = new CommandList();
            // Each Del command carries the file Location and the flag as "True" or "False" text.
            // The command engine then decides whether to remove the database element as well as
            // the file.
            commandList.XmHeader = xmParent;
            XmlElement commandItem = null;
            foreach (XmlElement item in dMedias)
            {
                commandItem = m_CommandDocument.CreateElement("Command");
                commandItem.SetAttribute("Action", "Del");
                string strSource = item.GetAttribute("Location");
                commandItem.SetAttribute("Source", strSource);
                commandItem.SetAttribute("IsDelMediaElement", bIsDelMediaElement.ToString());
                commandList.Add(commandItem);
            }

            // Deletes are queued under the device key of the parent node, just as sync and convert
            // commands are.
            string strDeviceKey = m_MediaManagerDatabase.GetDeviceNodeParent(xmParent).GetAttribute("DeviceKey");
            commandManager.Add(strDeviceKey, commandList, this, m_MediaManagerDatabase);
        }
        #endregion

        #region 视频移动设备的接口控制
        /// 音频/视频/图片/其他文档格式的转换;
        /// 依据指定的模块执行多媒体文件的格式转换及制式转换;
        private void ConvertVideo(Details dMedias, XmlElement xmTarget)
        {
            // The VConvert elements built by the convert handlers already belong to
            // m_CommandDocument and are added unchanged. Only the header and the device key come
            // from the target.
            CommandList commandList = new CommandList();
            commandList.XmHeader = xmTarget;
            /// 存在文件格式区别：同MP3格式不同,PIC,MOVIE,WORD,PPT,EXCEL以及其他非MP3的音频视频格式,以及播放时候的方式也不同，因次细分类没有意义...
            foreach (XmlElement newMedia in dMedias)
                commandList.Add(newMedia);

            string strDeviceKey = m_MediaManagerDatabase.GetDeviceNodeParent(xmTarget).GetAttribute("DeviceKey");
            commandManager.Add(strDeviceKey, commandList, this, m_MediaManagerDatabase);
        }
        #endregion

        #region 对播放器中列表的管理
        /// <summary>
        /// Queues the playlist saves for every connected MTP and UDisk device under a null key. It
        /// returns true only when at least one Save command was produced, which tells OnClosing to
        /// wait for the queue before closing.
        /// </summary>
        private bool SavePortableDevice()
        {
            CommandList commandList = new CommandList();
            GetPortableDeviceSaveCommandList(null, ref commandList); // Get All Device
            
            commandManager.Add(null, commandList, this, m_MediaManagerDatabase);
            return (commandList.Count > 0);
        }
        #region

        /**************************************************************
        * 对于设备管理，
         * 播放纪录是针对，移动存储设备:MTP,UDISK的存储，
         * 而对于2种不同的多媒体播放列表播放格式，
         * 需要对其播放历史进行记录，以方去用户的检索和聚集;
        **************************************************************/
        /// <param name="strDeviceKey">Check exits</param>
        /// <param name="commandList">Cmd filter</param>
        private void GetPortableDeviceSaveCommandList(string strDeviceKey, ref CommandList commandList)
        {
            // Collects MTP devices first and then UDisk devices, and builds the matching save
            // commands for each group. A null or empty key keeps all devices, while a key narrows
            // each group down to the one device with that DeviceKey.
            Details dDevices = new Details();
            string strType = "MTP";
            m_MediaManagerDatabase.GetPortableDevices(strType, ref dDevices);
            if (!string.IsNullOrEmpty(strDeviceKey))
            {
                // The loop runs from the end so that removing an element never shifts an index
                // that has not been visited yet.
                for (int i = dDevices.Count - 1; i >= 0; i--)
                {
                    XmlElement theXm = dDevices[i];
                    if (theXm.GetAttribute("DeviceKey") != strDeviceKey)
                    {
                        dDevices.Remove(theXm);
                    }
                }
            }
            if (dDevices.Count > 0)
            {
                BuildSaveMTPPlaylist(dDevices, ref commandList);
            }
            // The same Details object is cleared and reused for the UDisk devices after the MTP
            // commands have been added.
            strType = "UDisk";
            dDevices.Clear();
            m_MediaManagerDatabase.GetPortableDevices(strType, ref dDevices);
            if (!string.IsNullOrEmpty(strDeviceKey) && (dDevices.Count > 0))
            {
                for (int i = dDevices.Count - 1; i >= 0; i--)
                {
                    XmlElement theXm = dDevices[i];
                    if (theXm.GetAttribute("DeviceKey") != strDeviceKey)
                    {
                        dDevices.Remove(theXm);
                    }
                }
            }
            if (dDevices.Count > 0)
            {
                BuildSaveDRMPlaylist(dDevices, ref commandList);
            }
        }
        //生成最终播放物理列表，MTP格式
        private void BuildSaveMTPPlaylist(Details dDevices, ref CommandList commandList)
        {
            // For each MTP device, one Save command is built per playlist: the user playlists,
            // plus four category lists named Artist, Genre, Album and Composer that each list all
            // of the device's music.
            XmlElement commandItem = null;
            XmlElement playlistXmElement = null;
            XmlElement mediaXmElement = null;
            foreach (XmlElement device in dDevices)
            {
                // Only media of category "Music" feed the category lists.
                Details dResource = m_MediaManagerDatabase.GetMedias(device, "Music");
                Dictionary<string, Details> ddMedia = new Dictionary<string, Details>();
                Details playlists = new Details();
                m_MediaManagerDatabase.GetPlaylists(device, ref playlists);
                foreach (XmlElement playlist in playlists)
                {
                    Details tmp = new Details();
                    m_MediaManagerDatabase.GetAPlaylist(ref tmp, playlist);
                    String strPlaylist = playlist.GetAttribute("Header");
                    ddMedia[strPlaylist] = tmp;
                }

                // All four category keys share the same Details object, and the key decides which
                // attribute becomes each entry's Category. A user playlist whose header is one of
                // these four names is replaced here.
                ddMedia["Artist"] = dResource;
                ddMedia["Genre"] = dResource;
                ddMedia["Album"] = dResource;
                ddMedia["Composer"] = dResource;
                // The first TargetFormat entry is concatenated directly in front of "Playlists\".
                // With a first entry of "E:\" and a playlist "Road", the file name is
                // "E:\Playlists\Road.pla".
                string[] targetInfo = device.GetAttribute("TargetFormat").Split(new char[] { ';' });
                string strDeviceDrive = targetInfo[0];

                foreach (String key in ddMedia.Keys)
                {
                    commandItem = m_CommandDocument.CreateElement("Command");
                    commandItem.SetAttribute("Action", "Save");
                    playlistXmElement = m_CommandDocument.CreateElement("Playlist");
                    playlistXmElement.SetAttribute("Name", string.Format("{0}Playlists\\{1}.pla", strDeviceDrive, key));
                    playlistXmElement.SetAttribute("Drive", strDeviceDrive);

                    foreach (XmlElement item in ddMedia[key])
                    {
                        mediaXmElement = m_CommandDocument.CreateElement("Media");
                        string strSource = item.GetAttribute("Location");
                        mediaXmElement.SetAttribute("Location", strSource);
                        // The Category is the media attribute named by the key. For a user
                        // playlist the key is the playlist header, and GetAttribute returns an
                        // empty string when the media has no attribute of that name.
                        string strCategory = item.GetAttribute(key);
                        mediaXmElement.SetAttribute("Category", strCategory);
                        playlistXmElement.AppendChild(mediaXmElement);
                    }
                    commandItem.AppendChild(playlistXmElement);
                    commandList.Add(commandItem);
                }
            }
           
        }

        //生成最终播放列表，DRM格式(UDISK)
        private void BuildSaveDRMPlaylist(Details dDevices, ref CommandList commandList)
        {
            // 在DRM文件格式中，它的psm文件格式做了不同的更改
            // 特别是,该列表是一个可描述的二进制文件,与数据库的schema已经不一样了;
            // 添加该规则的处理..., 这时需要在查询播放列表的信息的时候


            StringCollection strColl = new StringCollection() { "Artist", "Genre", "Album", "Composer" };

            // For each UDisk device, four category Save commands are built, followed by one MYLIST
            // command that gathers every user playlist. In this format a playlist's name travels
            // as the Category of its entries, not as a separate file.
            XmlElement commandItem = null;
            XmlElement playlistXmElement = null;
            XmlElement mediaXmElement = null;
            foreach (XmlElement device in dDevices)
            {
                // All music on the device, reused for each of the four category lists.
                Details dResource = m_MediaManagerDatabase.GetMedias(device, "Music");

                string[] targetInfo = device.GetAttribute("TargetFormat").Split(new char[] { ';' });
                string strDeviceDrive = targetInfo[0];
                foreach (string strHeader in strColl)
                {
                    commandItem = m_CommandDocument.CreateElement("Command");
                    commandItem.SetAttribute("Action", "Save");
                    playlistXmElement = m_CommandDocument.CreateElement("Playlist");
                    // The Name here is the bare category, with no folder or extension, unlike the
                    // MTP .pla names.
                    playlistXmElement.SetAttribute("Name", strHeader);
                    playlistXmElement.SetAttribute("Drive", strDeviceDrive);

                    foreach (XmlElement item in dResource)
                    {
                        mediaXmElement = m_CommandDocument.CreateElement("Media");
                        string strSource = item.GetAttribute("Location");
                        mediaXmElement.SetAttribute("Location", strSource);
                        string strCategory = item.GetAttribute(strHeader);
                        mediaXmElement.SetAttribute("Category", strCategory);
                        playlistXmElement.AppendChild(mediaXmElement);
                    }
                    commandItem.AppendChild(playlistXmElement);
                    commandList.Add(commandItem);
                }

                Details playlists = new Details();

                // One Save command per device carries all user playlists. Every entry's Category
                // is the name of the playlist it belongs to.
                commandItem = m_CommandDocument.CreateElement("Command");
                commandItem.SetAttribute("Action", "Save");
                playlistXmElement = m_CommandDocument.CreateElement("Playlist");

                // 播放列表在DRM的格式是,保持原始列表的名称，对于不确定的OFFSET,使用PlaylistIndex/Playlist/Media
                // 没有很好地指定和保存原始的播放列表的名称信息,在存储播放列表文件时，通过特定的Nodes结构将某个确定的播放列表信息保存到设备的物理存储媒质表中
                // DRM格式的其他字段可以参考文件内的说明
                playlistXmElement.SetAttribute("Name", "MYLIST");
                playlistXmElement.SetAttribute("Drive", strDeviceDrive);
                // Playlists are read in database order, and their entries are appended in that
                // order to the single MYLIST element.
                m_MediaManagerDatabase.GetPlaylists(device, ref playlists);
                foreach (XmlElement playlist in playlists)
                  {
                      Details tmp = new Details();
                      m_MediaManagerDatabase.GetAPlaylist(ref tmp, playlist);
                     String strPlaylist = playlist.GetAttribute("Header");

                      foreach (XmlElement item in tmp)
                      {
                          mediaXmElement = m_CommandDocument.CreateElement("Media");
                          string strSource = item.GetAttribute("Location");
                          mediaXmElement.SetAttribute("Location", strSource);
                          mediaXmElement.SetAttribute("Category", strPlaylist);
                          playlistXmElement.AppendChild(mediaXmElement);
                      }
                    // An empty playlist still adds one Media entry, with an empty Source and the
                    // playlist name as Category, so the name is written even when the playlist has
                    // no songs.
                    if (tmp.Count == 0)
                    {
                         mediaXmElement = m_CommandDocument.CreateElement("Media");
                         mediaXmElement.SetAttribute("Source", "");
                         mediaXmElement.SetAttribute("Category", strPlaylist);
                         playlistXmElement.AppendChild(mediaXmElement);
                     }
                }
                commandItem.AppendChild(playlistXmElement);
                commandList.Add(commandItem);
            }
        }
        #endregion

        /// 
        /// 播放器退出时,清理可移动磁盘记录
        /// 
        private void RemoveAllPortableDevice()
        {
            // The "All" key removes every device entry. OnClosed calls this before saving the
            // database, so no device entries are written to the file.
            m_MediaManagerDatabase.RemovePortableDevice("All");
        }
        /// <summary>
        /// The Exit command is queued under a null key after the save commands that OnClosing has
        /// just queued.
        /// </summary>
        private void ExitWindow()
        {
            CommandList commandList = new CommandList();
            XmlElement commandItem = m_CommandDocument.CreateElement("Command");
            commandItem.SetAttribute("Action", "Exit");
            commandList.Add(commandItem);
            // OnClosing cancels the close and relies on the queued work; the Exit command follows
            // the save commands in the queue.
            commandManager.Add(null, commandList, this, m_MediaManagerDatabase);
        }
        #region 设备固件升级
        //依据原设备对其文件固件进行升级
        private void UpgradeDevice(XmlElement xmSource, XmlElement xmTarget)
        {
            // The formatted XPath is .//TreeNode/Node[@LocType="PDDevice"], which selects every
            // portable-device node in the master tree for the dialog's device list.
            string strXPath = string.Format(@".//{0}/{1}[@{2}=""{3}""]", "TreeNode", "Node", "LocType", "PDDevice");
            XmlNodeList devsList = m_MediaManagerDatabase.GetNodeListFromMaster(strXPath);

            /// Mtp和闪存之间的固件共同点在磁盘文件管理上,包含了Firmware
            /// <summary>
            /// Check firmware...
            /// <summary>
            strXPath = string.Format(@".//Media[@Type=""Firmware""]");
            // Every media element of type Firmware is offered in the dialog as an upgrade file.
            XmlNodeList sysUpgradeList = m_MediaManagerDatabase.GetNodeListFromMediaDB(strXPath);

            MediaManager.Dialog.UpgradeWindow upgradeWindow = new MediaManager.Dialog.UpgradeWindow(this, m_strCurrentIni, devsList, sysUpgradeList, xmSource, xmTarget);
            
            // ShowDialog returns a nullable bool; only an explicit true continues, and a cancelled
            // or closed dialog queues nothing.
            bool? closeResult = upgradeWindow.ShowDialog();
            if (closeResult == true)
            {
                XmlElement xmSelectDev = upgradeWindow.xmDev;
                XmlElement xmSelectFW = upgradeWindow.xmFW;

                CommandList commandList = new CommandList();
                commandList.XmHeader = xmSelectDev;
                XmlElement commandElement = m_CommandDocument.CreateElement("Command");
                commandElement.SetAttribute("Action", "Upgrade");
                // The command carries the device type so the engine can choose how to talk to it.
                string strDevType = xmSelectDev.GetAttribute("ExtType");
                commandElement.SetAttribute("DeviceType", strDevType);
                string strDevicePath = "";
                // Only "ADFU" and "UDISK" produce a path here. Any other type, "ADFU_WINUSB"
                // included, leaves the path empty, and the method returns before anything is
                // queued or the completion flag changes.
                switch (strDevType)
                {
                    case "ADFU":
                        strDevicePath = xmSelectDev.GetAttribute("DeviceKey");
                        break;

                    // As in CreateDeviceInfo, the first letter of the first drive gives a raw
                    // volume path, so "E:;F:" becomes "\\.\E:".
                    case "UDISK":
                        string strTargetPath = xmSelectDev.GetAttribute("TargetFormat");
                        string[] driveList = strTargetPath.Split(new char[] { ';' });
                        strDevicePath = string.Format(@"\\.\{0}:", driveList[0][0]);
                        break;
                }
                if (string.IsNullOrEmpty(strDevicePath))
                {
                    return;
                }
                commandElement.SetAttribute("Device", strDevicePath);
                string strFirmwareFilePath = xmSelectFW.GetAttribute("Location");
                commandElement.SetAttribute("Firmware", strFirmwareFilePath);
                // The flag stays false from here until WndProc handles WM_UPGRADE_ONEFINISH.
                m_bIsUpgradedComplete = false;
                commandList.Add(commandElement);
                // The command is queued under the native device path rather than under the
                // database DeviceKey.
                commandManager.Add(strDevicePath, commandList, this, m_MediaManagerDatabase);
            }
        }
        #endregion

        /// <summary>
        /// Lays the firmware element's attributes out as separate items for display. A null element
        /// leaves the list unchanged.
        /// </summary>
        public void GetUpgradeFirmwareInfos(XmlElement xmFWSource, ref Details dFirmwareInfos)
        {
            if (xmFWSource != null)
            {
                m_MediaManagerDatabase.ConvertAttributesToElement(xmFWSource, ref dFirmwareInfos);
            }
        }

        /// <summary>
        /// Needs both a firmware and a device element. The firmware file's Location is passed on,
        /// so the device information is read against that file.
        /// </summary>
        public void GetUpgradeDeviceInfos(XmlElement xmFWSource, XmlElement xmDevSource, ref Details dDeviceInfos)
        {
            if (xmDevSource != null && xmFWSource != null)
            {
                string strFWLocation = xmFWSource.GetAttribute("Location");
                CreateDeviceInfo(xmDevSource, strFWLocation, ref dDeviceInfos);
            }
        }

        /// <summary>
        /// A Refresh command and the playlist saves for the same device go out as one list under
        /// its key. GetPortableDeviceSaveCommandList receives the key, so it only adds saves for
        /// that device.
        /// </summary>
        private void RefreshPortableDevice(string strDeviceKey)
        {
            CommandList commandList = new CommandList();
            commandList.XmHeader = null;
            XmlElement commandItem = m_CommandDocument.CreateElement("Command");
            commandItem.SetAttribute("Action", "Refresh");
            commandItem.SetAttribute("DeviceKey", strDeviceKey);
            commandList.Add(commandItem);
            // The save commands are appended after the Refresh command in the same list.
            GetPortableDeviceSaveCommandList(strDeviceKey, ref commandList);
            commandManager.Add(strDeviceKey, commandList, this, m_MediaManagerDatabase);
        }

        ///检查设备是否连接
        public bool IsMP3Exist()
        {
            // The "All" key asks whether any portable device entry exists, and the close and
            // device-removal logic branch on this answer.
            return m_MediaManagerDatabase.IsPortableDeviceExist("All");
        }
        #endregion

        #region ADFU设备进行4格式分配
        /// <summary>
        /// Gives each distinct ADFU device path a number that stays the same for the session. A
        /// known path gets its number back; a new path gets Count + 1. For example, the first path
        /// gets "1", a second gets "2", and the first path again gets "1". Entries are never
        /// removed, so numbers are not reused, and because keys start at 1, a value of 0 means the
        /// path was not found.
        /// </summary>
        private String RegisterADFUDevice(string strDevicePath)
        {
            int nNum = 0;
            foreach (int item in m_ADFUTable.Keys)
            {
                if (m_ADFUTable[item] == strDevicePath)
                {
                    nNum = item;
                    break;
                }
            }
            if (nNum == 0)
            {
                nNum = m_ADFUTable.Count + 1;
                m_ADFUTable[nNum] = strDevicePath;
            }
            return nNum.ToString();
        }
        #endregion

        #region 窗口事件
        /// <summary>
        /// Runs once the window has a handle. WndProc is hooked before the download module and the
        /// USB observer are created, so their messages already have a handler. The startup entry
        /// with an empty key keeps the device root in the tree when no player is connected.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            HookWin32Message();
            InitialDownloadModule();
            InitialUSBObserver();
            if (!IsMP3Exist())
            {
                // Adds the entry with the empty key, which the next arrival in UpdateUSBDevice
                // removes.
                m_MediaManagerDatabase.AddPortableDevice("", "", false);
            }
            if (m_CurrentPortableDevice == null)
            {
                MenuPCSynchronize.Visibility = Visibility.Collapsed;
            }
            WindowInteropHelper helper = new WindowInteropHelper(this);
            // The conversion module sends WM_FINTRAN and WM_SENDTOPROGRESS to this handle.
            // OnVideoConverting depends on those messages reaching WndProc.
            MediaManagerCoreWrapper.InitialVideoTransferModule(helper.Handle);
            // The search box starts with its localized hint text. The key must be present in the
            // language file's GlobalString entries, which Localize loaded.
            textboxSearch.Text = m_GlobalLocaleStringDictionary["SearchBoxText"];
        }

        /// <summary>
        /// On the first close with devices connected, the device playlists are saved through the
        /// command queue and the close is cancelled. Exit is then queued, and m_bIsClosed lets the
        /// next close attempt pass through. With no devices, or when nothing was queued, the window
        /// closes at once.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // With no devices connected there is nothing to save, and the close goes ahead.
            if (!IsMP3Exist())
            {
                return;
            }
            if (m_bIsClosed)
            {
                return;
            }
            m_bIsClosed = true;
            // If save commands were queued, the close is cancelled so that the queued work can run
            // before the window goes away.
            if (SavePortableDevice())
            {
                e.Cancel = true;
                ExitWindow();
                return;
            }
            e.Cancel = false;
        }

        /// <summary>
        /// Writes every entry of m_GlobalSetting to MediaManagerSetting.xml and then shuts down the
        /// database, the observer, the player and the native modules. The order is fixed: device
        /// entries and system information are removed before SaveDatabase, so they are not written
        /// to the file.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The current volume is written back, so OnInitialized restores it on the next start.
            m_GlobalSetting["Volume"] = theMediaPlayer.Volume.ToString();
            XmlDocument settingDoc = new XmlDocument();
            XmlProcessingInstruction declaration = settingDoc.CreateProcessingInstruction("xml", "version='1.0'");
            settingDoc.AppendChild(declaration);
            XmlElement xmRoot = settingDoc.CreateElement("MediaManagerSetting");
            settingDoc.AppendChild(xmRoot);
            foreach (string strKey in m_GlobalSetting.Keys)
            {
                XmlElement xmProperty = settingDoc.CreateElement("Property");
                xmProperty.SetAttribute("ID", strKey);
                string strText = m_GlobalSetting[strKey];
                // The executable folder is stored as "{Current}", which InitializeSetting expands
                // again when it loads. For example, "<exe dir>\Music" is saved as
                // "{Current}\Music".
                strText = strText.Replace(m_strCurrentExeDir, "{Current}");
                xmProperty.SetAttribute("Text", strText);
                xmRoot.AppendChild(xmProperty);
            }
            settingDoc.Save(m_strCurrentExeDir + "\\MediaManagerSetting.xml");
            // Device entries are dropped before the save, because a device that is connected now
            // may not be there on the next start.
            RemoveAllPortableDevice();
            m_MediaManagerDatabase.RemoveSysInfos();
            m_MediaManagerDatabase.SaveDatabase();
            ActUSBObserver.Close();
            theMediaPlayer.Close();
            FinalizeNetModule();
            MediaManagerCoreWrapper.ReleaseUpgradeModule();
        }

        /// <summary>
        /// Each step has its own try block, so a missing settings file, a bad value, or a missing
        /// language file only shows a message and does not skip the steps that follow.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            try
            {
                // When the setting file is missing, defaults are filled in and an exception is
                // thrown. The catch shows it, and the block below still runs on the defaults.
                InitializeSetting(m_strCurrentExeDir + "\\MediaManagerSetting.xml");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Exception");
            }
            try
            {
                // A PlayMode2 value not listed here leaves every mode item unchecked.
                // theMediaPlayer_MediaEnded then matches no case either and replays the current
                // index.
                switch (m_GlobalSetting["PlayMode2"])
                {
                    case "Sequential":
                        PlayModeSeq.IsChecked = true;
                        break;
                    case "Random":
                        PlayModeRan.IsChecked = true;
                        break;
                    case "RepeatSingle":
                        PlayModeReS.IsChecked = true;
                        break;
                    case "RepeatAll":
                        PlayModeReA.IsChecked = true;
                        break;
                }
                // The volume is parsed with the current culture, the same culture OnClosed used to
                // write it with ToString.
                theMediaPlayer.Volume = double.Parse(m_GlobalSetting["Volume"]);
                VolumeSlider.Value = theMediaPlayer.Volume;
                // The handler is added with handledEventsToo set to true. TreeViewItem marks
                // left-button presses as handled, so without this the double-click logic would
                // never run.
                treeView.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnTreeViewMouseLeftButtonDown), true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Exception");
            }
            try
            {
                // Localize sets m_strCurrentIni and the string table. The constructor passes
                // m_strCurrentIni to the database after InitializeComponent returns.
                Localize();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Exception");
            }
        }
        #endregion

        #region 树形视图
        /// <summary>
        /// Selects the tree item the right-click was routed through, so the selection follows the
        /// item whose menu is opening.
        /// </summary>
        private void OnTreeViewRightClickHandler(object sender, MouseButtonEventArgs args)
        {
            TreeViewItem item = args.Source as TreeViewItem;
            if (item != null)
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element. It returns the first TreeViewItem it
        /// meets, or null on reaching the TreeView itself or the root, so a click on empty tree
        /// space gives null.
        /// </summary>
        private static TreeViewItem GetTreeViewItemFromChild(DependencyObject child)
        {
            if (child != null)
            {
                if (child is TreeViewItem)
                {
                    return child as TreeViewItem;
                }
                // Stopping at the TreeView keeps the search from climbing out of the tree into the
                // rest of the window.
                if (child is TreeView)
                {
                    return null;
                }
                return GetTreeViewItemFromChild(VisualTreeHelper.GetParent(child));
            }
            return null;
        }

        /// <summary>
        /// A double-click on an item that has a Tag plays the first list row from the start. A
        /// double-click anywhere else brings the playback view back. A single click on an item
        /// hides the playback view, so the list for that item can be seen.
        /// </summary>
        private void OnTreeViewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            if (args.ClickCount == 2)
            {
                TreeViewItem item = GetTreeViewItemFromChild(args.OriginalSource as DependencyObject);
                // An item counts only when it has a Tag. A double-click on an item without a Tag,
                // or on empty space, shows the playback view instead.
                if (item != null && item.Tag != null)
                {
                    if (CommonView.Items.Count > 0)
                    {
                        CommonView.SelectedIndex = 0;
                        OnPlayMedia(CommonView.Items[0], PlayOperation.Restart, true);
                    }
                }
                else
                {
                    OnPlayingSplitButton_Click(sender, new RoutedEventArgs());
                }
            }
            // A single click hides the playback view only when the click landed on an item.
            if (1 == args.ClickCount)
            {
                TreeViewItem item = GetTreeViewItemFromChild(args.OriginalSource as DependencyObject);
                if (m_CurrentPlayingUIElement != null && Visibility.Hidden != m_CurrentPlayingUIElement.Visibility && item != null)
                {
                    m_CurrentPlayingUIElement.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// A change of tree selection hides the playback view; playback itself continues.
        /// </summary>
        private void OnTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (m_CurrentPlayingUIElement != null)
            {
                m_CurrentPlayingUIElement.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// A dragged element dropped on a tree node is wrapped in a one-item Details and passed to
        /// SendMediaTo. SendMediaTo adds it within the same device or queues a sync to another
        /// device. Any exception is shown in a message box.
        /// </summary>
        private void TreeView_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(XmlElement)))
            {
                try
                {
                    // The drop target is taken from the DataContext of the TextBlock under the
                    // pointer, which is the node's XmlElement.
                    TextBlock textBlock = e.OriginalSource as TextBlock;
                    XmlElement xmTarget = textBlock.DataContext as XmlElement;
                    if (xmTarget == null)
                    {
                        return;
                    }
                    XmlElement xmMedia = (XmlElement)e.Data.GetData(typeof(XmlElement));
                    Details dMedias = new Details();
                    dMedias.Add(xmMedia);
                    // The selected tree node, not the drag source, decides whether this becomes a
                    // plain add or a sync.
                    SendMediaTo(xmTarget, dMedias);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Only XmlElement payloads are accepted as a move. For any other data the pointer shows
        /// that a drop is not allowed.
        /// </summary>
        private void TreeView_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(XmlElement)))
            {
                e.Effects = DragDropEffects.Move;
                return;
            }
            e.Effects = DragDropEffects.None;
        }

        private void TreeView_MouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Marking the preview event handled keeps the right-button press from reaching the list
        /// items, so it does not change a multi-item selection before the context menu acts on it.
        /// </summary>
        private void OnListViewPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
        #endregion

        #region 菜单按钮
        /// <summary>
        /// Switching to the computer pane hides the playback view without stopping playback.
        /// </summary>
        private void OnMyComputerSplitButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_CurrentPlayingUIElement != null)
            {
                m_CurrentPlayingUIElement.Visibility = Visibility.Hidden;
            }
        }

        private void OnMyMP3SplitButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_CurrentPlayingUIElement != null)
            {
                m_CurrentPlayingUIElement.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Brings the playback view back when something has been shown in it.
        /// </summary>
        private void OnPlayingSplitButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_CurrentPlayingUIElement != null)
            {
                m_CurrentPlayingUIElement.Visibility = Visibility.Visible;
            }
        }

        private void OnHelpSplitButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The dialog gets the language file path for its own strings and the icon path found by
        /// the constructor.
        /// </summary>
        private void OnAbout(object sender, RoutedEventArgs e)
        {
            MediaManager.Dialog.AboutDlg aboutDlg = new MediaManager.Dialog.AboutDlg(this, m_strCurrentIni, m_strIconPath);
            aboutDlg.ShowDialog();
        }

        /// <summary>
        /// The help file name comes from the language file, so each language can have its own help,
        /// and it is resolved against the executable folder.
        /// </summary>
        private void OnHelp(object sender, RoutedEventArgs e)
        {
            string strHelpFile = m_GlobalLocaleStringDictionary["HelpFile"];
            // For example, a HelpFile entry "Help\en.chm" opens "<exe dir>\Help\en.chm".
            strHelpFile = m_strCurrentExeDir + "\\" + strHelpFile;
            MediaManagerCoreWrapper.OpenFile(strHelpFile);
        }

        /// <summary>
        /// Adds files to the PC library node. Without a PCDevice node the handler does nothing.
        /// </summary>
        private void OnPCLibAddFile(object sender, RoutedEventArgs e)
        {
            XmlElement xmPC = m_MediaManagerDatabase.GetDeviceNode("PCDevice");
            if (xmPC == null)
            {
                return;
            }
            AddFile(xmPC);
        }

        private void OnPCMenuAddDirectory(object sender, RoutedEventArgs e)
        {
            XmlElement xmPC = m_MediaManagerDatabase.GetDeviceNode("PCDevice");
            if (xmPC == null)
            {
                return;
            }
            AddDirectory(xmPC);
        }

        private void OnPCLibCreatePlaylist(object sender, RoutedEventArgs e)
        {
            XmlElement xmPC = m_MediaManagerDatabase.GetDeviceNode("PCDevice");
            if (xmPC == null)
            {
                return;
            }
            CreatePlaylist(xmPC);
        }

        /// <summary>
        /// Copies the PC library to the current device. Both a PC node and a current device must
        /// exist.
        /// </summary>
        private void OnPCLibSynchorinze(object sender, RoutedEventArgs e)
        {
            XmlElement xmPC = m_MediaManagerDatabase.GetDeviceNode("PCDevice");
            if (xmPC == null)
            {
                return;
            }
            if (m_CurrentPortableDevice == null)
            {
                return;
            }
            Synchronize(xmPC, m_CurrentPortableDevice);
        }

        private void OnPCLibRefresh(object sender, RoutedEventArgs e)
        {
        }

        private void OnMP3LibCreatePlaylist(object sender, RoutedEventArgs e)
        {
            if (m_CurrentPortableDevice == null)
            {
                return;
            }
            CreatePlaylist(m_CurrentPortableDevice);
        }

        /// <summary>
        /// The reverse of OnPCLibSynchorinze: the current device is the source and the PC node is
        /// the target.
        /// </summary>
        private void OnMP3LibSynchronize(object sender, RoutedEventArgs e)
        {
            XmlElement xmPC = m_MediaManagerDatabase.GetDeviceNode("PCDevice");
            if (xmPC == null)
            {
                return;
            }
            if (m_CurrentPortableDevice == null)
            {
                return;
            }
            Synchronize(m_CurrentPortableDevice, xmPC);
        }

        /// <summary>
        /// Refreshes the device whose tree item owns the context menu. The clicked MenuItem may sit
        /// in a submenu, so the loop climbs item containers until it reaches the ContextMenu, and
        /// the ContextMenu's PlacementTarget is the device's tree item.
        /// </summary>
        private void OnMP3LibRefresh(object sender, RoutedEventArgs e)
        {
            object source = e.OriginalSource;
            if (!(source is MenuItem))
            {
                return;
            }
            // ItemsControlFromItemContainer returns the parent MenuItem for a submenu entry and
            // the ContextMenu for a top-level entry, so the loop ends at the menu root.
            while (!(source is ContextMenu))
            {
                source = ItemsControl.ItemsControlFromItemContainer((MenuItem)source);
            }
            UIElement placement = (source as ContextMenu).PlacementTarget;
            TreeViewItem treeItem = placement as TreeViewItem;
            XmlElement xmDevice = treeItem.Header as XmlElement;
            string strDeviceKey = xmDevice.GetAttribute("DeviceKey");
            RefreshPortableDevice(strDeviceKey);
        }

        /// <summary>
        /// The same refresh, but for the device chosen through tree selection instead of the
        /// clicked node.
        /// </summary>
        private void OnCurrentMP3LibRefresh(object sender, RoutedEventArgs e)
        {
            if (m_CurrentPortableDevice == null)
            {
                return;
            }
            string strDeviceKey = m_CurrentPortableDevice.GetAttribute("DeviceKey");
            RefreshPortableDevice(strDeviceKey);
        }

        private void exitMenu_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnOptionSplitButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Each options entry opens the same dialog on a different tab: 0 for video conversion, 1
        /// for podcasts and 2 for CD ripping.
        /// </summary>
        private void OnOptVideoCovert_Click(object sender, RoutedEventArgs e)
        {
            MainOption option = new MainOption(this, m_strCurrentIni);
            option.TabOption.SelectedIndex = 0;
            option.ShowDialog();
        }

        private void OnOptRipCD_Click(object sender, RoutedEventArgs e)
        {
            MainOption option = new MainOption(this, m_strCurrentIni);
            option.TabOption.SelectedIndex = 2;
            option.ShowDialog();
        }

        private void OnOptPodcast_Click(object sender, RoutedEventArgs e)
        {
            MainOption option = new MainOption(this, m_strCurrentIni);
            option.TabOption.SelectedIndex = 1;
            option.ShowDialog();
        }
        #endregion

        #region 搜索框
        /// <summary>
        /// Dark gray text marks the hint text, which must not filter the list. Typing is also
        /// ignored while the playback view covers the list. Otherwise the trimmed text filters
        /// CommonView.
        /// </summary>
        private void textboxSearch_TextChanged(object sender, RoutedEventArgs e)
        {
            if (textboxSearch.Foreground == Brushes.DarkGray)
            {
                return;
            }
            if (m_CurrentPlayingUIElement != null && m_CurrentPlayingUIElement.Visibility == Visibility.Visible)
            {
                return;
            }
            string strFilter = textboxSearch.Text.Trim();
            CommonView.Filter(strFilter);
        }

        /// <summary>
        /// On focus, the hint text is cleared and the text color changes to black, so typing counts
        /// as a filter from then on.
        /// </summary>
        private void textboxSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            if (textboxSearch.Foreground == Brushes.DarkGray)
            {
                textboxSearch.Text = "";
                textboxSearch.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Restores the hint text when fewer than two characters remain after trimming. For
        /// example, "a" is replaced by the hint, while "ab" stays.
        /// </summary>
        private void textboxSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            string strDefault = m_GlobalLocaleStringDictionary["SearchBoxText"];
            string strText = textboxSearch.Text.Trim();
            if (strText.Length < 2)
            {
                // The color is set before the text, so the TextChanged event that the assignment
                // raises sees the hint color and does not filter.
                textboxSearch.Foreground = Brushes.DarkGray;
                textboxSearch.Text = strDefault;
            }
        }
        #endregion

        #region 图片工具
        /// <summary>
        /// Turns only the preview's layout transform; the file is not touched until the save
        /// handler runs. The angle is not wrapped, so repeated clicks can take it past 360 or below
        /// 0.
        /// </summary>
        private void fix_RotateClockwise_Click(object sender, RoutedEventArgs e)
        {
            (image.LayoutTransform as RotateTransform).Angle += 90;
        }

        private void fix_RotateCounterclockwise_Click(object sender, RoutedEventArgs e)
        {
            (image.LayoutTransform as RotateTransform).Angle -= 90;
        }

        /// <summary>
        /// Writes the previewed picture back to its file, turned by the preview's angle, in the
        /// format its extension names; the preview then shows the saved file upright.
        /// </summary>
        private void fix_Save_Click(object sender, RoutedEventArgs e)
        {
            // The picture shown in the preview and the list row selected now give the file to
            // overwrite.
            BitmapSource bitmap = image.Source as BitmapSource;
            XmlElement xmMedia = CommonView.SelectedItem as XmlElement;
            if (bitmap == null || xmMedia == null)
            {
                return;
            }
            string strLocation = xmMedia.GetAttribute("Location");
            RotateTransform rotate = image.LayoutTransform as RotateTransform;
            // JPEG is the encoder for every extension other than .png and .bmp.
            BitmapEncoder encoder = new JpegBitmapEncoder();
            string strExtension = Path.GetExtension(strLocation).ToLower();
            if (".png" == strExtension)
            {
                encoder = new PngBitmapEncoder();
            }
            else if (".bmp" == strExtension)
            {
                encoder = new BmpBitmapEncoder();
            }
            // The angle is brought into 0 to 359 before rotating, so -90 becomes 270 and 450
            // becomes 90. Because the buttons step by 90, the rotation is always a quarter turn,
            // which TransformedBitmap handles.
            encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(bitmap, new RotateTransform((rotate.Angle % 360 + 360) % 360))));
            try
            {
                // FileMode.Create overwrites the original file. A failure is shown and returns
                // before the angle is reset, so the preview still shows the rotation.
                using (FileStream stream = new FileStream(strLocation, FileMode.Create))
                {
                    encoder.Save(stream);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // After a successful save the angle goes back to 0 and both image bindings are
            // refreshed, so the preview and the zoom popup reload the new file upright.
            rotate.Angle = 0;
            image.GetBindingExpression(Image.SourceProperty).UpdateTarget();
            zoomImage.GetBindingExpression(Image.SourceProperty).UpdateTarget();
        }
        #endregion

        #region 播放列表编辑
        /// <summary>
        /// The add-file items of the list's context menu are enabled only when the selected tree
        /// node allows some file extensions and lies under the PC device; on any other node they
        /// are disabled.
        /// </summary>
        private void OnListViewAddFileContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ListView listView = sender as ListView;
            if (listView == null)
            {
                return;
            }
            if (listView.ContextMenu == null)
            {
                return;
            }
            XmlElement xmSelected = treeView.SelectedItem as XmlElement;
            if (xmSelected == null)
            {
                return;
            }
            // A node with no extension list cannot accept files of any kind.
            bool bEnabled = !string.IsNullOrEmpty(m_MediaManagerDatabase.GetExtensions(xmSelected));
            bEnabled = bEnabled && m_MediaManagerDatabase.IsDescendantOfDeviceNode(xmSelected, "PCDevice");
            for (int i = 0; i < listView.ContextMenu.Items.Count; i++)
            {
                MenuItem menuItem = listView.ContextMenu.Items[i] as MenuItem;
                if (menuItem != null)
                {
                    menuItem.IsEnabled = bEnabled;
                }
            }
        }

        /// <summary>
        /// Starts a new playlist under the tree item that owns the context menu. If an edit panel
        /// is already open, the user is first asked whether to save it.
        /// </summary>
        private void OnCreatePlayList(object sender, RoutedEventArgs e)
        {
            try
            {
                ContextMenu contextMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource);
                UIElement placement = contextMenu.PlacementTarget;
                TreeViewItem treeItem = placement as TreeViewItem;
                // The question and its caption are fixed English text, not localized strings.
                if (PlayListPanel.Visibility == Visibility.Visible && MessageBoxResult.Yes == MessageBox.Show("Save Current Playlist?", "Caution", MessageBoxButton.YesNo))
                {
                    OnSavePlayList(sender, e);
                }
                PlayListPanel.Visibility = Visibility.Collapsed;
                m_PlaylistDetails.Clear();
                CreatePlaylist(treeItem.Header as XmlElement);
                treeItem.IsExpanded = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Finds the first free name of the form NewPlaylistN under the parent, counting from 0.
        /// For example, with NewPlaylist0 and NewPlaylist1 present it picks NewPlaylist2. It then
        /// opens the edit panel with the name selected.
        /// </summary>
        private void CreatePlaylist(XmlElement xmParent)
        {
            string strBaseName = "NewPlaylist";
            string strName = "";
            int nIndex = 0;
            // The loop ends as soon as GetExistElement finds no playlist with that name under the
            // parent.
            while (true)
            {
                strName = strBaseName + nIndex;
                if (m_MediaManagerDatabase.GetExistElement("Playlist", strName, xmParent) == null)
                {
                    break;
                }
                nIndex++;
            }
            // The Tag holds the container, a Playlists node or a device. OnSavePlayList reads any
            // tag that is not a playlist as meaning a new playlist.
            CurrentPlaylistName.Tag = xmParent;
            CurrentPlaylistName.Text = strName;
            PlayListPanel.Visibility = Visibility.Visible;
            CurrentPlaylistName.SelectAll();
            CurrentPlaylistName.Focus();
        }

        /// <summary>
        /// Closing the panel discards the edited entries without saving.
        /// </summary>
        private void OnButtonPlaylistColsed(object sender, RoutedEventArgs e)
        {
            m_PlaylistDetails.Clear();
            PlayListPanel.Visibility = Visibility.Collapsed;
            CommonView.Focus();
        }

        /// <summary>
        /// Saves the edit panel. A new playlist is created under the container in the Tag and named
        /// with the typed text. An existing playlist is renamed if the text changed, after checks
        /// for an empty name and a name already in use. In both cases the panel's entries replace
        /// the playlist's contents.
        /// </summary>
        private void OnSavePlayList(object sender, RoutedEventArgs e)
        {
            XmlElement xmTag = CurrentPlaylistName.Tag as XmlElement;
            bool bIsNew = false;
            // A container in the Tag means a new playlist. A playlist is an existing one being
            // edited.
            if (xmTag.GetAttribute("Type") != "Playlist")
            {
                bIsNew = true;
            }
            else
            {
                bIsNew = false;
            }
            XmlElement xmPlaylist = null;
            if (bIsNew)
            {
                string strName = CurrentPlaylistName.Text;
                XmlElement xmParent = xmTag;
                // For a new playlist the typed name is used as it is; the empty-name and duplicate
                // checks below apply only to an existing playlist.
                xmPlaylist = m_MediaManagerDatabase.AddPlaylist(strName, xmParent);
            }
            else
            {
                xmPlaylist = xmTag;
                string strName = CurrentPlaylistName.Text;
                // The error texts come from the language table, so the keys PlaylistNameEmptyErr
                // and PlaylistNameExistErr must be in the GlobalString set.
                if (string.IsNullOrEmpty(strName))
                {
                    string strError = m_GlobalLocaleStringDictionary["PlaylistNameEmptyErr"];
                    MessageBox.Show(strError);
                    return;
                }
                string strOldName = xmPlaylist.GetAttribute("Header");
                // The duplicate check runs only when the name actually changed, so keeping the
                // same name is never reported as a clash with itself.
                if (strName != strOldName)
                {
                    if (m_MediaManagerDatabase.HasPlaylist(strName, xmPlaylist))
                    {
                        string strFormat = m_GlobalLocaleStringDictionary["PlaylistNameExistErr"];
                        string strError = string.Format(strFormat, strName);
                        MessageBox.Show(strError);
                        return;
                    }
                    xmPlaylist.SetAttribute("Header", strName);
                }
            }
            // The panel's entries are written to the playlist, and the panel is then closed and
            // cleared.
            m_MediaManagerDatabase.Save2Playlist(m_PlaylistDetails, xmPlaylist);
            m_PlaylistDetails.Clear();
            PlayListPanel.Visibility = Visibility.Collapsed;
            CommonView.Focus();
        }

        /// <summary>
        /// Deletes the playlist under the context menu and then selects a neighbor in the parent
        /// item. When the parent has no items left, the edit panel is closed instead.
        /// </summary>
        private void OnDeletePlaylist(object sender, RoutedEventArgs e)
        {
            ContextMenu contextMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource);
            UIElement placement = contextMenu.PlacementTarget;
            TreeViewItem treeItem = placement as TreeViewItem;
            XmlElement xmPlaylist = treeItem.Header as XmlElement;
            m_MediaManagerDatabase.DeletePlaylist(xmPlaylist);
            TreeViewItem parentItem = treeItem.Parent as TreeViewItem;
            if (parentItem == null)
            {
                return;
            }
            if (parentItem.Items.Count == 0)
            {
                PlayListPanel.Visibility = Visibility.Collapsed;
                return;
            }
            // The index steps back by one and wraps around: with 3 items and index 0 it gives 2,
            // and with index 2 it gives 1.
            int nIndex = (parentItem.Items.IndexOf(treeItem) + parentItem.Items.Count - 1) % parentItem.Items.Count;
            TreeViewItem nextItem = parentItem.Items.GetItemAt(nIndex) as TreeViewItem;
            nextItem.IsSelected = true;
        }

        /// <summary>
        /// Loads an existing playlist into the edit panel. Setting the Tag to the playlist itself
        /// makes OnSavePlayList treat the save as an edit rather than a new playlist.
        /// </summary>
        private void OnEditPlayList(object sender, RoutedEventArgs e)
        {
            ContextMenu contextMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource);
            UIElement placement = contextMenu.PlacementTarget;
            TreeViewItem treeItem = placement as TreeViewItem;
            XmlElement xmPlaylist = treeItem.Header as XmlElement;
            m_PlaylistDetails.Clear();
            m_MediaManagerDatabase.GetAPlaylist(ref m_PlaylistDetails, xmPlaylist);
            PlayListPanel.Visibility = Visibility.Visible;
            CurrentPlaylistName.Tag = xmPlaylist;
            CurrentPlaylistName.Text = xmPlaylist.GetAttribute("Header");
            CurrentPlaylistName.SelectAll();
            CurrentPlaylistName.Focus();
        }

        private void OnAddToPlayList(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        #region 列表视图的右键菜单
        /// <summary>
        /// Plays the list row that owns the context menu from the start, with visuals shown.
        /// </summary>
        private void OnPlaySelectedMedia(object sender, RoutedEventArgs e)
        {
            ContextMenu contextMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource);
            UIElement placement = contextMenu.PlacementTarget;
            ListViewItem listItem = placement as ListViewItem;
            OnPlayMedia(listItem.Content, PlayOperation.Start, true);
        }

        /// <summary>
        /// Opens the shell file properties for the row's Location; rows that are not XmlElements
        /// are ignored.
        /// </summary>
        private void OnOpenFileProperty(object sender, RoutedEventArgs e)
        {
            ContextMenu contextMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource);
            UIElement placement = contextMenu.PlacementTarget;
            ListViewItem listItem = placement as ListViewItem;
            XmlElement xmMedia = listItem.Content as XmlElement;
            if (xmMedia == null)
            {
                return;
            }
            string strLocation = xmMedia.GetAttribute("Location");
            MediaManagerCoreWrapper.ShowFileProperties(strLocation);
        }

        /// <summary>
        /// Opens the folder that holds the file. A missing folder only produces a fixed English
        /// message.
        /// </summary>
        private void OnOpenFileLoacation(object sender, RoutedEventArgs e)
        {
            ContextMenu contextMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource);
            UIElement placement = contextMenu.PlacementTarget;
            ListViewItem listItem = placement as ListViewItem;
            XmlElement xmMedia = listItem.Content as XmlElement;
            if (xmMedia == null)
            {
                return;
            }
            string strLocation = xmMedia.GetAttribute("Location");
            string strDirectory = Path.GetDirectoryName(strLocation);
            if (!Directory.Exists(strDirectory))
            {
                MessageBox.Show("Location DO NOT EXIST");
                return;
            }
            MediaManagerCoreWrapper.OpenLocation(strDirectory);
        }

        /// <summary>
        /// Deletes the selected rows from the node selected in the tree. Inside a playlist only the
        /// references are removed. Elsewhere the user chooses, and deleting the files as well goes
        /// through the command queue. The Delete key also comes here, passing a null event argument
        /// that this method never reads.
        /// </summary>
        private void OnDeleteSelectedMedia(object sender, RoutedEventArgs e)
        {
            XmlElement xmParent = treeView.SelectedItem as XmlElement;
            Details dMedias = new Details();
            foreach (object item in CommonView.SelectedItems)
            {
                dMedias.Add(item as XmlElement);
            }
            if (dMedias.Count <= 0)
            {
                return;
            }
            // For a playlist, false is passed so only the playlist entries go and the media stay
            // in the library.
            if ("Playlist" == xmParent.GetAttribute("Type"))
            {
                m_MediaManagerDatabase.DeleteMedias(dMedias, xmParent, false);
                return;
            }
            bool bIsDelFile = false;
            // A cancelled dialog stops here, before anything is removed.
            if (!ConfirmDeleteMedia(dMedias, xmParent, ref bIsDelFile))
            {
                return;
            }
            // Removing files as well goes through a queued Del command, which also drops the
            // elements.
            if (bIsDelFile)
            {
                DeleteMedia(dMedias, xmParent, true);
                return;
            }
            // Only the database elements are removed, and the files stay on disk.
            m_MediaManagerDatabase.DeleteMedias(dMedias, xmParent, true);
        }

        /// <summary>
        /// Cancels the single command the engine is working on; the two cancel handlers differ only
        /// in this engine call.
        /// </summary>
        private void OnDeleteSingleCmd(object sender, RoutedEventArgs e)
        {
            commandManager.CancelSingle();
        }

        private void OnDeleteAllCmd(object sender, RoutedEventArgs e)
        {
            commandManager.CancelAll();
        }
        #endregion

        #region 视频转换
        /// <summary>
        /// Builds one VConvert command per selected row from the custom dialog's choices and queues
        /// the list for the selected tree node. Nothing is queued if the dialog is cancelled or no
        /// rows are selected.
        /// </summary>
        private void OnVideoConvertCustom_Click(object sender, RoutedEventArgs e)
        {
            MediaManager.Dialog.VideoCovertDlg convertDlg = new MediaManager.Dialog.VideoCovertDlg(this, m_strCurrentIni);
            bool? result = convertDlg.ShowDialog();
            if (result != true)
            {
                return;
            }
            XmlElement xmTarget = treeView.SelectedItem as XmlElement;
            Details dCommands = new Details();
            XmlElement commandItem = null;
            // Every command takes the same dialog settings; only Source differs between rows.
            foreach (object item in CommonView.SelectedItems)
            {
                commandItem = m_CommandDocument.CreateElement("Command");
                commandItem.SetAttribute("Action", "VConvert");
                string strSource = (item as XmlElement).GetAttribute("Location");
                commandItem.SetAttribute("Source", strSource);
                if (convertDlg.VideoClip.IsChecked.Value)
                {
                    commandItem.SetAttribute("enablecut", "1");
                    // Clip bounds are stored in whole seconds, hours times 3600 plus minutes times
                    // 60 plus seconds. For example, 0:01:30 becomes 90.
                    int nSeconds = Convert.ToInt32(convertDlg.textBoxClipStartH.Text) * 3600 + Convert.ToInt32(convertDlg.textBoxClipStartM.Text) * 60 + Convert.ToInt32(convertDlg.textBoxClipStartS.Text);
                    commandItem.SetAttribute("stime", nSeconds.ToString());
                    nSeconds = Convert.ToInt32(convertDlg.textBoxClipEndH.Text) * 3600 + Convert.ToInt32(convertDlg.textBoxClipEndM.Text) * 60 + Convert.ToInt32(convertDlg.textBoxClipEndS.Text);
                    commandItem.SetAttribute("etime", nSeconds.ToString());
                }
                else
                {
                    commandItem.SetAttribute("enablecut", "0");
                    commandItem.SetAttribute("stime", "0");
                    commandItem.SetAttribute("etime", "0");
                }
                // The size text is read as "width x height": the width is the text before the
                // first space, and the height is the text after the second space. For example,
                // "320 x 240" gives 320 and 240.
                string strValue = convertDlg.comboBoxClipVideoSize.Text;
                int nPos = strValue.IndexOf(" ");
                string strPart = strValue.Substring(0, nPos);
                commandItem.SetAttribute("vwidth", strPart);
                nPos = strValue.IndexOf(" ", nPos + 1);
                strPart = strValue.Substring(nPos + 1, strValue.Length - nPos - 1);
                commandItem.SetAttribute("vheight", strPart);
                commandItem.SetAttribute("zoommode", "0");
                // Quality maps HIGH to 0, MIDDLE to 1 and any other text to 2.
                strValue = convertDlg.comboBoxClipVideoQuality.Text.ToUpper();
                int nQuality;
                if (strValue == "HIGH")
                {
                    nQuality = 0;
                }
                else if (strValue == "MIDDLE")
                {
                    nQuality = 1;
                }
                else
                {
                    nQuality = 2;
                }
                commandItem.SetAttribute("imagequality", nQuality.ToString());
                commandItem.SetAttribute("insertpic", convertDlg.chkVideoSync.IsChecked.Value ? "1" : "0");
                // The bitrate text is stored upper-cased with its unit. OnVideoConverting removes
                // the last character before it parses the number, so "128K" becomes 128.
                strValue = convertDlg.comboBoxAudioBitRate.Text.ToUpper();
                commandItem.SetAttribute("abps", strValue);
                strValue = convertDlg.textBoxAudioFile.Text;
                // An empty audio path turns off extra audio; otherwise the same path is passed as
                // both the audio file and the audio name.
                if (string.IsNullOrEmpty(strValue))
                {
                    commandItem.SetAttribute("addaudio", "0");
                    commandItem.SetAttribute("afile", "");
                    commandItem.SetAttribute("audioname", "");
                }
                else
                {
                    commandItem.SetAttribute("addaudio", "1");
                    commandItem.SetAttribute("afile", strValue);
                    commandItem.SetAttribute("audioname", strValue);
                }
                commandItem.SetAttribute("insertwave", convertDlg.chkBoxAudioSync.IsChecked.Value ? "1" : "0");
                strValue = convertDlg.textBoxFileOutputDir.Text;
                commandItem.SetAttribute("objpath", strValue);
                commandItem.SetAttribute("overwrite", "1");
                commandItem.SetAttribute("attempothertransform", "1");
                commandItem.SetAttribute("framerate", convertDlg.m_framerate.ToString());
                commandItem.SetAttribute("bitrate", convertDlg.m_bitrate.ToString());
                // The video type picks the native type constant. Any type other than AMV, WMV or
                // RMVB becomes vt_AVI when a bitrate is set and vt_AVIS when it is 0.
                strValue = convertDlg.comboBoxClipVideoType.Text;
                if (strValue == "AMV")
                {
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_AMV.ToString());
                }
                else if (strValue == "WMV")
                {
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_WMV.ToString());
                }
                else if (strValue == "RMVB")
                {
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_RMVB.ToString());
                }
                else if (convertDlg.m_bitrate != 0)
                {
                    // The choice between vt_AVI and vt_AVIS depends only on whether the dialog's
                    // bitrate is non-zero.
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_AVI.ToString());
                }
                else
                {
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_AVIS.ToString());
                }
                dCommands.Add(commandItem);
            }
            // With nothing selected there are no commands, and nothing is queued.
            if (dCommands.Count <= 0)
            {
                return;
            }
            ConvertVideo(dCommands, xmTarget);
        }

        /// <summary>
        /// Queues conversions using the dialog's stored defaults without showing the dialog. There
        /// is no clip and no extra audio, and the output folder is created when missing. The size,
        /// quality, bitrate and type rules match the custom handler.
        /// </summary>
        private void OnVideoConvertDefault_Click(object sender, RoutedEventArgs e)
        {
            MediaManager.Dialog.VideoCovertDlg convertDlg = new MediaManager.Dialog.VideoCovertDlg(this, m_strCurrentIni);
            // A stored type with no size table gives no size to convert to.
            if (convertDlg.comboBoxClipVideoSize.Text.IndexOf(" ") == -1)
            {
                MessageBox.Show("Video size can not be empty.");
                return;
            }
            // The converted files belong to the device of the selected tree node, whose key queues
            // the commands.
            XmlElement xmTarget = treeView.SelectedItem as XmlElement;
            Details dCommands = new Details();
            XmlElement commandItem = null;
            foreach (object item in CommonView.SelectedItems)
            {
                commandItem = m_CommandDocument.CreateElement("Command");
                commandItem.SetAttribute("Action", "VConvert");
                string strSource = (item as XmlElement).GetAttribute("Location");
                commandItem.SetAttribute("Source", strSource);
                commandItem.SetAttribute("enablecut", "0");
                commandItem.SetAttribute("stime", "0");
                commandItem.SetAttribute("etime", "0");
                string strValue = convertDlg.comboBoxClipVideoSize.Text;
                int nPos = strValue.IndexOf(" ");
                string strPart = strValue.Substring(0, nPos);
                commandItem.SetAttribute("vwidth", strPart);
                nPos = strValue.IndexOf(" ", nPos + 1);
                strPart = strValue.Substring(nPos + 1, strValue.Length - nPos - 1);
                commandItem.SetAttribute("vheight", strPart);
                commandItem.SetAttribute("zoommode", "0");
                strValue = convertDlg.comboBoxClipVideoQuality.Text.ToUpper();
                int nQuality;
                if (strValue == "HIGH")
                {
                    nQuality = 0;
                }
                else if (strValue == "MIDDLE")
                {
                    nQuality = 1;
                }
                else
                {
                    nQuality = 2;
                }
                commandItem.SetAttribute("imagequality", nQuality.ToString());
                commandItem.SetAttribute("insertpic", convertDlg.chkVideoSync.IsChecked.Value ? "1" : "0");
                strValue = convertDlg.comboBoxAudioBitRate.Text.ToUpper();
                commandItem.SetAttribute("abps", strValue);
                commandItem.SetAttribute("addaudio", "0");
                commandItem.SetAttribute("afile", "");
                commandItem.SetAttribute("audioname", "");
                commandItem.SetAttribute("insertwave", convertDlg.chkBoxAudioSync.IsChecked.Value ? "1" : "0");
                strValue = convertDlg.textBoxFileOutputDir.Text;
                // Unlike the custom handler, this one creates the output folder before queuing the
                // commands.
                if (!Directory.Exists(strValue))
                {
                    Directory.CreateDirectory(strValue);
                }
                commandItem.SetAttribute("objpath", strValue);
                commandItem.SetAttribute("overwrite", "1");
                commandItem.SetAttribute("attempothertransform", "1");
                commandItem.SetAttribute("framerate", convertDlg.m_framerate.ToString());
                commandItem.SetAttribute("bitrate", convertDlg.m_bitrate.ToString());
                strValue = convertDlg.comboBoxClipVideoType.Text;
                if (strValue == "AMV")
                {
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_AMV.ToString());
                }
                else if (strValue == "WMV")
                {
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_WMV.ToString());
                }
                else if (strValue == "RMVB")
                {
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_RMVB.ToString());
                }
                else if (convertDlg.m_bitrate != 0)
                {
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_AVI.ToString());
                }
                else
                {
                    commandItem.SetAttribute("vType", MediaManagerCoreWrapper.vt_AVIS.ToString());
                }
                dCommands.Add(commandItem);
            }
            if (dCommands.Count <= 0)
            {
                return;
            }
            ConvertVideo(dCommands, xmTarget);
        }

        /// <summary>
        /// Stops the native transfer and sets the flag that the waiting conversion thread reads
        /// after WM_FINTRAN wakes it. It always returns 1.
        /// </summary>
        public int CancelVideoConvert()
        {
            MediaManagerCoreWrapper.StopVideoTransfer();
            m_bUserStopVideoConvert = true;
            return 1;
        }

        /// <summary>
        /// Runs one queued VConvert command and blocks until the converter finishes. It returns 1
        /// on success and 0 when the transfer cannot start or the user stopped it. The converter
        /// writes into the temp folder; the result is then moved into objpath under a name that
        /// does not exist yet, which is returned through strDesFilePath.
        /// </summary>
        public int OnVideoConverting(XmlElement xmCommand, ref string strDesFilePath)
        {
            string strValue = "";
            // The command attributes are the strings written by the convert handlers and are
            // parsed back here into the native structure.
            string strSource = xmCommand.GetAttribute("Source");
            string strObjPath = xmCommand.GetAttribute("objpath");
            int nPos = strSource.LastIndexOf('\\');
            string strFileName = strSource.Substring(nPos + 1, strSource.Length - nPos - 1);
            nPos = strFileName.LastIndexOf('.');
            // The base name keeps its trailing dot, so "C:\in\clip.mp4" gives "clip." and the
            // extension is appended without another dot.
            string strBaseName = strFileName.Substring(0, nPos + 1);
            // The stored vType constant picks the extension. vt_AVI and vt_AVIS both give AVI, and
            // any unknown value gives AMV.
            strValue = xmCommand.GetAttribute("vType");
            string strExtension;
            if (strValue == MediaManagerCoreWrapper.vt_RMVB.ToString())
            {
                strExtension = "RMVB";
            }
            else if (strValue == MediaManagerCoreWrapper.vt_AVI.ToString())
            {
                strExtension = "AVI";
            }
            else if (strValue == MediaManagerCoreWrapper.vt_AVIS.ToString())
            {
                strExtension = "AVI";
            }
            else if (strValue == MediaManagerCoreWrapper.vt_WMV.ToString())
            {
                strExtension = "WMV";
            }
            else
            {
                strExtension = "AMV";
            }
            // objpath is concatenated directly with the file name. For example, objpath "D:\out\"
            // and "clip." with "AVI" give "D:\out\clip.AVI".
            string strDesFile = strObjPath + strBaseName + strExtension;
            // The converter always writes into the temp folder under the plain base name; only the
            // final destination gets a copy number.
            string strTempFile = m_strTempDataDir + strBaseName + strExtension;
            int nCopyIndex = 1;
            string strNewBaseName = strBaseName;
            // On a name clash, a counter is inserted before the dot: "clip.AVI" becomes
            // "clip(1).AVI", then "clip(2).AVI". Each attempt starts from the plain base name, so
            // the counters replace one another instead of piling up.
            while (File.Exists(strDesFile))
            {
                strValue = string.Format("({0})", nCopyIndex++);
                strNewBaseName = strBaseName.Insert(strBaseName.Length - 1, strValue);
                strDesFile = strObjPath + strNewBaseName + strExtension;
            }
            strDesFilePath = strDesFile;

            MediaManagerCoreWrapper.MovieInfoCSharp movieInfo = new MediaManagerCoreWrapper.MovieInfoCSharp();
            movieInfo.audioname = xmCommand.GetAttribute("audioname");
            movieInfo.filename = strSource;
            movieInfo.enablecut = Convert.ToInt32(xmCommand.GetAttribute("enablecut"));
            movieInfo.stime = Convert.ToInt32(xmCommand.GetAttribute("stime"));
            movieInfo.etime = Convert.ToInt32(xmCommand.GetAttribute("etime"));
            movieInfo.vwidth = Convert.ToInt32(xmCommand.GetAttribute("vwidth"));
            movieInfo.vheight = Convert.ToInt32(xmCommand.GetAttribute("vheight"));
            movieInfo.zoommode = Convert.ToInt32(xmCommand.GetAttribute("zoommode"));
            movieInfo.imagequality = Convert.ToInt32(xmCommand.GetAttribute("imagequality"));
            movieInfo.insertpic = Convert.ToInt32(xmCommand.GetAttribute("insertpic"));
            strValue = xmCommand.GetAttribute("abps");
            // The last character, the unit letter, is removed before parsing.
            strValue = strValue.Substring(0, strValue.Length - 1);
            movieInfo.abps = Convert.ToInt32(strValue);
            movieInfo.addaudio = Convert.ToInt32(xmCommand.GetAttribute("addaudio"));
            movieInfo.afile = xmCommand.GetAttribute("afile");
            movieInfo.insertwave = Convert.ToInt32(xmCommand.GetAttribute("insertwave"));
            // The output folder given to the converter is always the temp folder; the objpath from
            // the command is only used for the final move.
            movieInfo.objpath = m_strTempDataDir;
            movieInfo.overwrite = Convert.ToInt32(xmCommand.GetAttribute("overwrite"));
            movieInfo.attempothertransform = Convert.ToInt32(xmCommand.GetAttribute("attempothertransform"));
            movieInfo.vType = Convert.ToInt32(xmCommand.GetAttribute("vType"));
            movieInfo.framerate = Convert.ToInt32(xmCommand.GetAttribute("framerate"));
            movieInfo.bitrate = Convert.ToInt32(xmCommand.GetAttribute("bitrate"));

            uint nTotalTime = 0;
            // Any semaphore left from an earlier call is released first, so a thread still waiting
            // on it wakes up instead of waiting forever.
            if (m_semVideoConvert != null)
            {
                m_semVideoConvert.Release();
            }
            // A fresh semaphore with no free slot makes WaitOne block this thread until
            // WndProc releases it on WM_FINTRAN. WndProc runs on the window's thread, so
            // this method has to be called from another thread. If it waited on the window's
            // thread, that message would never be dispatched. It is made before the converter
            // starts, so a WM_FINTRAN that comes at once still finds it.
            Semaphore semVideoConvert = new Semaphore(0, 1);
            m_semVideoConvert = semVideoConvert;
            // When the transfer fails to start, 0 is returned at once without waiting.
            if (MediaManagerCoreWrapper.VideoTransfer(ref movieInfo, ref nTotalTime))
            {
                m_bUserStopVideoConvert = false;
                m_VideoTotalFileTime = nTotalTime;
                m_VideoCurrentFileTime = 0;
                semVideoConvert.WaitOne();
                // The module is released after every conversion, whether it finished or was
                // stopped.
                MediaManagerCoreWrapper.ReleaseVideoTransferModule();
                if (m_bUserStopVideoConvert)
                {
                    return 0;
                }
                // The output is moved from the temp folder to the unique destination found
                // earlier.
                if (File.Exists(strTempFile))
                {
                    File.Move(strTempFile, strDesFile);
                }
                return 1;
            }
            return 0;
        }
        #endregion

        /// <summary>
        /// Asks how to delete. With more than one item the message names the count, for example
        /// "{0} items" formatted with 3. A single item gets an empty message. It returns false when
        /// the dialog is cancelled; otherwise bIsDelFile tells whether the files go too.
        /// </summary>
        private bool ConfirmDeleteMedia(Details dMedias, XmlElement xmParent, ref bool bIsDelFile)
        {
            string strMessage = "";
            // The TotalDeleteItems entry must contain a {0} placeholder for the count.
            if (dMedias.Count > 1)
            {
                string strFormat = m_GlobalLocaleStringDictionary["TotalDeleteItems"];
                strMessage = string.Format(strFormat, dMedias.Count);
            }
            AskForDeleteDlg askDlg = new AskForDeleteDlg(this, strMessage, m_strCurrentIni);
            askDlg.Title = Title;
            askDlg.Owner = this;
            bool? result = askDlg.ShowDialog();
            if (result != true)
            {
                return false;
            }
            // Only meaningful when true was returned; on cancel the caller's value is left
            // unchanged.
            bIsDelFile = askDlg.IsDeleteBoth();
            return true;
        }

        /// <summary>
        /// The clicked submenu entry names the device, and the list row that owns the context menu
        /// is the firmware media. Both are passed to UpgradeDevice, which preselects them in its
        /// dialog.
        /// </summary>
        private void OnUpgradeSelectedDevice(object sender, RoutedEventArgs e)
        {
            object source = e.OriginalSource;
            MenuItem menuItem = source as MenuItem;
            if (menuItem == null)
            {
                return;
            }
            // The clicked item's Header is the menu's representation of the target, which
            // ReverseContextMenu maps back to the database element.
            XmlElement xmTarget = menuItem.Header as XmlElement;
            while (!(source is ContextMenu))
            {
                source = ItemsControl.ItemsControlFromItemContainer((MenuItem)source);
            }
            UIElement placement = (source as ContextMenu).PlacementTarget;
            ListViewItem listItem = placement as ListViewItem;
            XmlElement xmSource = listItem.Content as XmlElement;
            // The menu entries are bound to context-menu data, and this call maps the entry back
            // to the node in the device tree.
            xmTarget = m_MediaManagerDatabase.ReverseContextMenu(xmTarget);
            UpgradeDevice(xmSource, xmTarget);
        }

        private void OnShowItemMenu(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Delete on the list runs the same path as the delete menu item.
        /// </summary>
        private void OnListViewKeyDown(object sender, KeyEventArgs e)
        {
            if (Key.Delete == e.Key)
            {
                OnDeleteSelectedMedia(sender, null);
            }
        }

        /// <summary>
        /// Enter in the playlist name box moves focus to the playlist entries and selects the first
        /// one, if any.
        /// </summary>
        private void EditPlayListName(object sender, KeyEventArgs e)
        {
            if (Key.Return == e.Key)
            {
                PlayListView.Focus();
                if (PlayListView.Items.Count > 0)
                {
                    PlayListView.SelectedIndex = 0;
                }
            }
        }

        private void SourceTextKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Sends the selected rows to the device or playlist named by the clicked menu entry,
        /// through the same add-or-sync choice as a drop on the tree.
        /// </summary>
        private void OnSynSelectedMedia(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = e.OriginalSource as MenuItem;
            if (menuItem == null)
            {
                return;
            }
            XmlElement xmTarget = menuItem.Header as XmlElement;
            // The menu entry is mapped back to the database node before it is used as a target.
            xmTarget = m_MediaManagerDatabase.ReverseContextMenu(xmTarget);
            Details dMedias = new Details();
            foreach (object item in CommonView.SelectedItems)
            {
                dMedias.Add(item as XmlElement);
            }
            SendMediaTo(xmTarget, dMedias);
        }

        /// <summary>
        /// A "Playlists" container is not a valid target and is ignored. If the target is in the
        /// same device as the selected tree node, the media are only added to it, for example into
        /// a playlist. A target on another device gets queued sync commands.
        /// </summary>
        private void SendMediaTo(XmlElement xmTarget, Details dMedias)
        {
            // Only a specific playlist or a device node can receive media.
            if ("Playlists" == xmTarget.GetAttribute("Type"))
            {
                return;
            }
            XmlElement xmSelected = treeView.SelectedItem as XmlElement;
            // Within one device nothing is copied; the elements are simply linked under the
            // target.
            if (m_MediaManagerDatabase.IsInTheSameDeviceNode(xmTarget, xmSelected))
            {
                m_MediaManagerDatabase.AddMedia(dMedias, xmTarget);
                return;
            }
            // Across devices, Synchronize builds and queues Syn commands.
            Synchronize(dMedias, xmTarget);
        }

        /// <summary>
        /// Synchronizes the whole tree node that owns the context menu, as source, to the device
        /// chosen in the submenu.
        /// </summary>
        private void OnSynchronize(object sender, RoutedEventArgs e)
        {
            object source = e.OriginalSource;
            MenuItem menuItem = source as MenuItem;
            if (menuItem == null)
            {
                return;
            }
            XmlElement xmTarget = menuItem.Header as XmlElement;
            while (!(source is ContextMenu))
            {
                source = ItemsControl.ItemsControlFromItemContainer((MenuItem)source);
            }
            UIElement placement = (source as ContextMenu).PlacementTarget;
            TreeViewItem treeItem = placement as TreeViewItem;
            XmlElement xmSource = treeItem.Header as XmlElement;
            xmTarget = m_MediaManagerDatabase.ReverseContextMenu(xmTarget);
            Synchronize(xmSource, xmTarget);
        }

        #region 进度条
        /// <summary>
        /// Shows or hides the status row under the list. Hiding collapses grid row 1 to zero
        /// height. Showing gives the row the panel's height and shows either the animated scanning
        /// bar or the stepped bar, whose Maximum is then nMaximum.
        /// </summary>
        public void InitialProgressBarPanel(bool bCanVisible, bool bIsAnimated, int nMaximum)
        {
            if (!bCanVisible)
            {
                SyncStatusPanel.Visibility = Visibility.Collapsed;
                CurrentSynchronizeFile.Visibility = Visibility.Collapsed;
                CurrentSynchronizeProgressBar.Visibility = Visibility.Collapsed;
                // The row height must be zeroed as well, because collapsing the panel alone would
                // leave an empty row.
                BoardView.RowDefinitions[1].Height = new GridLength(0);
                return;
            }
            BoardView.RowDefinitions[1].Height = new GridLength(SyncStatusPanel.Height);
            SyncStatusPanel.Visibility = Visibility.Visible;
            CurrentSynchronizeFile.Visibility = Visibility.Visible;
            // Exactly one of the two bars is visible: animated for work of unknown length, stepped
            // when there is a count.
            ScanningProgressBar.Visibility = bIsAnimated ? Visibility.Visible : Visibility.Collapsed;
            CurrentSynchronizeProgressBar.Visibility = !bIsAnimated ? Visibility.Visible : Visibility.Collapsed;
            if (!bIsAnimated)
            {
                CurrentSynchronizeProgressBar.Maximum = nMaximum;
            }
        }

        /// <summary>
        /// Moves the stepped bar and updates the status text. In animated mode the value is
        /// ignored.
        /// </summary>
        public void SetStepProgressBarPanel(bool bIsAnimated, int nValue, string strContext)
        {
            if (!bIsAnimated)
            {
                CurrentSynchronizeProgressBar.Value = nValue;
            }
            // An empty text keeps the previous message. WndProc passes an empty text during
            // conversion so only the bar moves.
            if (!string.IsNullOrEmpty(strContext))
            {
                CurrentSynchronizeFile.Text = strContext;
            }
        }

        private void LockState(bool bLock)
        {
        }
        #endregion

        #region 播放器
        /// <summary>
        /// Wires the player and its timers. The slider timer ticks every 500 ms. The photo timer's
        /// 4-second tick reuses the end-of-media handler, so a picture advances to the next row
        /// just as a finished track does.
        /// </summary>
        public void InitializePlayer()
        {
            theMediaPlayer.MediaOpened += new EventHandler(theMediaPlayer_MediaOpened);
            // The slider timer position and the status text are refreshed twice a second.
            MediaPlayerSliderTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            m_PhotoTimer.Interval = new TimeSpan(0, 0, 0, 4);
            m_PhotoTimer.Tick += new EventHandler(theMediaPlayer_MediaEnded);
            m_VideoDrawing.Player = theMediaPlayer;
            // The drawing has a fixed 800 by 800 rectangle. The brush scales it to whatever size
            // RectVideo is given.
            m_VideoDrawing.Rect = new Rect(0, 0, 800, 800);
            m_VideoBrush = new DrawingBrush(m_VideoDrawing);
            // Each tick moves the slider to the player position, shows the position without its
            // fractional seconds, and cycles one attribute of the playing element through the info
            // line.
            MediaPlayerSliderTimer.Tick += (sender, e) =>
            {
                TimeLineSlider.Value = theMediaPlayer.Position.TotalMilliseconds;
                string strDuration = "";
                string strPosition = theMediaPlayer.Position.ToString();
                // The fractional part is cut off, so "00:01:23.4560000" becomes "00:01:23".
                int nDot = strPosition.LastIndexOf('.');
                if (nDot >= 0)
                {
                    strPosition = strPosition.Remove(nDot);
                }
                XmlElement xmMedia = TimeLineTextBlock.Tag as XmlElement;
                if (xmMedia == null)
                {
                    return;
                }
                switch (GetMediaClassType(TimeLineTextBlock.Tag))
                {
                    case MediaClassType.MUSIC:
                    case MediaClassType.VIDEO:
                    case MediaClassType.PICTURE:
                        // The info line shows the attribute at the player's whole seconds modulo
                        // the attribute count. For example, 7 attributes at 10 s show attribute 3.
                        // For a picture the player is closed and its position stays 0, so
                        // attribute 0 is always shown.
                        int nIndex = (int)theMediaPlayer.Position.TotalSeconds % xmMedia.Attributes.Count;
                        // The Key attribute is skipped; the previous text stays for that second.
                        if ("Key" != xmMedia.Attributes[nIndex].Name)
                        {
                            MediaInfoTextBlock.Text = xmMedia.Attributes[nIndex].Value;
                        }
                        // Only music, video and pictures contribute a Duration; for any other type
                        // it stays empty and only the position is shown.
                        strDuration = xmMedia.GetAttribute("Duration");
                        break;
                }
                TimeLineTextBlock.Text = strPosition;
                // For example, "00:01:23" with a Duration of "03:45" shows "00:01:23/03:45".
                if (strPosition.Length != 0 && strDuration.Length != 0)
                {
                    TimeLineTextBlock.Text = TimeLineTextBlock.Text + "/" + strDuration;
                }
            };
            theMediaPlayer.MediaEnded += new EventHandler(theMediaPlayer_MediaEnded);
            theMediaPlayer.MediaFailed += new EventHandler<ExceptionEventArgs>(theMediaPlayer_MediaFailed);
        }

        /// <summary>
        /// Commands bound to the list run only when a row is selected.
        /// </summary>
        private void OnListViewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CommonView.SelectedItem != null;
        }

        /// <summary>
        /// A DataRowView row belongs to a store table and starts a download; any other row is
        /// played.
        /// </summary>
        private void OnListViewDoubleClick(object sender, RoutedEventArgs e)
        {
            ListViewItem listItem = e.OriginalSource as ListViewItem;
            if (listItem == null)
            {
                return;
            }
            // Store rows are downloaded instead of being played.
            if (listItem.Content is DataRowView)
            {
                BeginDownload();
                return;
            }
            PlayOperation operation = PlayOperation.Start;
            if (m_bIsPlay)
            {
                operation = PlayOperation.Restart;
            }
            OnPlayMedia(listItem.Content, operation, true);
        }

        /// <summary>
        /// Clears all four mode items and checks the clicked one. Its Tag string is stored in
        /// PlayMode2, which theMediaPlayer_MediaEnded reads and OnClosed saves.
        /// </summary>
        private void OnPlayModeClick(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            string strMode = (string)menuItem.Tag;
            PlayModeReA.IsChecked = false;
            PlayModeRan.IsChecked = false;
            PlayModeReS.IsChecked = false;
            PlayModeSeq.IsChecked = false;
            menuItem.IsChecked = true;
            // The Tag must be one of the four names the end-of-media switch knows.
            m_GlobalSetting["PlayMode2"] = strMode;
        }

        /// <summary>
        /// The single entry point for play operations. Start checks the type and the file, then
        /// plays a picture through the photo timer or audio and video through the media player.
        /// Restart is a Stop followed by a Start. Pause, Resume and Stop change the player and the
        /// timers. Finally the play button and menu text are set from m_PlayState.
        /// </summary>
        private void OnPlayMedia(object SelectedObject, PlayOperation PlayOP, bool bShow)
        {
            m_bIsShow = bShow;
            switch (PlayOP)
            {
                case PlayOperation.Start:
                    if (SelectedObject == null)
                    {
                        return;
                    }
                    MediaClassType mediaType = GetMediaClassType(SelectedObject);
                    // Only types whose numeric value lies from 1 to 4 are played; anything else
                    // returns without changing the state.
                    if ((int)mediaType <= 0 || (int)mediaType >= 5)
                    {
                        return;
                    }
                    string strLocation = (SelectedObject as XmlElement).GetAttribute("Location");
                    // A file that does not exist locally gets a message. An MTP path and any other
                    // path get different localized texts. A recursive Stop then resets the player
                    // and the button.
                    if (!File.Exists(strLocation))
                    {
                        string strMessage = "";
                        int nPort;
                        string strCategory;
                        if (FileEx.IsMTPPath(strLocation, out nPort, out strCategory))
                        {
                            m_GlobalLocaleStringDictionary.TryGetValue("MTPFileNotSupport", out strMessage);
                        }
                        else
                        {
                            m_GlobalLocaleStringDictionary.TryGetValue("FileAbsent", out strMessage);
                        }
                        TimeLineTextBlock.Text = strMessage;
                        // The recursive call runs the Stop branch and the button update, so this
                        // call returns at once.
                        PlayOP = PlayOperation.Stop;
                        OnPlayMedia(SelectedObject, PlayOP, bShow);
                        return;
                    }
                    // The Tag carries the playing element, which the slider tick reads for the
                    // info line and Duration.
                    TimeLineTextBlock.Tag = SelectedObject;
                    string strLoading = "";
                    m_GlobalLocaleStringDictionary.TryGetValue("Loading", out strLoading);
                    MediaInfoTextBlock.Text = strLoading;
                    // Closing first stops whatever was playing before the new item opens.
                    theMediaPlayer.Close();
                    // Pictures are not opened in the player. The opened handler is called directly
                    // with the element as sender, which is how theMediaPlayer_MediaOpened tells a
                    // picture apart from a real media-opened event.
                    if (MediaClassType.PICTURE == mediaType)
                    {
                        theMediaPlayer_MediaOpened(SelectedObject, new EventArgs());
                        m_PhotoTimer.Start();
                    }
                    else
                    {
                        m_PhotoTimer.Stop();
                        // Audio and video open asynchronously. MediaOpened later fires with the
                        // player as sender, and the element type test in the handler then yields
                        // no picture.
                        theMediaPlayer.Open(new Uri(strLocation));
                        theMediaPlayer.Play();
                    }
                    MediaPlayerSliderTimer.Start();
                    m_CurrentPlayingMedia = SelectedObject;
                    // Only a successful Start or a Resume reaches the playing state.
                    m_PlayState = PlayState.PlayState;
                    break;
                // Stop runs first so the player is closed and the slider reset before the same
                // item starts again.
                case PlayOperation.Restart:
                    OnPlayMedia(SelectedObject, PlayOperation.Stop, bShow);
                    OnPlayMedia(SelectedObject, PlayOperation.Start, bShow);
                    break;
                case PlayOperation.Resume:
                    theMediaPlayer.Play();
                    MediaPlayerSliderTimer.Start();
                    m_PlayState = PlayState.PlayState;
                    break;
                case PlayOperation.Pause:
                    theMediaPlayer.Pause();
                    MediaPlayerSliderTimer.Stop();
                    m_PhotoTimer.Stop();
                    m_PlayState = PlayState.PauseState;
                    break;
                case PlayOperation.Stop:
                    theMediaPlayer.Stop();
                    theMediaPlayer.Close();
                    TimeLineSlider.Value = 0;
                    MediaPlayerSliderTimer.Stop();
                    m_PhotoTimer.Stop();
                    m_PlayState = PlayState.None;
                    break;
            }
            // The button style and menu header follow the final state, so a failed Start shows
            // Play again.
            if (PlayState.PlayState == m_PlayState)
            {
                PlayButton.SetResourceReference(FrameworkElement.StyleProperty, "PauseButtonStyle");
                PlayMenuItem.Header = m_GlobalLocaleStringDictionary["Pause"];
                return;
            }
            PlayButton.SetResourceReference(FrameworkElement.StyleProperty, "PlayButtonStyle");
            PlayMenuItem.Header = m_GlobalLocaleStringDictionary["Play"];
        }

        /// <summary>
        /// Turns the element's Type attribute into MediaClassType by upper-casing it, so "Music"
        /// parses as MUSIC.
        /// </summary>
        private MediaClassType GetMediaClassType(object SelectedObject)
        {
            XmlElement xmMedia = SelectedObject as XmlElement;
            MediaClassType mediaType = MediaClassType.None;
            try
            {
                string strType = xmMedia.GetAttribute("Type").ToUpper();
                // A non-element, a missing Type or a name that is not in the enum throws here, and
                // the caught exception leaves None.
                mediaType = (MediaClassType)Enum.Parse(typeof(MediaClassType), strType);
            }
            catch (Exception)
            {
            }
            return mediaType;
        }

        /// <summary>
        /// The slider value is copied straight to the player volume; OnClosed persists the player
        /// volume.
        /// </summary>
        public void ChangeMediaVolume(object sender, RoutedPropertyChangedEventArgs<double> args)
        {
            theMediaPlayer.Volume = VolumeSlider.Value;
        }

        /// <summary>
        /// Seeks to the slider's value in milliseconds.
        /// </summary>
        public void SeekToMediaPosition(object sender, RoutedPropertyChangedEventArgs<double> args)
        {
            // The value is cut to an int count of milliseconds.
            int nMilliseconds = (int)TimeLineSlider.Value;
            TimeSpan position = new TimeSpan(0, 0, 0, 0, nMilliseconds);
            theMediaPlayer.Position = position;
        }

        public void theMediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Called by the player for audio and video, with the player as sender, and directly for
        /// pictures, with the element as sender. It shows or hides the visual view according to
        /// m_bIsShow, loads a picture into RectVideo, sets the slider range from the duration, and
        /// sizes RectVideo to the video.
        /// </summary>
        public void theMediaPlayer_MediaOpened(object sender, EventArgs e)
        {
            MediaClassType mediaType = GetMediaClassType(sender);
            // A visual view is needed for a picture, or for opened media that has video.
            if (MediaClassType.PICTURE == mediaType || (theMediaPlayer.HasVideo && theMediaPlayer.Source != null))
            {
                if (m_bIsShow)
                {
                    VideoView.Visibility = Visibility.Visible;
                    backButton.Visibility = Visibility.Visible;
                    m_CurrentPlayingUIElement = VideoView;
                }
                else
                {
                    VideoView.Visibility = Visibility.Collapsed;
                    backButton.Visibility = Visibility.Collapsed;
                    m_CurrentPlayingUIElement = null;
                }
            }
            // Only the direct call for pictures passes an XmlElement, so this branch never runs
            // for player events.
            if (MediaClassType.PICTURE == mediaType)
            {
                string strLocation = (sender as XmlElement).GetAttribute("Location");
                ImageBrush imageBrush = new ImageBrush();
                BitmapImage bitmap = new BitmapImage();
                try
                {
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(strLocation);
                    bitmap.EndInit();
                    imageBrush.ImageSource = bitmap;
                }
                catch (Exception)
                {
                    // A picture that cannot be loaded shows the error brush from the window
                    // resources.
                    imageBrush = this.FindResource(m_strErrPicSrc) as ImageBrush;
                }
                // The rectangle starts at the picture's own size and is then shrunk to fit by
                // AdjustVideoView.
                RectVideo.Width = imageBrush.ImageSource.Width;
                RectVideo.Height = imageBrush.ImageSource.Height;
                // Freezing makes the brush immutable.
                imageBrush.Freeze();
                RectVideo.Fill = imageBrush;
                AdjustVideoView();
            }
            // Media without a known duration keep the slider's previous maximum.
            if (theMediaPlayer.NaturalDuration.HasTimeSpan)
            {
                TimeLineSlider.Maximum = theMediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds;
            }
            // Video starts at its natural pixel size and is then fitted, just as pictures are.
            if (theMediaPlayer.HasVideo && theMediaPlayer.Source != null)
            {
                RectVideo.Width = theMediaPlayer.NaturalVideoWidth;
                RectVideo.Height = theMediaPlayer.NaturalVideoHeight;
                RectVideo.Fill = m_VideoBrush;
                AdjustVideoView();
            }
        }

        /// <summary>
        /// Shrinks RectVideo to fit the view while keeping its aspect ratio, first by width and
        /// then by height, and never enlarges it. For example, a 400 by 300 view with 800 by 800
        /// media gives 400 by 400 after the width step and 300 by 300 after the height step.
        /// </summary>
        private void AdjustVideoView()
        {
            // The width step scales the height by the same factor, so 800 by 400 in a 400-wide
            // view becomes 400 by 200.
            if (VideoView.ActualWidth < RectVideo.Width)
            {
                RectVideo.Height = RectVideo.Height * (VideoView.ActualWidth / RectVideo.Width);
                RectVideo.Width = VideoView.ActualWidth;
            }
            // The height step runs on the width-adjusted size and is only needed when the result
            // is still too tall.
            if (VideoView.ActualHeight < RectVideo.Height)
            {
                RectVideo.Width = RectVideo.Width * (VideoView.ActualHeight / RectVideo.Height);
                RectVideo.Height = VideoView.ActualHeight;
            }
        }

        /// <summary>
        /// Picks the next row when a track ends or the photo timer ticks. With no rows or no
        /// selection it only resets the state. Otherwise PlayMode2 decides the next index, and that
        /// row starts with the same view visibility as before.
        /// </summary>
        public void theMediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            m_PlayState = PlayState.None;
            if (CommonView.Items.Count == 0 || CommonView.SelectedIndex < 0)
            {
                return;
            }
            // The position is reset before the next item opens.
            theMediaPlayer.Position = new TimeSpan(0);
            int nIndex = CommonView.SelectedIndex;
            switch (m_GlobalSetting["PlayMode2"])
            {
                case "Sequential":
                    // Sequential moves forward one row and holds at the last index.
                    if (nIndex + 1 < CommonView.Items.Count)
                    {
                        nIndex++;
                    }
                    break;
                case "RepeatSingle":
                    nIndex = CommonView.SelectedIndex;
                    break;
                case "RepeatAll":
                    // RepeatAll wraps around: with 5 rows, index 4 gives 0.
                    nIndex = (CommonView.SelectedIndex + CommonView.Items.Count + 1) % CommonView.Items.Count;
                    break;
                case "Random":
                    // Random picks any row, the current one included.
                    Random random = new Random();
                    nIndex = random.Next();
                    nIndex %= CommonView.Items.Count;
                    break;
            }
            CommonView.SelectedIndex = nIndex;
            // Visuals stay shown when no view has been used yet or the view is still visible; if
            // the user hid the view, the next item plays with visuals hidden.
            bool bShow = m_CurrentPlayingUIElement == null || Visibility.Visible == m_CurrentPlayingUIElement.Visibility;
            OnPlayMedia(CommonView.Items[nIndex], PlayOperation.Start, bShow);
        }

        /// <summary>
        /// Hides the playback view, or the picture view when nothing is playing, and returns focus
        /// to the list.
        /// </summary>
        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_CurrentPlayingUIElement != null)
            {
                m_CurrentPlayingUIElement.Visibility = Visibility.Hidden;
            }
            else
            {
                imageView.Visibility = Visibility.Hidden;
            }
            backButton.Visibility = Visibility.Hidden;
            CommonView.Focus();
        }

        private void zoomPopup_MouseLeave(object sender, RoutedEventArgs e)
        {
            zoomPopup.IsOpen = false;
        }

        private void zoomButton_Click(object sender, RoutedEventArgs e)
        {
            zoomPopup.IsOpen = true;
        }

        /// <summary>
        /// Stop acts on the selected row, but the operation itself does not depend on which row it
        /// is.
        /// </summary>
        private void OnStopButton_Click(object sender, RoutedEventArgs e)
        {
            OnPlayMedia(CommonView.SelectedItem, PlayOperation.Stop, true);
        }

        /// <summary>
        /// The play button toggles: playing becomes Pause, paused becomes Resume, and otherwise the
        /// selected row starts.
        /// </summary>
        private void OnPlayButton_Click(object sender, RoutedEventArgs e)
        {
            PlayOperation operation = PlayOperation.Start;
            switch (m_PlayState)
            {
                case PlayState.PlayState:
                    operation = PlayOperation.Pause;
                    break;
                case PlayState.PauseState:
                    operation = PlayOperation.Resume;
                    break;
            }
            OnPlayMedia(CommonView.SelectedItem, operation, true);
        }

        /// <summary>
        /// Steps back one row with wraparound and starts it. Nothing happens without rows or a
        /// selection.
        /// </summary>
        private void OnPreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (CommonView.Items.Count == 0 || CommonView.SelectedIndex < 0)
            {
                return;
            }
            // For example, with 5 rows, index 0 gives 4.
            int nIndex = (CommonView.SelectedIndex - 1 + CommonView.Items.Count) % CommonView.Items.Count;
            CommonView.SelectedIndex = nIndex;
            OnPlayMedia(CommonView.Items[nIndex], PlayOperation.Start, true);
        }

        /// <summary>
        /// Steps forward one row with wraparound and starts it.
        /// </summary>
        private void OnNextButton_Click(object sender, RoutedEventArgs e)
        {
            if (CommonView.Items.Count == 0 || CommonView.SelectedIndex < 0)
            {
                return;
            }
            // Adding the count before the modulo matches the previous-row formula; with 5 rows,
            // index 4 gives 0.
            int nIndex = (CommonView.SelectedIndex + CommonView.Items.Count + 1) % CommonView.Items.Count;
            CommonView.SelectedIndex = nIndex;
            OnPlayMedia(CommonView.Items[nIndex], PlayOperation.Start, true);
        }
        #endregion

        #region 本地化
        /// <summary>
        /// Finds the language file and applies it. The name is tried from the thread culture first,
        /// then from the DefaultLanage setting, and an exception is thrown if neither file exists.
        /// The file is XML despite its .ini extension. Global strings fill the lookup table,
        /// Resource nodes localize resources, and Variable nodes localize named elements.
        /// </summary>
        private void Localize()
        {
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The name joins the two-letter and three-letter Windows language codes. For example,
            // US English gives "en-ENU", so the file is "en-ENU.ini".
            m_strCurrentIni = culture.TwoLetterISOLanguageName + "-" + culture.ThreeLetterWindowsLanguageName;
            m_strCurrentIni += ".ini";
            // This first check uses a relative name, so it looks in the working directory; the
            // path is resolved against the executable folder only afterwards.
            if (!File.Exists(m_strCurrentIni))
            {
                m_strCurrentIni = m_GlobalSetting["DefaultLanage"] + ".ini";
            }
            m_strCurrentIni = m_strCurrentExeDir + "\\" + m_strCurrentIni;
            // After the fallback, for example "en.ini", the full path must exist, or the exception
            // goes to OnInitialized's message box.
            if (!File.Exists(m_strCurrentIni))
            {
                throw new Exception("Can not find " + m_strCurrentIni);
            }
            XmlDocument languageDoc = new XmlDocument();
            languageDoc.Load(m_strCurrentIni);
            // GlobalString holds the texts that code looks up by key, such as Play, Pause and
            // SearchBoxText.
            XmlNode globalStrings = languageDoc.SelectSingleNode("/LanguageSetting/Window[@ID=\"MainWindow\"]/GlobalString");
            foreach (XmlNode node in globalStrings.ChildNodes)
            {
                XmlElement xmString = node as XmlElement;
                string strID = xmString.GetAttribute("ID");
                string strText = xmString.GetAttribute("Text");
                // Entries with an empty ID or an empty Text are skipped, so the previous value of
                // that key stays.
                if (!string.IsNullOrEmpty(strText) && !string.IsNullOrEmpty(strID))
                {
                    m_GlobalLocaleStringDictionary[strID] = strText;
                }
            }
            // The Title key must exist, or the dictionary lookup throws and the rest of the
            // localization is skipped.
            Title = m_GlobalLocaleStringDictionary["Title"];
            // Resource nodes localize XAML resources such as context menus and grid columns, which
            // FindName cannot reach.
            XmlNodeList nodes = languageDoc.SelectNodes("/LanguageSetting/Window[@ID=\"MainWindow\"]/Resource");
            foreach (XmlNode node in nodes)
            {
                LocaleResource(this, node, null);
            }
            // Variable nodes localize named controls and, through their numbered children, items
            // inside them.
            nodes = languageDoc.SelectNodes("/LanguageSetting/Window[@ID=\"MainWindow\"]/Variable");
            foreach (XmlNode node in nodes)
            {
                LocaleVariableNode(this, node, null);
            }
        }

        /// <summary>
        /// Localizes one resource node. The resource is found by its ID, or taken from oParent on
        /// recursion. Its own Text becomes a MenuItem's header. Each child with a numeric ID then
        /// sets the header of the column or menu item at that index, according to the node's Type.
        /// </summary>
        public void LocaleResource(Window window, XmlNode xn, object oParent)
        {
            XmlElement xmResource = xn as XmlElement;
            string strType = xmResource.GetAttribute("Type");
            string strID = xmResource.GetAttribute("ID");
            if (string.IsNullOrEmpty(strType))
            {
                return;
            }
            // On recursion the parent MenuItem is the resource, and the child node's ID only
            // serves as an index.
            object resource = oParent;
            if (resource == null)
            {
                resource = window.TryFindResource(strID);
            }
            string strText = xmResource.GetAttribute("Text");
            // Only a MenuItem resource takes the node's own Text; other resources are localized
            // through their children.
            if (!string.IsNullOrEmpty(strText) && resource is MenuItem)
            {
                (resource as MenuItem).Header = strText;
            }
            // Each child is handled in its own try block, so a non-numeric ID, a bad cast or a
            // missing item only skips that child.
            foreach (XmlNode child in xn.ChildNodes)
            {
                XmlElement xmChild = child as XmlElement;
                string strChildID = xmChild.GetAttribute("ID");
                try
                {
                    // Child IDs are positions: "2" means the third column or menu item.
                    int nIndex = int.Parse(strChildID);
                    strText = xmChild.GetAttribute("Text");
                    if (string.IsNullOrEmpty(strText))
                    {
                        continue;
                    }
                    switch (strType)
                    {
                        // Indexes outside the column range are ignored.
                        case "Column":
                            GridView gridView = (GridView)resource;
                            if (gridView == null)
                            {
                                continue;
                            }
                            if (nIndex >= gridView.Columns.Count || nIndex < 0)
                            {
                                continue;
                            }
                            gridView.Columns[nIndex].Header = strText;
                            break;
                        case "MenuItem":
                            // Separator entries keep their position in the numbering but receive
                            // no text.
                            if ("Separator" == xmChild.GetAttribute("Type"))
                            {
                                break;
                            }
                            MenuItem menuItem = null;
                            if (resource is ContextMenu)
                            {
                                ContextMenu contextMenu = (ContextMenu)resource;
                                if (nIndex >= contextMenu.Items.Count || nIndex < 0)
                                {
                                    continue;
                                }
                                menuItem = contextMenu.Items[nIndex] as MenuItem;
                            }
                            else if (resource is MenuItem)
                            {
                                MenuItem parentItem = resource as MenuItem;
                                if (nIndex >= parentItem.Items.Count || nIndex < 0)
                                {
                                    continue;
                                }
                                menuItem = parentItem.Items[nIndex] as MenuItem;
                            }
                            if (menuItem == null)
                            {
                                continue;
                            }
                            menuItem.Header = strText;
                            string strToolTip = xmChild.GetAttribute("ToolTip");
                            // A child without a ToolTip continues here, before the submenu
                            // recursion. Submenu entries are therefore localized only under an
                            // item that has a ToolTip, and only when that child node's own Type is
                            // non-empty.
                            if (string.IsNullOrEmpty(strToolTip))
                            {
                                continue;
                            }
                            menuItem.ToolTip = strToolTip;
                            // The recursion treats the child node as a resource node, with this
                            // item as its parent.
                            if (menuItem.Items.Count > 0)
                            {
                                LocaleResource(window, child, menuItem);
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Localizes one Variable node and its children. A top-level node is found by name. Under a
        /// parent, a numeric ID is an index into the parent's items, and the type defaults from
        /// that parent. Children are handled before the node's own Text and ToolTip are applied
        /// according to its Type.
        /// </summary>
        public void LocaleVariableNode(Window window, XmlNode xn, object oParent)
        {
            XmlElement xmVariable = xn as XmlElement;
            string strID = xmVariable.GetAttribute("ID");
            string strType = xmVariable.GetAttribute("Type");
            string strText = xmVariable.GetAttribute("Text");
            string strToolTip = xmVariable.GetAttribute("ToolTip");
            if (string.IsNullOrEmpty(strID))
            {
                return;
            }
            // The name lookup is tried first, so a named child under a parent still works when its
            // ID is not a number.
            object target = window.FindName(strID);
            // With a parent, the ID is read as an index into the parent's items; a non-numeric ID
            // throws, is caught, and leaves the name lookup result.
            if (oParent != null)
            {
                try
                {
                    // A negative index ends the node, and an index past the item count does the
                    // same.
                    int nIndex = int.Parse(strID);
                    if (nIndex < 0)
                    {
                        return;
                    }
                    // An item of a tree item is always treated as a TreeViewItem, whatever Type
                    // the node gives.
                    if (oParent is TreeViewItem)
                    {
                        TreeViewItem parentItem = oParent as TreeViewItem;
                        if (nIndex >= parentItem.Items.Count)
                        {
                            return;
                        }
                        target = parentItem.Items[nIndex];
                        strType = "TreeViewItem";
                    }
                    // An item of a menu item keeps an explicit Type, or defaults to MenuItem.
                    if (oParent is MenuItem)
                    {
                        MenuItem parentItem = oParent as MenuItem;
                        if (nIndex >= parentItem.Items.Count)
                        {
                            return;
                        }
                        target = parentItem.Items[nIndex];
                        if (string.IsNullOrEmpty(strType))
                        {
                            strType = "MenuItem";
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            if (target == null)
            {
                return;
            }
            // Children are localized before the node itself, each with this node's target as its
            // parent.
            foreach (XmlNode child in xn.ChildNodes)
            {
                LocaleVariableNode(window, child, target);
            }
            // A node without a Type only passes its target on to its children.
            if (string.IsNullOrEmpty(strType))
            {
                return;
            }
            if (!string.IsNullOrEmpty(strText))
            {
                switch (strType)
                {
                    case "SplitButton":
                        (target as Sheva.Windows.Controls.SplitButton).Header = strText;
                        break;
                    case "MenuItem":
                        (target as MenuItem).Header = strText;
                        break;
                    // A tree item whose header is a separate TextBlock gets its text through that
                    // block, found by the ID plus "Header". For example, ID "MyPC" looks for
                    // "MyPCHeader".
                    case "TreeViewItem":
                        TreeViewItem treeItem = target as TreeViewItem;
                        // When the ID was an index, the lookup name becomes, for example,
                        // "0Header", which usually matches nothing, and the header is set
                        // directly.
                        strID += "Header";
                        TextBlock headerBlock = window.FindName(strID) as TextBlock;
                        if (headerBlock != null)
                        {
                            headerBlock.Text = strText;
                        }
                        else
                        {
                            treeItem.Header = strText;
                        }
                        break;
                    case "TextBlock":
                        (target as TextBlock).Text = strText;
                        break;
                    case "Button":
                        (target as Button).Content = strText;
                        break;
                    case "RadioButton":
                        (target as RadioButton).Content = strText;
                        break;
                    case "TabItem":
                        (target as TabItem).Header = strText;
                        break;
                    case "GroupBox":
                        (target as GroupBox).Header = strText;
                        break;
                    case "CheckBox":
                        (target as CheckBox).Content = strText;
                        break;
                    case "Label":
                        (target as Label).Content = strText;
                        break;
                    case "Title":
                        (target as Window).Title = strText;
                        break;
                }
            }
            // Tooltips are applied only to the five types listed below; any other type ignores
            // them.
            if (!string.IsNullOrEmpty(strToolTip))
            {
                switch (strType)
                {
                    case "SplitButton":
                        (target as Sheva.Windows.Controls.SplitButton).ToolTip = strToolTip;
                        break;
                    case "MenuItem":
                        (target as MenuItem).ToolTip = strToolTip;
                        break;
                    case "TreeViewItem":
                        (target as TreeViewItem).ToolTip = strToolTip;
                        break;
                    case "TextBlock":
                        (target as TextBlock).ToolTip = strToolTip;
                        break;
                    case "Button":
                        (target as Button).ToolTip = strToolTip;
                        break;
                }
            }
        }
        #endregion

        #region 软件设置
        /// <summary>
        /// Loads MediaManagerSetting.xml into m_GlobalSetting. Each Property element needs both an
        /// ID and a Text, and "{Current}" in the text becomes the executable folder again,
        /// reversing OnClosed. A missing file makes it fill in defaults and then throw.
        /// </summary>
        private void InitializeSetting(string strPathname)
        {
            // The defaults cover every key that the rest of the window reads without a check, such
            // as PlayMode2, Volume and DefaultLanage.
            if (!File.Exists(strPathname))
            {
                m_GlobalSetting["MMDatabase"] = m_strCurrentExeDir + "\\MediaDb.xml";
                m_GlobalSetting["LibraryPath"] = m_strCurrentExeDir;
                m_GlobalSetting["DefaultLanage"] = "en";
                m_GlobalSetting["MusicsExtensions"] = ".mp3;.wma";
                m_GlobalSetting["PictruesExtensions"] = ".jpg;.jpeg;.png;.bmp";
                m_GlobalSetting["VideosExtensions"] = ".wmv;.avi;.asf;.mpeg";
                m_GlobalSetting["FirmwareExtensions"] = ".fw;.fwu";
                m_GlobalSetting["MusicFormat"] = "MUSIC\\{Artist}\\{Album}\\{FileName}";
                m_GlobalSetting["PictureFormat"] = "PICTURES\\{FileName}";
                m_GlobalSetting["VideoFormat"] = "VIDEO\\{FileName}";
                m_GlobalSetting["PlayMode2"] = "Sequential";
                m_GlobalSetting["Volume"] = "0.5";
                throw new Exception("Can not Find " + strPathname);
            }
            XmlDocument settingDoc = new XmlDocument();
            settingDoc.Load(strPathname);
            XmlNode xmRoot = settingDoc.SelectSingleNode("/MediaManagerSetting");
            // Properties are read in file order; a later property with the same ID replaces an
            // earlier one.
            foreach (XmlNode node in xmRoot.ChildNodes)
            {
                XmlElement xmProperty = node as XmlElement;
                string strID = xmProperty.GetAttribute("ID");
                string strText = xmProperty.GetAttribute("Text");
                if (!string.IsNullOrEmpty(strText) && !string.IsNullOrEmpty(strID))
                {
                    // For example, "{Current}\Music" becomes "<exe dir>\Music".
                    strText = strText.Replace("{Current}", m_strCurrentExeDir);
                    m_GlobalSetting[strID] = strText;
                }
            }
        }

        public void Save(string strPath)
        {
        }

        public void Load(string strPath)
        {
        }
        #endregion

        #region 树形视图的选择
        /// <summary>
        /// Resets the search box, hides the playback view, makes the node's device current when it
        /// is an available player, and shows the node's contents using the list view and item style
        /// named by the nearest ancestor that defines one.
        /// </summary>
        private void OnTreeViewSelectedItemChangedXML(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Clearing the text first and then running the lost-focus handler restores the hint
            // text for the new node.
            textboxSearch.Text = "";
            textboxSearch_LostFocus(sender, e);
            if (m_CurrentPlayingUIElement != null)
            {
                m_CurrentPlayingUIElement.Visibility = Visibility.Hidden;
            }
            XmlElement xmSelected = e.NewValue as XmlElement;
            if (xmSelected == null)
            {
                return;
            }
            // Only a node under an available portable device changes the current device; other
            // nodes leave it as it was.
            if (IsAvailablePortableDevice(xmSelected))
            {
                // The PC synchronize menu appears when the first device becomes current; later
                // changes leave it visible.
                if (m_CurrentPortableDevice == null)
                {
                    MenuPCSynchronize.Visibility = Visibility.Visible;
                }
                m_CurrentPortableDevice = m_MediaManagerDatabase.GetDeviceNodeParent(xmSelected);
                // The first TargetFormat entry becomes the device path that CopyToMP3 writes
                // under.
                m_strMP3Path = m_CurrentPortableDevice.GetAttribute("TargetFormat").Split(';')[0];
                string strHeader = MP3LibMenuBtn.Header as string;
                MP3LibMenuBtn.Header = RefreshHeader(strHeader, m_CurrentPortableDevice);
                strHeader = MenuPCSynchronize.Header as string;
                MenuPCSynchronize.Header = RefreshHeader(strHeader, m_CurrentPortableDevice);
            }
            // The view and the item style come from the nearest ancestor, including the node
            // itself, that has a ListViewResource attribute.
            string strListViewResource, strListViewStyleResource;
            GetListViewResource(xmSelected, out strListViewResource, out strListViewStyleResource);
            // A node with no view definition empties the list and stops.
            if (string.IsNullOrEmpty(strListViewResource) || string.IsNullOrEmpty(strListViewStyleResource))
            {
                m_MediaManagerDatabase.Details.Clear();
                return;
            }
            CommonView.View = this.FindResource(strListViewResource) as ViewBase;
            CommonView.ItemContainerStyle = this.FindResource(strListViewStyleResource) as Style;
            // The list is cleared before it is refilled, so rows from the previous node never mix
            // in.
            m_MediaManagerDatabase.Details.Clear();
            m_MediaManagerDatabase.UpdateDetails(xmSelected);
        }

        /// <summary>
        /// True when the node's device ancestor is a PDDevice marked Available "True" that has a
        /// TargetFormat. The device entry with an empty key fails these checks.
        /// </summary>
        private bool IsAvailablePortableDevice(XmlElement xm)
        {
            XmlElement xmDevice = m_MediaManagerDatabase.GetDeviceNodeParent(xm);
            if (xmDevice == null)
            {
                return false;
            }
            // All three conditions must hold; without a TargetFormat there would be no drive to
            // use as m_strMP3Path.
            if ("PDDevice" == xmDevice.GetAttribute("Type") && "True" == xmDevice.GetAttribute("Available") && xmDevice.HasAttribute("TargetFormat"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces everything from the first '(' with the current device's TargetFormat in
        /// parentheses. For example, "My Player(E:)" with a device whose target is "F:" gives "My
        /// Player(F:)". A null device just removes the old suffix.
        /// </summary>
        private string RefreshHeader(string strText, XmlElement CurrentPortableDevice)
        {
            if (string.IsNullOrEmpty(strText))
            {
                return strText;
            }
            // A header without '(' keeps all its text and only gets the suffix.
            if (strText.IndexOf('(') >= 0)
            {
                int nPos = strText.IndexOf('(');
                strText = strText.Remove(nPos);
            }
            // A null or empty header is returned unchanged above, before any suffix could be
            // added.
            if (CurrentPortableDevice != null)
            {
                strText += string.Format("({0})", CurrentPortableDevice.GetAttribute("TargetFormat"));
            }
            return strText;
        }

        /// <summary>
        /// Walks from the node up through its ancestors to the first element with a
        /// ListViewResource and takes that element's style attribute, which may be empty. It
        /// returns false with both outputs empty when no ancestor has one.
        /// </summary>
        private bool GetListViewResource(XmlElement xmMaster, out string strListViewResource, out string strListViewStyleResource)
        {
            do
            {
                strListViewResource = xmMaster.GetAttribute("ListViewResource");
                if (!string.IsNullOrEmpty(strListViewResource))
                {
                    strListViewStyleResource = xmMaster.GetAttribute("ListViewStyleResource");
                    return true;
                }
                // The walk ends at the document node, whose cast to XmlElement gives null.
                xmMaster = xmMaster.ParentNode as XmlElement;
            } while (xmMaster != null);
            // When the walk fails, strListViewResource already holds the empty value read from the
            // last element.
            strListViewStyleResource = "";
            return false;
        }
        #endregion

        #region 添加文件及文件夹
        /// <summary>
        /// Context-menu version: the node comes from the tree item or the list that owns the menu.
        /// AddFile itself returns early when the node allows no extensions.
        /// </summary>
        private void OnAddFile(object sender, RoutedEventArgs e)
        {
            XmlElement xmHeader = GetHeader(sender, e);
            if (xmHeader == null)
            {
                return;
            }
            AddFile(xmHeader);
        }

        /// <summary>
        /// List version: the node is the tree selection.
        /// </summary>
        private void OnListViewAddFile(object sender, RoutedEventArgs e)
        {
            XmlElement xmHeader = treeView.SelectedItem as XmlElement;
            if (xmHeader == null)
            {
                return;
            }
            AddFile(xmHeader);
        }

        /// <summary>
        /// Shows a multi-select file dialog. When files are chosen, the folder of the first one is
        /// remembered in m_GlobalSetting under the node's Header, so the next dialog for that node
        /// starts there. OnClosed saves that entry with the other settings.
        /// </summary>
        private void SelectFile_CSharp(string strHeader, string strExtensions, string strInitialPath, ref StringCollection sc)
        {
            System.Windows.Forms.OpenFileDialog openDlg = new System.Windows.Forms.OpenFileDialog();
            openDlg.Multiselect = true;
            openDlg.InitialDirectory = strInitialPath;
            openDlg.Filter = strExtensions;
            // A cancelled dialog leaves the collection empty.
            if (openDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                sc.AddRange(openDlg.FileNames);
                if (sc.Count > 0)
                {
                    strInitialPath = Path.GetDirectoryName(openDlg.FileNames[0]);
                    // The remembered folder is keyed by the node's Header text, not by its type.
                    m_GlobalSetting[strHeader] = strInitialPath;
                }
            }
        }

        /// <summary>
        /// Builds the dialog filter from the node's extension groups, lets the user pick files, and
        /// adds them to the node.
        /// </summary>
        private void AddFile(XmlElement xmHeader)
        {
            Dictionary<string, string> dtExtensions = new Dictionary<string, string>();
            if (!m_MediaManagerDatabase.GetExtensions(xmHeader, ref dtExtensions))
            {
                return;
            }
            string strFilter = "";
            foreach (string strKey in dtExtensions.Keys)
            {
                // For example, the group "Music" with ".mp3;.wma" becomes
                // "Music(*.mp3;*.wma)|*.mp3;*.wma".
                string strPattern = dtExtensions[strKey];
                strPattern = strPattern.Replace(".", "*.");
                string strItem = string.Format("{0}({1})|{2}", strKey, strPattern, strPattern);
                if (string.IsNullOrEmpty(strFilter))
                {
                    strFilter = strItem;
                }
                else
                {
                    strFilter = strFilter + "|" + strItem;
                }
            }
            // An "All Files" entry always comes last, after the groups.
            strFilter += "|All Files (*.*)|*.*||";
            string strInitialPath = "";
            string strHeader = xmHeader.GetAttribute("Header");
            // With no folder remembered for this Header, the initial path stays null and the
            // dialog uses its own default.
            m_GlobalSetting.TryGetValue(strHeader, out strInitialPath);
            StringCollection sc = new StringCollection();
            SelectFile_CSharp(strHeader, strFilter, strInitialPath, ref sc);
            // AddMedia is called even when the dialog was cancelled and the collection is empty.
            m_MediaManagerDatabase.AddMedia(sc, xmHeader);
        }

        /// <summary>
        /// Finds the tree node that a context menu was opened for. A menu on the sortable list
        /// reads the tree item from the list's Tag; a menu on a tree item uses that item. It
        /// returns null when neither gives a tree item.
        /// </summary>
        private XmlElement GetHeader(object sender, RoutedEventArgs e)
        {
            ContextMenu contextMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource);
            UIElement placement = contextMenu.PlacementTarget;
            TreeViewItem treeItem = placement as TreeViewItem;
            // The menu may be placed on the list, in which case the list's Tag holds the tree item
            // it shows.
            if (contextMenu.PlacementTarget is SortableListView)
            {
                SortableListView listView = contextMenu.PlacementTarget as SortableListView;
                treeItem = listView.Tag as TreeViewItem;
            }
            if (treeItem == null)
            {
                return null;
            }
            return treeItem.Header as XmlElement;
        }

        /// <summary>
        /// The directory version of OnAddFile; the node comes from GetHeader.
        /// </summary>
        private void OnAddDirectory(object sender, RoutedEventArgs e)
        {
            XmlElement xmHeader = GetHeader(sender, e);
            AddDirectory(xmHeader);
        }

        private void OnListViewAddDirectory(object sender, RoutedEventArgs e)
        {
            XmlElement xmHeader = treeView.SelectedItem as XmlElement;
            if (xmHeader == null)
            {
                return;
            }
            AddDirectory(xmHeader);
        }

        /// <summary>
        /// Lets the user pick a folder, collects every matching file below it, adds them to the
        /// node, and resizes the grid columns to their new content. Any exception, including one
        /// from an unreadable subfolder, cancels the whole add with a message.
        /// </summary>
        private void AddDirectory(XmlElement xmHeader)
        {
            Dictionary<string, string> dtExtensions = new Dictionary<string, string>();
            if (!m_MediaManagerDatabase.GetExtensions(xmHeader, ref dtExtensions))
            {
                return;
            }
            try
            {
                string strPath = "";
                System.Windows.Forms.FolderBrowserDialog folderDlg = new System.Windows.Forms.FolderBrowserDialog();
                folderDlg.RootFolder = Environment.SpecialFolder.MyComputer;
                if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    strPath = folderDlg.SelectedPath;
                }
                else
                {
                    return;
                }
                StringCollection sc = new StringCollection();
                // The search is recursive, so files in every subfolder are included.
                GetAllFiles(strPath, dtExtensions, ref sc, true);
                m_MediaManagerDatabase.AddMedia(sc, xmHeader);
                // Setting a column to its actual width and then back to NaN forces the column to
                // measure its content again, so auto-sized columns fit the new rows.
                GridView gridView = CommonView.View as GridView;
                if (gridView != null)
                {
                    foreach (GridViewColumn column in gridView.Columns)
                    {
                        column.Width = column.ActualWidth;
                        column.Width = double.NaN;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Adds the files in the folder that match each extension of each group, then recurses into
        /// subfolders when asked. A missing folder or an empty group table adds nothing. A file
        /// whose extension appears in two groups is added once per group.
        /// </summary>
        private void GetAllFiles(string strPath, Dictionary<string, string> dtExtensions, ref StringCollection sc, bool bIsRecursive)
        {
            if (!Directory.Exists(strPath) || dtExtensions.Count == 0)
            {
                return;
            }
            // Groups are searched one after another, and within a group each ';' extension is
            // searched separately.
            foreach (string strKey in dtExtensions.Keys)
            {
                string[] extensions = dtExtensions[strKey].Split(new char[] { ';' });
                foreach (string strExtension in extensions)
                {
                    // Each extension becomes a pattern, so ".mp3" is searched as "*.mp3".
                    foreach (string strFile in Directory.GetFiles(strPath, "*" + strExtension))
                    {
                        sc.Add(strFile);
                    }
                }
            }
            // Without recursion only the top folder is searched.
            if (!bIsRecursive)
            {
                return;
            }
            string[] directories = Directory.GetDirectories(strPath);
            foreach (string strDirectory in directories)
            {
                GetAllFiles(strDirectory, dtExtensions, ref sc, bIsRecursive);
            }
        }
        #endregion

        /// <summary>
        /// Switches the list to the device's system information view, using the view and style
        /// resources that the database names for that device key. Nothing changes if the database
        /// has none.
        /// </summary>
        private void OnViewSysInfo(object sender, RoutedEventArgs e)
        {
            ContextMenu contextMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource);
            UIElement placement = contextMenu.PlacementTarget;
            TreeViewItem treeItem = placement as TreeViewItem;
            XmlElement xmDevice = treeItem.Header as XmlElement;
            if (xmDevice == null)
            {
                return;
            }
            string strDeviceKey = xmDevice.GetAttribute("DeviceKey");
            string strViewResource, strStyleResource;
            // A false result means the device has no system information view, and the list keeps
            // its current view.
            if (!m_MediaManagerDatabase.GetSysInfoViewResource(strDeviceKey, out strViewResource, out strStyleResource))
            {
                return;
            }
            CommonView.View = this.FindResource(strViewResource) as ViewBase;
            CommonView.ItemContainerStyle = this.FindResource(strStyleResource) as Style;
            m_MediaManagerDatabase.UpdateDetailsBySysInfo(strDeviceKey);
        }

        #region 网络商店及Podcast
        private void InitializeNetTreeItems(string strXmlPath)
        {
            // The store or podcast shown is listed again when its list file is the one just
            // written, as selecting it does.
            XmlElement xmSelected = treeView.SelectedItem as XmlElement;
            string strType = (xmSelected == null) ? "" : xmSelected.GetAttribute("Type");
            if ((strType == "InternetStore" || strType == "Podcast") && m_MediaManagerDatabase.GetCurrentInternetDetailsLoc(xmSelected) == strXmlPath)
            {
                m_MediaManagerDatabase.Details.Clear();
                m_MediaManagerDatabase.UpdateDetails(xmSelected);
            }
        }

        /// <summary>
        /// Subscribes to a feed. The podcast folder comes from the podObjpath setting or "&lt;exe
        /// dir&gt;\Podcast\" and is created when missing. The feed is registered, and a returned
        /// list file location starts the feed download.
        /// </summary>
        private void OnSubscribePodcast(object sender, RoutedEventArgs e)
        {
            MediaManager.Dialog.AddPodcastDlg podcastDlg = new MediaManager.Dialog.AddPodcastDlg(this, m_strCurrentIni);
            bool? result = podcastDlg.ShowDialog();
            if (result != true)
            {
                return;
            }
            // The podcast folder must end with a separator, because PODCAST_FILE_NAME and episode
            // names are appended to it directly.
            string strObjPath = "";
            if (m_GlobalSetting.ContainsKey("podObjpath"))
            {
                strObjPath = m_GlobalSetting["podObjpath"];
            }
            else
            {
                strObjPath = m_strCurrentExeDir + "\\Podcast\\";
            }
            if (!Directory.Exists(strObjPath))
            {
                Directory.CreateDirectory(strObjPath);
            }
            string strUrl = podcastDlg.strUrl.Trim();
            // An empty result means the feed was not added, and no download starts.
            string strLocation = m_MediaManagerDatabase.AddPodcast2DB(strUrl, strObjPath);
            if (strLocation != "")
            {
                m_strCurDLXMLFilePath = strLocation;
                DownPodcastRSS(strObjPath, strUrl);
            }
        }

        /// <summary>
        /// Registers a store and downloads its list. Each store's list is stored as "&lt;exe
        /// dir&gt;\WebMusic\NetMusicDB_&lt;name&gt;.xml", and the edit and login handlers rebuild
        /// the same path from the name.
        /// </summary>
        private void AddANetStore(object sender, RoutedEventArgs e)
        {
            AddNLoginNetStoreDlg storeDlg = new AddNLoginNetStoreDlg(this, true);
            storeDlg.Owner = this;
            bool? result = storeDlg.ShowDialog();
            if (result != true)
            {
                return;
            }
            string strDirectory = m_strCurrentExeDir + "\\WebMusic";
            if (!Directory.Exists(strDirectory))
            {
                Directory.CreateDirectory(strDirectory);
            }
            string strName = storeDlg.NetStoreName.Text.Trim();
            string strUrl = storeDlg.NetStoreURL.Text.Trim();
            // The list file name is built from the store name, so renaming a store moves its file;
            // OnEditStore does that.
            string strLocation = strDirectory + "\\NetMusicDB_" + strName + ".xml";
            m_strCurDLXMLFilePath = strLocation;
            m_MediaManagerDatabase.AddInternetStore2DB(strUrl, strName, strLocation);
            DownStoreXML(strDirectory, strUrl);
        }

        /// <summary>
        /// Edits a store's name and URL. The node's MediaRef child gives the key of the store media
        /// element. A new name also renames the list file in WebMusic and updates its Location.
        /// Afterwards the changed properties are saved.
        /// </summary>
        private void OnEditStore(object sender, RoutedEventArgs e)
        {
            XmlElement xmHeader = GetHeader(sender, e);
            string strXPath = string.Format("./MediaRef");
            // Store and podcast nodes point to their database element through a MediaRef child,
            // which holds the Key.
            XmlElement xmRef = xmHeader.SelectSingleNode(strXPath) as XmlElement;
            if (xmRef == null)
            {
                return;
            }
            string strKey = xmRef.GetAttribute("Key");
            XmlElement xmStore = m_MediaManagerDatabase.GetStoreMedia(strKey);
            if (xmStore == null)
            {
                return;
            }
            AddNLoginNetStoreDlg storeDlg = new AddNLoginNetStoreDlg(this, false);
            storeDlg.Owner = this;
            string strOldUrl = xmStore.GetAttribute("URL");
            string strOldName = xmStore.GetAttribute("Name");
            storeDlg.NetStoreURL.Text = strOldUrl;
            storeDlg.NetStoreName.Text = strOldName;
            bool? result = storeDlg.ShowDialog();
            if (result != true)
            {
                return;
            }
            string strNewUrl = storeDlg.NetStoreURL.Text;
            string strNewName = storeDlg.NetStoreName.Text;
            // A rename changes the Name, the Location and the file on disk together, so all three
            // stay in step.
            if (strOldName != strNewName)
            {
                xmStore.SetAttribute("Name", strNewName);
                string strNewFile = "NetMusicDB_" + strNewName + ".xml";
                string strOldFile = "NetMusicDB_" + strOldName + ".xml";
                string strNewPath = m_strCurrentExeDir + "\\WebMusic\\" + strNewFile;
                string strOldPath = m_strCurrentExeDir + "\\WebMusic\\" + strOldFile;
                xmStore.SetAttribute("Location", strNewPath);
                // The old list file must exist in WebMusic, or the move throws.
                File.Move(strOldPath, strNewPath);
            }
            if (strOldUrl != strNewUrl)
            {
                xmStore.SetAttribute("URL", strNewUrl);
            }
            // The element is saved even when nothing changed.
            m_MediaManagerDatabase.UpdateStoreProperties(xmStore);
        }

        /// <summary>
        /// Deletes the store or podcast referenced by the node's MediaRef child; a node without one
        /// is ignored.
        /// </summary>
        private void OnDeleteStore(object sender, RoutedEventArgs e)
        {
            XmlElement xmHeader = GetHeader(sender, e);
            string strXPath = string.Format("./MediaRef");
            XmlElement xmRef = xmHeader.SelectSingleNode(strXPath) as XmlElement;
            if (xmRef == null)
            {
                return;
            }
            string strKey = xmRef.GetAttribute("Key");
            m_MediaManagerDatabase.DeleteStoreFromDB(strKey);
        }

        /// <summary>
        /// Podcasts are stored like stores and are deleted through the same MediaRef path.
        /// </summary>
        private void OnDeletePodcast(object sender, RoutedEventArgs e)
        {
            OnDeleteStore(sender, e);
        }

        /// <summary>
        /// Downloads a subscribed feed again into the same list file. Saved episodes keep their
        /// progress, because TransformNetMusicDatabase merges the new list with the old file.
        /// </summary>
        private void OnRefreshPodcast(object sender, RoutedEventArgs e)
        {
            XmlElement xmHeader = GetHeader(sender, e);
            string strObjPath = "";
            if (m_GlobalSetting.ContainsKey("podObjpath"))
            {
                strObjPath = m_GlobalSetting["podObjpath"];
            }
            else
            {
                strObjPath = m_strCurrentExeDir + "\\Podcast\\";
            }
            if (!Directory.Exists(strObjPath))
            {
                Directory.CreateDirectory(strObjPath);
            }
            string strXPath = string.Format("./MediaRef");
            XmlElement xmRef = xmHeader.SelectSingleNode(strXPath) as XmlElement;
            if (xmRef == null)
            {
                return;
            }
            string strKey = xmRef.GetAttribute("Key");
            XmlElement xmStore = m_MediaManagerDatabase.GetStoreMedia(strKey);
            if (xmStore == null)
            {
                return;
            }
            string strUrl = xmStore.GetAttribute("URL");
            // The list file recorded for the feed becomes the destination of this download.
            m_strCurDLXMLFilePath = xmStore.GetAttribute("Location");
            DownPodcastRSS(strObjPath, strUrl);
        }

        /// <summary>
        /// Downloads a store's list again. The destination is rebuilt from the node's Header with
        /// the same naming that AddANetStore uses.
        /// </summary>
        private void OnLoginInStore(object sender, RoutedEventArgs e)
        {
            XmlElement xmHeader = GetHeader(sender, e);
            string strDirectory = m_strCurrentExeDir + "\\WebMusic";
            if (!Directory.Exists(strDirectory))
            {
                Directory.CreateDirectory(strDirectory);
            }
            // The destination is set before the MediaRef check, so it changes even if the store
            // element is not found.
            m_strCurDLXMLFilePath = strDirectory + "\\NetMusicDB_" + xmHeader.GetAttribute("Header") + ".xml";
            string strXPath = string.Format("./MediaRef");
            XmlElement xmRef = xmHeader.SelectSingleNode(strXPath) as XmlElement;
            if (xmRef == null)
            {
                return;
            }
            string strKey = xmRef.GetAttribute("Key");
            XmlElement xmStore = m_MediaManagerDatabase.GetStoreMedia(strKey);
            if (xmStore == null)
            {
                return;
            }
            string strUrl = xmStore.GetAttribute("URL");
            DownStoreXML(strDirectory, strUrl);
        }

        /// <summary>
        /// Starts a store list download into the temp file of the store folder under downloader ID
        /// 0, and shows the animated bar. WndProc converts the file when WM_FIN comes for ID 0.
        /// </summary>
        private void DownStoreXML(string strDestLocation, string strUrl)
        {
            // Type 1 marks the entries as store items and makes finished downloads save store
            // status.
            m_curXMLType = 1;
            string strTempFile = strDestLocation + "\\" + XML_FILE_NAME_TEMP;
            m_strTempDLXMLFilePath = strTempFile;
            WindowInteropHelper helper = new WindowInteropHelper(this);
            // The downloader reports progress and completion to this window's handle.
            MediaManagerCoreWrapper.CreateDownloader(helper.Handle, XML_DOWNLOADER_ID);
            // The argument order here is file and then URL, the reverse of BeginDownload.
            MediaManagerCoreWrapper.BeginDownloadXML(XML_DOWNLOADER_ID, strTempFile, strUrl);
            // The animated bar stays up until WndProc hides it on WM_FIN for the list download.
            InitialProgressBarPanel(true, true, 0);
            SetStepProgressBarPanel(true, 0, "正在登陆网络商店,请稍候...");
        }

        /// <summary>
        /// Starts a podcast feed download under downloader ID 0. It differs from DownStoreXML in
        /// its type, its temp name and its download call.
        /// </summary>
        private void DownPodcastRSS(string strDestLocation, string strUrl)
        {
            m_curXMLType = 0;
            // The folder path is used with its trailing separator, and the fixed temp name is
            // appended directly.
            string strTempFile = strDestLocation + PODCAST_FILE_NAME;
            m_strTempDLXMLFilePath = strTempFile;
            WindowInteropHelper helper = new WindowInteropHelper(this);
            MediaManagerCoreWrapper.CreateDownloader(helper.Handle, XML_DOWNLOADER_ID);
            // BeginDownload takes the URL before the file path.
            MediaManagerCoreWrapper.BeginDownload(XML_DOWNLOADER_ID, strUrl, strTempFile);
            InitialProgressBarPanel(true, true, 0);
            SetStepProgressBarPanel(true, 0, "正在更新Podcast,请稍候...");
        }

        /// <summary>
        /// Called once from Window_Loaded; FinalizeNetModule releases the module in OnClosed.
        /// </summary>
        private void InitialDownloadModule()
        {
            MediaManagerCoreWrapper.InitialDownloadModule();
        }

        private void FinalizeNetModule()
        {
            MediaManagerCoreWrapper.FinalizeDownloadModule();
        }

        /// <summary>
        /// Menu entry for the same download path as a double-click on a store row.
        /// </summary>
        private void OnBeginDownloadMedia(object sender, RoutedEventArgs e)
        {
            BeginDownload();
        }

        /// <summary>
        /// Marks the selected rows for the PC and starts their downloads, as podcast episodes or as
        /// store items depending on the selected node's type.
        /// </summary>
        private void OnBeginDownloadMedia2PC(object sender, RoutedEventArgs e)
        {
            foreach (object item in CommonView.SelectedItems)
            {
                XmlElement xmMedia = item as XmlElement;
                xmMedia.SetAttribute("Destination", "PC");
            }
            // The tree selection decides the kind of download, not the rows themselves.
            XmlElement xmSelected = treeView.SelectedItem as XmlElement;
            string strType = xmSelected.GetAttribute("Type");
            if (strType == "Podcast")
            {
                BeginDownloadPodcastFile();
                return;
            }
            BeginDownload();
        }

        /// <summary>
        /// Sends the selected rows to the player. A row already fully downloaded to the PC is
        /// copied to the device at once and removed from the selection. Every row is then marked
        /// for the player, and the rest are downloaded.
        /// </summary>
        private void OnBeginDownloadMedia2MP3(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because the loop removes items from SelectedItems, and
            // a collection cannot be changed while it is being enumerated.
            object[] selectedItems = new object[CommonView.SelectedItems.Count];
            CommonView.SelectedItems.CopyTo(selectedItems, 0);
            foreach (object item in selectedItems)
            {
                XmlElement xmMedia = item as XmlElement;
                string strDestination = xmMedia.GetAttribute("Destination");
                string strProgress = xmMedia.GetAttribute("Progress");
                // Only rows that are already complete, with Progress "100", are copied directly.
                if ("PC" == strDestination && strProgress == "100")
                {
                    string strFileName = xmMedia.GetAttribute("FileName");
                    CopyToMP3(strFileName);
                    CommonView.SelectedItems.Remove(item);
                }
                // Even a copied row is marked MP3, so its Destination matches where it went.
                xmMedia.SetAttribute("Destination", "MP3");
            }
            BeginDownload();
        }

        private void OnCancelDownload(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Removes finished downloads of the selected store. Each row is reset to undownloaded and
        /// hidden, its local file in WebMusic is deleted, and its entry is removed from the store.
        /// </summary>
        private void OnDeleteDownloadViewItem(object sender, RoutedEventArgs e)
        {
            XmlElement xmStore = treeView.SelectedItem as XmlElement;
            foreach (object item in CommonView.SelectedItems)
            {
                XmlElement xmMedia = item as XmlElement;
                string strProgress = xmMedia.GetAttribute("Progress");
                string strDestination = xmMedia.GetAttribute("Destination");
                // Rows still downloading, or never assigned a destination, are left alone.
                if (strProgress == "100" && strDestination != "")
                {
                    xmMedia.SetAttribute("Destination", "");
                    xmMedia.SetAttribute("Progress", "0");
                    xmMedia.SetAttribute("Visible", "false");
                    string strFileName = GetLocalFileName(xmMedia.GetAttribute("FileName"));
                    string strFilePath = m_strCurrentExeDir + "\\WebMusic";
                    strFilePath = strFilePath + "\\" + strFileName;
                    if (File.Exists(strFilePath))
                    {
                        File.Delete(strFilePath);
                    }
                    // Rows are removed from the store by their ID attribute.
                    m_MediaManagerDatabase.DeleteMediaFromStore(xmStore, xmMedia.GetAttribute("ID"));
                }
            }
        }

        /// <summary>
        /// Starts a download for each selected episode that is idle (Progress 0) or finished
        /// (Progress 100). A new downloader ID comes from the database, the file goes into the
        /// podcast folder under a name safe for the file system, and the selection is then cleared.
        /// </summary>
        private void BeginDownloadPodcastFile()
        {
            foreach (object item in CommonView.SelectedItems)
            {
                XmlElement xmMedia = item as XmlElement;
                int nProgress = int.Parse(xmMedia.GetAttribute("Progress"));
                // Rows with any other progress are already downloading and are skipped.
                if (nProgress == 0 || nProgress == 100)
                {
                    xmMedia.SetAttribute("Progress", "1");
                    // Episodes get IDs from the database rather than from the feed, so each
                    // download has its own ID for WndProc's status messages.
                    int nDownloadID = m_MediaManagerDatabase.GetDownLoadID();
                    string strUrl = xmMedia.GetAttribute("URL");
                    string strFileName = xmMedia.GetAttribute("FileName");
                    WindowInteropHelper helper = new WindowInteropHelper(this);
                    MediaManagerCoreWrapper.CreateDownloader(helper.Handle, nDownloadID);
                    string strObjPath = "";
                    if (m_GlobalSetting.ContainsKey("podObjpath"))
                    {
                        strObjPath = m_GlobalSetting["podObjpath"];
                    }
                    else
                    {
                        strObjPath = m_strCurrentExeDir + "\\Podcast\\";
                    }
                    if (!Directory.Exists(strObjPath))
                    {
                        Directory.CreateDirectory(strObjPath);
                    }
                    // The episode's FileName is made safe before it is appended to the folder.
                    strObjPath += GetLocalFileName(strFileName);
                    string strHeader = (treeView.SelectedItem as XmlElement).GetAttribute("Header");
                    m_MediaManagerDatabase.AddToDownloadList(xmMedia, strHeader, strObjPath, nDownloadID.ToString());
                    MediaManagerCoreWrapper.BeginDownload(nDownloadID, strUrl, strObjPath);
                }
            }
            CommonView.SelectedItems.Clear();
        }

        /// <summary>
        /// Downloads the selected store items after asking for a time setting, with each item's ID
        /// as its downloader ID. The files go to "&lt;exe dir&gt;\WebMusic", and the list is then
        /// refreshed.
        /// </summary>
        private void BeginDownload()
        {
            // Podcast episodes are fetched from their own URLs, by the podcast download.
            if ((treeView.SelectedItem as XmlElement).GetAttribute("Type") == "Podcast")
            {
                BeginDownloadPodcastFile();
                return;
            }
            // A cancelled settings dialog starts no downloads.
            DownloadSettingDlg settingDlg = new DownloadSettingDlg();
            settingDlg.Owner = this;
            bool? result = settingDlg.ShowDialog();
            if (result != true)
            {
                return;
            }
            string strTime = settingDlg.TimeString;
            foreach (object item in CommonView.SelectedItems)
            {
                XmlElement xmMedia = item as XmlElement;
                string strID = xmMedia.GetAttribute("ID");
                string strFileName = xmMedia.GetAttribute("FileName");
                // The store item's ID attribute must be an integer, because it is parsed and used
                // as the native downloader ID.
                int nID = int.Parse(strID);
                WindowInteropHelper helper = new WindowInteropHelper(this);
                // Each item gets its own downloader, created with this window as the target for
                // its messages.
                MediaManagerCoreWrapper.CreateDownloader(helper.Handle, nID);
                string strFilePath = m_strCurrentExeDir + "\\WebMusic";
                if (!Directory.Exists(strFilePath))
                {
                    Directory.CreateDirectory(strFilePath);
                }
                strFilePath = strFilePath + "\\" + GetLocalFileName(strFileName);
                string strHeader = (treeView.SelectedItem as XmlElement).GetAttribute("Header");
                m_MediaManagerDatabase.AddToDownloadList(xmMedia, strHeader, strFilePath, strID);
                // The URL comes from the database's current store, not from the item.
                string strUrl = m_MediaManagerDatabase.m_CurrentUrl;
                MediaManagerCoreWrapper.BeginDownloadMediaFile(nID, strTime, strFilePath, strUrl);
            }
            CommonView.SelectedItems.Clear();
            // The store view is refreshed to show the new download state.
            m_MediaManagerDatabase.UpdateInternetDetails();
        }
        #endregion

        /// <summary>
        /// Routes the window's messages to WndProc. It needs an HwndSource, which exists once the
        /// window is loaded.
        /// </summary>
        private void HookWin32Message()
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            HwndSource source = HwndSource.FromHwnd(helper.Handle);
            source.AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Turns a server or feed name into a usable file name by replacing each character that is
        /// not allowed in file names with '-'. A null name becomes empty. A name made only of dots
        /// and spaces, such as "..", becomes "--" so it cannot be taken as a folder reference.
        /// </summary>
        private static string GetLocalFileName(string strFileName)
        {
            StringBuilder sbName = new StringBuilder(strFileName ?? "");
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                sbName.Replace(c, '-');
            }
            string strName = sbName.ToString();
            // Names that are only dots and spaces would otherwise refer to the folder itself or to
            // its parent.
            if (strName.Length > 0 && strName.Trim('.', ' ').Length == 0)
            {
                strName = strName.Replace('.', '-');
            }
            return strName;
        }

        /// <summary>
        /// Copies a downloaded file to the current player through the native copy call, into a
        /// "Video" folder under m_strMP3Path that is created when missing.
        /// </summary>
        private void CopyToMP3(string strFileName)
        {
            // A finished download gives the file it wrote (a podcast episode sits in the podcast
            // folder); a store item downloaded earlier gives its name in WebMusic.
            string strSource = Path.IsPathRooted(strFileName) ? strFileName : m_strCurrentExeDir + "\\WebMusic\\" + GetLocalFileName(strFileName);
            strFileName = Path.GetFileName(strSource);
            // m_strMP3Path is concatenated directly, so a device path of "E:\" gives "E:\Video".
            string strTarget = m_strMP3Path + "Video";
            if (!Directory.Exists(strTarget))
            {
                Directory.CreateDirectory(strTarget);
            }
            strTarget = strTarget + "\\" + strFileName;
            MediaManagerCoreWrapper.MMCopyFile2PD(strSource, strTarget);
        }

        /// <summary>
        /// Handles the native modules' window messages. Download progress and completion update the
        /// database, and a finished list download is converted. Device changes go to
        /// UpdateUSBDevice, upgrade results show a message, and conversion progress and completion
        /// drive the bar and wake the converting thread.
        /// </summary>
        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            int nID, nCurrentSize, nSpeed, nLength;
            // Every listed message is marked handled; only the default branch passes other
            // messages on to normal processing.
            handled = true;
            switch (msg)
            {
                // Progress gives the downloader ID, the bytes so far, the total length and the
                // speed. A message that cannot be decoded is dropped.
                case MediaManagerCoreWrapper.WM_CURSIZE: // 下载进度
                    if (!MediaManagerCoreWrapper.GetParameters(wParam, out nID, out nCurrentSize, out nLength, out nSpeed))
                    {
                        return IntPtr.Zero;
                    }
                    // A length of 0 means it is not known yet, and the stored length is kept.
                    if (nLength > 0)
                    {
                        m_MediaManagerDatabase.SetDownloadStatus(nID, "Length", nLength.ToString());
                    }
                    m_MediaManagerDatabase.UpdateDownloadStatus(nID, nCurrentSize);
                    break;
                // Completion of a list download (ID 0) converts and reloads the list. Completion
                // of a media download may copy the file to the player, then saves its status.
                // Either way the downloader is released.
                case MediaManagerCoreWrapper.WM_FIN: // 下载完成
                    if (!MediaManagerCoreWrapper.GetParameters(wParam, out nID, out nCurrentSize, out nLength, out nSpeed))
                    {
                        return IntPtr.Zero;
                    }
                    // Only the list downloads use ID 0; store items and episodes use their own
                    // IDs.
                    if (nID == XML_DOWNLOADER_ID)
                    {
                        string strXmlPath = TransformNetMusicDatabase();
                        InitializeNetTreeItems(strXmlPath);
                        InitialProgressBarPanel(false, true, 0);
                    }
                    else
                    {
                        string strFileName = "";
                        // The download entry says whether the file was meant for the player and,
                        // if so, gives its file name for the copy.
                        if (m_MediaManagerDatabase.IsDownToDevice(nID, ref strFileName))
                        {
                            CopyToMP3(strFileName);
                        }
                        // Each status save hands a download of the other kind to the other save,
                        // by the download's own ItemType.
                        if (m_curXMLType == 1)
                        {
                            m_MediaManagerDatabase.SaveInternetStoreStatus(nID);
                        }
                        else
                        {
                            m_MediaManagerDatabase.SavePodcastStatus(nID);
                        }
                    }
                    // Each finished downloader is released, so the same ID can be created again
                    // for a later download.
                    MediaManagerCoreWrapper.ReleaseDownloader(nID);
                    break;
                // Shows a fixed message box whenever message 5555 arrives.
                case 5555:
                    handled = true;
                    MessageBox.Show("Message Arrive!");
                    break;
                // wParam carries the device event and lParam the observer's device handle.
                case (int)USB.DBT.DEVICE_CHANGE: // USB设备变化
                    UpdateUSBDevice(wParam.ToInt32(), lParam.ToInt32());
                    break;
                case MediaManagerCoreWrapper.WM_UPGRADE_ONEFINISH: // 固件升级结束
                    // A negative result counts as a failure; zero or more counts as success.
                    int nResult = wParam.ToInt32();
                    string strMessage;
                    // The localized texts are used when present, and fixed English texts
                    // otherwise.
                    if (nResult < 0)
                    {
                        if (!m_GlobalLocaleStringDictionary.TryGetValue("UpgradeFailedMessage", out strMessage))
                        {
                            strMessage = "Upgrade failed!";
                        }
                    }
                    else if (!m_GlobalLocaleStringDictionary.TryGetValue("UpgradeSucceededMessage", out strMessage))
                    {
                        strMessage = "Upgrade succeeded!";
                    }
                    MessageBox.Show(strMessage);
                    m_bIsUpgradedComplete = true;
                    break;
                // Message 666 logs the media count of the portable device node and refreshes that
                // device.
                case 666:
                    XmlElement xmDevice = m_MediaManagerDatabase.GetDeviceNode("PDDevice");
                    string strDeviceKey = xmDevice.GetAttribute("DeviceKey");
                    Details dMedias = m_MediaManagerDatabase.GetMedias(xmDevice, null);
                    string strLog = string.Format("Total Medias:{0}", dMedias.Count);
                    MediaManagerCoreWrapper.Log(strLog);
                    RefreshPortableDevice(strDeviceKey);
                    break;
                case MediaManagerCoreWrapper.WM_FINTRAN: // 视频转换结束
                    // This wakes the thread blocked in OnVideoConverting. The field is cleared
                    // here, so a later message with no conversion waiting finds no semaphore and
                    // is dropped.
                    Semaphore semVideoConvert = m_semVideoConvert;
                    m_semVideoConvert = null;
                    if (semVideoConvert != null)
                    {
                        semVideoConvert.Release();
                    }
                    break;
                // Each progress message counts as one step toward m_VideoTotalFileTime.
                case MediaManagerCoreWrapper.WM_SENDTOPROGRESS: // 视频转换进度
                    m_VideoCurrentFileTime++;
                    // A zero total gives no percentage and avoids a division by zero.
                    if (m_VideoTotalFileTime == 0)
                    {
                        break;
                    }
                    // For example, a total of 200 after 50 messages gives 25 percent.
                    int nPercent = (int)(m_VideoCurrentFileTime * 100 / m_VideoTotalFileTime);
                    SetStepProgressBarPanel(false, nPercent, "");
                    break;
                // A server that supplies its own file name replaces the stored FileName of the
                // download whose ID is in wParam.
                case MediaManagerCoreWrapper.WM_NEWFILENAME: // 服务器提供的文件名
                    // The native call writes the name into this 256-character buffer.
                    StringBuilder sbFileName = new StringBuilder(256);
                    if (!MediaManagerCoreWrapper.GetDefaultFileNameFromServer(wParam.ToInt32(), sbFileName))
                    {
                        break;
                    }
                    m_MediaManagerDatabase.SetDownloadStatus(wParam.ToInt32(), "FileName", sbFileName.ToString());
                    break;
                case MediaManagerCoreWrapper.WM_THREADSTOP:
                    break;
                // Unlisted messages are marked unhandled so WPF processes them normally.
                default:
                    handled = false;
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Converts the downloaded RSS list in the temp file into the MediaSet file at the
        /// destination. Each item becomes a MusicFile with ItemType from m_curXMLType. The progress
        /// of entries already in the old file is carried over, and the destination path is
        /// returned.
        /// </summary>
        private string TransformNetMusicDatabase()
        {
            string strTempPath = m_strTempDLXMLFilePath;
            string strDesPath = m_strCurDLXMLFilePath;
            string strItemType = m_curXMLType.ToString();
            XmlDocument newDoc = new XmlDocument();
            XmlProcessingInstruction declaration = newDoc.CreateProcessingInstruction("xml", "version='1.0'");
            newDoc.AppendChild(declaration);
            XmlElement xmMediaSet = newDoc.CreateElement("MediaSet");
            newDoc.AppendChild(xmMediaSet);
            XmlDocument rssDoc = new XmlDocument();
            // With no resolver, external DTDs and entities in the feed are not fetched.
            rssDoc.XmlResolver = null;
            // A file that fails to load, such as a cut-off download, leaves the destination as it
            // was, so the items listed before are kept.
            try
            {
                rssDoc.Load(strTempPath);
            }
            catch (Exception)
            {
                return strDesPath;
            }
            // Items are read under either an "rss" or an "RSS" root.
            XmlNodeList items = rssDoc.SelectNodes("/rss/channel/item|/RSS/channel/item");
            // Only a podcast feed (type 0) saves the channel title for its list file.
            if (strItemType == "0")
            {
                XmlElement xmTitle = rssDoc.SelectSingleNode("/rss/channel/title") as XmlElement;
                if (xmTitle != null)
                {
                    string strTitle = xmTitle.InnerText;
                    m_MediaManagerDatabase.SetPodcastTitle(strDesPath, strTitle);
                }
            }
            foreach (XmlNode item in items)
            {
                // Every item's ItemType is the same: 1 for a store, 0 for a podcast.
                XmlElement xmMusicFile = newDoc.CreateElement("MusicFile");
                xmMusicFile.SetAttribute("ItemType", strItemType);
                foreach (XmlNode child in item.ChildNodes)
                {
                    XmlElement xmChild = child as XmlElement;
                    string strText = xmChild.InnerText;
                    switch (xmChild.Name)
                    {
                        // A title also resets Progress, Visible and Destination, so a new entry
                        // starts undownloaded.
                        case "title":
                            xmMusicFile.SetAttribute("SongTitle", strText);
                            xmMusicFile.SetAttribute("Progress", "0");
                            xmMusicFile.SetAttribute("Visible", "false");
                            xmMusicFile.SetAttribute("Destination", "");
                            break;
                        case "author":
                            xmMusicFile.SetAttribute("Artist", strText);
                            break;
                        case "guid":
                            // Store downloads run under this ID, and a refresh keeps progress by it.
                            xmMusicFile.SetAttribute("ID", strText);
                            break;
                        // Only store lists take a file name from the category; podcasts derive
                        // theirs from the URL.
                        case "category":
                            if (strItemType == "1")
                            {
                                xmMusicFile.SetAttribute("FileName", strText);
                            }
                            break;
                        // The enclosure type is stored in the Price attribute. The length loses
                        // its " byte" suffix, so "3145728 byte" becomes "3145728".
                        case "enclosure":
                            string strType = xmChild.GetAttribute("type");
                            // The length is kept as text; no number is parsed from it here.
                            string strLength = xmChild.GetAttribute("length").Replace(" byte", "");
                            string strUrl = xmChild.GetAttribute("url");
                            xmMusicFile.SetAttribute("Price", strType);
                            xmMusicFile.SetAttribute("Length", strLength);
                            xmMusicFile.SetAttribute("URL", strUrl);
                            break;
                    }
                }
                // Entries without a FileName get one from GetFileName.
                if (string.IsNullOrEmpty(xmMusicFile.GetAttribute("FileName")))
                {
                    string strFileName = GetFileName(xmMusicFile);
                    xmMusicFile.SetAttribute("FileName", strFileName);
                }
                xmMediaSet.AppendChild(xmMusicFile);
            }
            // An existing list is merged in, so downloads recorded before survive a refresh.
            if (File.Exists(strDesPath))
            {
                CombineWithOldFile(newDoc, strDesPath);
            }
            newDoc.Save(strDesPath);
            return strDesPath;
        }

        /// <summary>
        /// Derives a file name for an entry that has none. A podcast uses the last URL segment
        /// without its query, so ".../ep1.mp3?x=1" gives "ep1.mp3". It falls back to the title with
        /// reserved characters replaced. Any other item type gets "UnknowFileName_" with a new
        /// GUID.
        /// </summary>
        private string GetFileName(XmlElement xmFile)
        {
            string strItemType = xmFile.GetAttribute("ItemType");
            if (strItemType == "0")
            {
                string strUrl = xmFile.GetAttribute("URL");
                string strFileName = "";
                // A URL without any '/' gives an empty name and falls through to the title.
                int nSlash = strUrl.LastIndexOf('/');
                if (nSlash != -1)
                {
                    strFileName = strUrl.Substring(nSlash + 1);
                    int nQuery = strFileName.IndexOf('?');
                    if (nQuery != -1)
                    {
                        strFileName = strFileName.Substring(0, nQuery);
                    }
                }
                // The title fallback replaces the nine characters that Windows file names cannot
                // contain with '-'.
                if (string.IsNullOrEmpty(strFileName))
                {
                    strFileName = xmFile.GetAttribute("SongTitle");
                    strFileName = strFileName.Replace('\\', '-');
                    strFileName = strFileName.Replace('/', '-');
                    strFileName = strFileName.Replace(':', '-');
                    strFileName = strFileName.Replace('*', '-');
                    strFileName = strFileName.Replace('?', '-');
                    strFileName = strFileName.Replace('"', '-');
                    strFileName = strFileName.Replace('<', '-');
                    strFileName = strFileName.Replace('>', '-');
                    strFileName = strFileName.Replace('|', '-');
                }
                return strFileName;
            }
            // A new GUID is generated on every call, so the name differs each time an entry is
            // converted.
            return "UnknowFileName_" + Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Copies Destination and Progress from matching entries of the existing file into the new
        /// document. Entries are matched by ID, or by URL when there is no ID.
        /// </summary>
        private void CombineWithOldFile(XmlDocument newdoc, string DesPath)
        {
            XmlDocument oldDoc = new XmlDocument();
            // The old file is loaded completely before the new entries are matched against it.
            oldDoc.Load(DesPath);
            XmlElement xmRoot = newdoc.DocumentElement;
            if (xmRoot == null)
            {
                return;
            }
            foreach (XmlNode node in xmRoot.ChildNodes)
            {
                XmlElement xmNew = node as XmlElement;
                string strID = xmNew.GetAttribute("ID");
                // The ID is quoted with single quotes in the XPath, while the URL form below uses
                // double quotes.
                string strXPath = string.Format("//MediaSet/MusicFile[@ID='{0}']", strID);
                // An item whose feed gives no guid has no ID; it is matched by its URL, as its
                // finished podcast download is.
                if (string.IsNullOrEmpty(strID))
                {
                    strXPath = string.Format("//MediaSet/MusicFile[@URL=\"{0}\"]", xmNew.GetAttribute("URL"));
                }
                XmlElement xmOld = oldDoc.SelectSingleNode(strXPath) as XmlElement;
                // Destination and Progress are taken over only from an old entry with the same ID
                // (or URL) that had a destination.
                if (xmOld != null)
                {
                    string strDestination = xmOld.GetAttribute("Destination");
                    string strProgress = xmOld.GetAttribute("Progress");
                    if (!string.IsNullOrEmpty(strDestination))
                    {
                        xmNew.SetAttribute("Destination", strDestination);
                        xmNew.SetAttribute("Progress", strProgress);
                    }
                }
            }
        }

        /// <summary>
        /// Creates an element with the given text content and appends it to the parent when one is
        /// passed. The element is returned in both cases.
        /// </summary>
        private XmlElement CreateSimpleXmlElement(XmlDocument doc, ref XmlElement xmParent, string strName, string strValue)
        {
            XmlElement xmElement = doc.CreateElement(strName);
            xmElement.InnerText = strValue;
            if (xmParent != null)
            {
                xmParent.AppendChild(xmElement);
            }
            return xmElement;
        }
    }
}
