/*
 * Collects video conversion settings: output type, frame size, quality, zoom mode, audio rate and
 * sync options, an optional clip range, an optional audio file and an output folder. The
 * constructor parses per-type size tables from the owning MainWindow's m_GlobalSetting into
 * stVideoCfg dictionaries and restores the saved choices from the same settings. Changing the type
 * refills the size and audio lists, and changing the size loads the matching entry into
 * m_CurVideoCfg. The quality handler then copies that entry's rates into m_bitrate and
 * m_framerate. OK closes the dialog only after the size, audio file and output folder checks pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Xml;
using System.Windows.Forms;

namespace MediaManager.Dialog
{
    /// <summary>
    /// Interaction logic for VideoCovertDlg.xaml
    /// </summary>
    public partial class VideoCovertDlg : Window
    {
        /// <summary>
        /// video config
        /// </summary>
        public struct stVideoCfg
        {
            /// <summary>
            /// One size entry: frame dimensions plus a low, middle and high frame rate and bit
            /// rate, one pair per quality level. Any field VideoCfgStr2Struct does not reach stays
            /// 0.
            /// </summary>
            public Int32 Width;
            public Int32 Height;
            public Int32 LowFrameRate;
            public Int32 MidFrameRate;
            public Int32 HiFrameRate;
            public UInt32 LowBitRate;
            public UInt32 MidBitRate;
            public UInt32 HiBitRate;
        }
        /// <summary>
        /// Entry for the selected size, set by OncomboBoxClipVideoSize_SelChanged and read by the
        /// quality handler.
        /// </summary>
        public stVideoCfg m_CurVideoCfg;
        /// <summary>
        /// Size tables keyed 0, 1, 2… in the order their entries appear in the setting string, as
        /// InitialDic builds them. AVI has a small table (dicAVIS) and a large one (dicAVIL), shown
        /// together in one list with the small sizes first.
        /// </summary>
        Dictionary<Int32, stVideoCfg> dicAMV = new Dictionary<Int32, stVideoCfg>();
        Dictionary<Int32, stVideoCfg> dicAVIS = new Dictionary<Int32, stVideoCfg>();
        Dictionary<Int32, stVideoCfg> dicAVIL = new Dictionary<Int32, stVideoCfg>();
        Dictionary<Int32, stVideoCfg> dicWMV = new Dictionary<Int32, stVideoCfg>();
        Dictionary<Int32, stVideoCfg> dicRMVB = new Dictionary<Int32, stVideoCfg>();
        /// <summary>
        /// True while OncomboBoxClipVideoType_SelChanged rebuilds the lists, so the size handler
        /// leaves the audio list for the type handler to fill.
        /// </summary>
        private Boolean isUpdatingVideoType = false;
        /// <summary>
        /// Rates for the chosen size and quality. The constructor may preload saved values, and
        /// each size or quality change overwrites them from m_CurVideoCfg.
        /// </summary>
        public UInt32 m_bitrate = 0;
        public UInt32 m_framerate = 0;
        /// <summary>
        /// Parses one entry of the form "W X H(lowFps;midFps;hiFps;lowBps;midBps;hiBps)" into
        /// stCfg. Every field is zeroed first, and each value is read up to its delimiter. When a
        /// delimiter is missing, parsing stops, the remaining fields stay 0 and true is still
        /// returned. Example: "320 X 240(10;15;20;100;200;300)" gives 320 by 240, frame rates
        /// 10/15/20 and bit rates 100/200/300. A non-numeric field throws from Parse.
        /// </summary>
        bool VideoCfgStr2Struct(string strCfg, ref stVideoCfg stCfg)
        {
            stCfg.Width = 0;
            stCfg.Height = 0;
            stCfg.LowFrameRate = 0;
            stCfg.MidFrameRate = 0;
            stCfg.HiFrameRate = 0;
            stCfg.LowBitRate = 0;
            stCfg.MidBitRate = 0;
            stCfg.HiBitRate = 0;
            strCfg = strCfg.Trim();
            string strTemp;

            int PosEnd = -1;
            // width
            PosEnd = strCfg.IndexOf('X');
            if (PosEnd == -1)
                return true;
            strTemp = strCfg.Substring(0, PosEnd);
            stCfg.Width = Int32.Parse(strTemp);
            // Height
            strCfg = strCfg.Substring(PosEnd + 1);
            PosEnd = strCfg.IndexOf('(');
            if (PosEnd == -1)
                return true;
            strTemp = strCfg.Substring(0, PosEnd);
            stCfg.Height = Int32.Parse(strTemp);

            // FrameRate
            strCfg = strCfg.Substring(PosEnd + 1);
            PosEnd = strCfg.IndexOf(';');
            if (PosEnd == -1)
                return true;
            strTemp = strCfg.Substring(0, PosEnd);
            stCfg.LowFrameRate = Int32.Parse(strTemp);
            strCfg = strCfg.Substring(PosEnd + 1);
            PosEnd = strCfg.IndexOf(';');
            if (PosEnd == -1)
                return true;
            strTemp = strCfg.Substring(0, PosEnd);
            stCfg.MidFrameRate = Int32.Parse(strTemp);

            strCfg = strCfg.Substring(PosEnd + 1);
            PosEnd = strCfg.IndexOf(';');
            // The high frame rate may close the list. With no ';' after it, it is read up to ')'
            // and all bit rates stay 0, so "320 X 240(10;15;20)" has no bit rates.
            if (PosEnd == -1)
            {
                PosEnd = strCfg.IndexOf(')');
                if (PosEnd == -1)
                    return true;
                strTemp = strCfg.Substring(0, PosEnd);
                stCfg.HiFrameRate = Int32.Parse(strTemp);
                return true;
            }
            strTemp = strCfg.Substring(0, PosEnd);
            stCfg.HiFrameRate = Int32.Parse(strTemp);
            strCfg = strCfg.Substring(PosEnd + 1);
            // bitrate
            PosEnd = strCfg.IndexOf(';');
            if (PosEnd == -1)
                return true;
            strTemp = strCfg.Substring(0, PosEnd);
            stCfg.LowBitRate = UInt32.Parse(strTemp);
            strCfg = strCfg.Substring(PosEnd + 1);
            PosEnd = strCfg.IndexOf(';');
            if (PosEnd == -1)
                return true;
            strTemp = strCfg.Substring(0, PosEnd);
            stCfg.MidBitRate = UInt32.Parse(strTemp);
            strCfg = strCfg.Substring(PosEnd + 1);

            PosEnd = strCfg.IndexOf(';');
            if (PosEnd == -1)
            {
                PosEnd = strCfg.IndexOf(')');
                if (PosEnd == -1)
                    return true;
                strTemp = strCfg.Substring(0, PosEnd);
                stCfg.HiBitRate = UInt32.Parse(strTemp);
                return true;
            }
            strTemp = strCfg.Substring(0, PosEnd);
            stCfg.HiBitRate = UInt32.Parse(strTemp);
            strCfg = strCfg.Substring(PosEnd + 1);

            return true;
        }
        /// <summary>
        /// wParent must be a MainWindow, because its m_GlobalSetting supplies every table and saved
        /// choice. The language file is applied only if it exists.
        /// </summary>
        public VideoCovertDlg(Window wParent,string strLanguageIni)
        {
            InitializeComponent();
            this.Owner = wParent;
            this.Icon = wParent.Icon;
            if (System.IO.File.Exists(strLanguageIni))
            {
                Locale(wParent, strLanguageIni);
            }

            MainWindow mainWin = Owner as MainWindow;

            // Each size setting is a comma-separated list of entries for VideoCfgStr2Struct. A
            // missing key leaves that table empty, and that type then offers no sizes.
            if (mainWin.m_GlobalSetting.ContainsKey("vcAMVSize"))
            {
                InitialDic(ref dicAMV, mainWin.m_GlobalSetting["vcAMVSize"]);
            }
            if (mainWin.m_GlobalSetting.ContainsKey("vcRMVBSize"))
            {
                InitialDic(ref dicRMVB, mainWin.m_GlobalSetting["vcRMVBSize"]);
            }
            if (mainWin.m_GlobalSetting.ContainsKey("vcWMVSize"))
            {
                InitialDic(ref dicWMV, mainWin.m_GlobalSetting["vcWMVSize"]);
            }
            if (mainWin.m_GlobalSetting.ContainsKey("vcAVISizeL"))
            {
                InitialDic(ref dicAVIL, mainWin.m_GlobalSetting["vcAVISizeL"]);
            }
            if (mainWin.m_GlobalSetting.ContainsKey("vcAVISizeS"))
            {
                InitialDic(ref dicAVIS, mainWin.m_GlobalSetting["vcAVISizeS"]);
            }

            // The handlers compare SelectedValue against these four strings. Any value other than
            // AVI, AMV or WMV is handled as RMVB.
            comboBoxClipVideoType.Items.Add("AMV");
            comboBoxClipVideoType.Items.Add("AVI");
            comboBoxClipVideoType.Items.Add("RMVB");
            comboBoxClipVideoType.Items.Add("WMV");
            
            comboBoxClipVideoType.SelectedIndex = 0;
            string strTemp = "";
            if (mainWin.m_GlobalSetting.ContainsKey("vcVType"))
            {
                strTemp = mainWin.m_GlobalSetting["vcVType"];
                // vcVType holds the numeric CConvCtrl.StreamType value. Any value that matches
                // none of AMV, RMVB or WMV selects AVI.
                if(strTemp == ((int)CConvCtrl.StreamType.ST_AMV).ToString())
                {
                    comboBoxClipVideoType.Text = "AMV";
                }
                else if(strTemp == ((int)CConvCtrl.StreamType.ST_RMVB).ToString())
                {
                    comboBoxClipVideoType.Text = "RMVB";
                }
                else if(strTemp == ((int)CConvCtrl.StreamType.ST_WMV).ToString())
                {
                    comboBoxClipVideoType.Text = "WMV";
                }
                else
                {
                    comboBoxClipVideoType.Text = "AVI";
                }
            }
            comboBoxClipVideoSize.SelectedIndex = 0;
            if (mainWin.m_GlobalSetting.ContainsKey("vcVwidth")
                && mainWin.m_GlobalSetting.ContainsKey("vcVheight"))
            {
                // The saved size is rebuilt in the same "W X H" form the type handler gives list
                // items. If it matches no item, SelectedItem is null and the first size is chosen
                // instead.
                strTemp = mainWin.m_GlobalSetting["vcVwidth"];
                strTemp += " X ";
                strTemp += mainWin.m_GlobalSetting["vcVheight"];
                comboBoxClipVideoSize.Text = strTemp;
                if (comboBoxClipVideoSize.SelectedItem == null)
                    comboBoxClipVideoSize.SelectedIndex = 0;
            }
            
            comboBoxClipVideoConvert.SelectedIndex = 0;
            if (mainWin.m_GlobalSetting.ContainsKey("vcZoommode"))
            {
                strTemp = mainWin.m_GlobalSetting["vcZoommode"];
                // Only "0" changes the zoom choice, to Normal. Any other value keeps the first
                // item.
                if(strTemp == "0")
                    comboBoxClipVideoConvert.Text = "Normal";
            }
            comboBoxClipVideoQuality.SelectedIndex = 0;
            if (mainWin.m_GlobalSetting.ContainsKey("vcImagequality"))
            {
                strTemp = mainWin.m_GlobalSetting["vcImagequality"];
                // "0" means High, "1" means Middle, and any other value means Low.
                if(strTemp == "0")
                {
                    comboBoxClipVideoQuality.Text = "High";
                }
                else  if(strTemp == "1")
                {
                    comboBoxClipVideoQuality.Text = "Middle";
                }
                else
                {
                    comboBoxClipVideoQuality.Text = "Low";
                }
            }
            
            chkVideoSync.IsChecked = false; 
            if (mainWin.m_GlobalSetting.ContainsKey("vcInsertpic"))
            {
                strTemp = mainWin.m_GlobalSetting["vcInsertpic"];
                // Any value other than "0" ticks the box. The same rule applies to vcInsertwave
                // below.
                if (strTemp == "0")
                {
                    chkVideoSync.IsChecked = false; 
                }
                else 
                {
                    chkVideoSync.IsChecked = true;                
                }
            }

            comboBoxAudioBitRate.SelectedIndex = 0;
            if (mainWin.m_GlobalSetting.ContainsKey("vcAbps"))
            {
                strTemp = mainWin.m_GlobalSetting["vcAbps"];
                comboBoxAudioBitRate.Text = strTemp;
            }
            chkBoxAudioSync.IsChecked = false;
            if (mainWin.m_GlobalSetting.ContainsKey("vcInsertwave"))
            {
                strTemp = mainWin.m_GlobalSetting["vcInsertwave"];
                if (strTemp == "0")
                {
                    chkBoxAudioSync.IsChecked = false; 
                }
                else 
                {
                    chkBoxAudioSync.IsChecked = true;
                }
            }

            // Used when vcObjpath is absent. OK creates the folder if it does not exist.
            textBoxFileOutputDir.Text = @"d:\";
            if (mainWin.m_GlobalSetting.ContainsKey("vcObjpath"))
            {
                strTemp = mainWin.m_GlobalSetting["vcObjpath"];
                textBoxFileOutputDir.Text = strTemp;
            }
            // These are read after every selection above, so when the constructor returns
            // m_bitrate and m_framerate hold the saved values until a size or quality change.
            // UInt32.Parse throws on a non-numeric setting.
            if (mainWin.m_GlobalSetting.ContainsKey("vcVBitrate"))
            {
                strTemp = mainWin.m_GlobalSetting["vcVBitrate"];
                m_bitrate = UInt32.Parse(strTemp);
            }
            if (mainWin.m_GlobalSetting.ContainsKey("vcVFramerate"))
            {
                strTemp = mainWin.m_GlobalSetting["vcVFramerate"];
                m_framerate = UInt32.Parse(strTemp);
            }
        }

        /// <summary>
        /// Every size item contains spaces ("W X H"). A named audio file must exist, and the output
        /// folder must be non-empty and either exist or be creatable. Each failure shows a message
        /// and leaves the dialog open.
        /// </summary>
        void OnVideoCovertDlgOK_Click(object sender, EventArgs e)
        {
            // A type with no size table leaves the size list empty, and there is nothing to
            // convert to.
            if (comboBoxClipVideoSize.Text.IndexOf(" ") == -1)
            {
                System.Windows.MessageBox.Show("Video size can not be empty.");
                return;
            }
            string strTemp = textBoxAudioFile.Text;
            if (strTemp != "")
            {
                if (!FileEx.Exists(strTemp))
                {
                    System.Windows.MessageBox.Show("Audio file is not exists , select again.");
                    return;
                }
            }

            strTemp = textBoxFileOutputDir.Text;
            if (strTemp == "")
            {
                System.Windows.MessageBox.Show("Output folder can not be empty.");
                return;
            }
            // CreateDirectory also creates missing parent folders. Any exception, such as one from
            // an illegal path, is reported as an invalid folder name.
            if (!System.IO.Directory.Exists(strTemp))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(strTemp);
                }
                catch
                {
                    System.Windows.MessageBox.Show("Invalid folder name");
                    return;
                }
            }
            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller.
            this.DialogResult = true;
        }

        void OnVideoCovertDlgCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = false;
        }

        void OnVideoClip_Click(object sender, EventArgs e)
        {
            // The six start and end hour, minute and second boxes can be used only while the clip
            // box is ticked.
            bool bChecked = VideoClip.IsChecked.Value;
            if(bChecked)
            {
                textBoxClipStartH.IsEnabled = true;
                textBoxClipStartM.IsEnabled = true;
                textBoxClipStartS.IsEnabled = true;
                textBoxClipEndH.IsEnabled = true;
                textBoxClipEndM.IsEnabled = true;
                textBoxClipEndS.IsEnabled = true;
            }
            else
            {
                textBoxClipStartH.IsEnabled = false;
                textBoxClipStartM.IsEnabled = false;
                textBoxClipStartS.IsEnabled = false;
                textBoxClipEndH.IsEnabled = false;
                textBoxClipEndM.IsEnabled = false;
                textBoxClipEndS.IsEnabled = false;
            }
        }

        /// <summary>
        /// Applies the language file's entries for the window with ID VideoConvertDlg through the
        /// main window's helpers: variables first, then resources, then the title.
        /// </summary>
        void Locale(Window wParent,string strLanguageIni)
        {
            MainWindow mainWin = wParent as MainWindow;

            XmlDocument doc = new XmlDocument(); 
            doc.Load(strLanguageIni);

            XmlNodeList nodes = doc.SelectNodes("/LanguageSetting/Window[@ID=\"VideoConvertDlg\"]/Variable");
            foreach (XmlNode node in nodes)
            {
                mainWin.LocaleVariableNode(this, node, null);
            }
            nodes = doc.SelectNodes("/LanguageSetting/Window[@ID=\"VideoConvertDlg\"]/Resource");
            foreach (XmlNode node in nodes)
            {
                mainWin.LocaleResource(this, node, null);
            }
            {
                XmlNode node = doc.SelectSingleNode("/LanguageSetting/Window[@ID=\"VideoConvertDlg\"]");
                // GetAttribute returns an empty string when Title is absent, and the parent's
                // title is then used.
                Title =  ((XmlElement)node).GetAttribute("Title");
                if (string.IsNullOrEmpty(Title))
                    Title = wParent.Title;
            }
        }

        /// <summary>
        /// Returns the chosen folder with a trailing backslash added, or an empty string on cancel.
        /// </summary>
        string SelectFolder()
        {
            System.Windows.Forms.FolderBrowserDialog fbDlg = new System.Windows.Forms.FolderBrowserDialog();
            fbDlg.RootFolder = System.Environment.SpecialFolder.MyComputer;
            if (fbDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return fbDlg.SelectedPath + "\\";
            }
            return "";
        }
        void OnbtnAudioOpenFile_Click(object sender, EventArgs e)
        {
            string strFilter = "WAV files (*.WAV)|*.WAV|All files (*.*)|*.*||";
            string strInitialDir = "";
            System.Windows.Forms.OpenFileDialog fileDlg = new System.Windows.Forms.OpenFileDialog();
            fileDlg.Multiselect = false;
            fileDlg.InitialDirectory = strInitialDir;
            fileDlg.Filter = strFilter;
            if (fileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (File.Exists(fileDlg.FileName))
                    textBoxAudioFile.Text = fileDlg.FileName;
            }
        }
        void OnbtnFileOutputOpenDir_Click(object sender, EventArgs e)
        {
            // An empty result means the browser was cancelled, and the current folder text is
            // kept.
            string strFolderPath = SelectFolder();
            if (!string.IsNullOrEmpty(strFolderPath))
            {
                textBoxFileOutputDir.Text = strFolderPath;
            }
        }
        /// <summary>
        /// Maps the selected size position to a table entry. For AVI, a position below
        /// dicAVIS.Count indexes dicAVIS directly, and any later position indexes dicAVIL after
        /// that count is subtracted. With 3 small sizes, position 4 is dicAVIL key 1. Other types
        /// index their own table directly.
        /// </summary>
        void OncomboBoxClipVideoSize_SelChanged(object sender, EventArgs e)
        {
            string strVideoType = comboBoxClipVideoType.SelectedValue.ToString();
            Dictionary<Int32, stVideoCfg> dic = null;
            int selectedIndex = comboBoxClipVideoSize.SelectedIndex;
            int index;

            if (strVideoType == "AVI")
            {
                int nSmallCount = dicAVIS.Count;
                if (selectedIndex > nSmallCount - 1)
                {
                    dic = dicAVIL;
                    index = selectedIndex - nSmallCount;
                }
                else
                {
                    dic = dicAVIS;
                    index = selectedIndex;
                }
            }
            else
            {
                if (strVideoType == "AMV")
                {
                    dic = dicAMV;
                }
                else if (strVideoType == "WMV")
                {
                    dic = dicWMV;
                }
                else
                {
                    dic = dicRMVB;
                }
                index = selectedIndex;
            }
            // A position with no entry, such as -1 while the list is cleared, leaves m_CurVideoCfg
            // unchanged.
            if (dic.ContainsKey(index))
            {
                m_CurVideoCfg = dic[index];
            }
            if (strVideoType == "AVI")
            {
                // Small and large AVI sizes have separate audio rate settings, so the audio list
                // is reloaded to match. A type change is skipped here because it fills the list
                // itself.
                if (!isUpdatingVideoType)
                {
                    string strAudioSampleRate = "";
                    string strSampleRateTemp = "";
                    int posSplit = 0;
                    MainWindow mainWin = Owner as MainWindow;
                    int nSmallCount = dicAVIS.Count;

                    if (selectedIndex > nSmallCount - 1)
                    {
                        if (mainWin.m_GlobalSetting.ContainsKey("vcAVILAudioSampleRate"))
                        {
                            strAudioSampleRate = mainWin.m_GlobalSetting["vcAVILAudioSampleRate"];
                        }
                    }
                    else
                    {
                        if (mainWin.m_GlobalSetting.ContainsKey("vcAVISAudioSampleRate"))
                        {
                            strAudioSampleRate = mainWin.m_GlobalSetting["vcAVISAudioSampleRate"];
                        }
                    }
                    // With no rate setting the audio list is kept, and the rates still follow
                    // the new size.
                    if (strAudioSampleRate == "")
                    {
                        OncomboBoxClipVideoQuality_SelChanged(sender, e);
                        return;
                    }
                    // Empty pieces are skipped, each rate is trimmed and the first is selected.
                    // For example, "32, 48," gives the items 32 and 48.
                    comboBoxAudioBitRate.Items.Clear();
                    posSplit = strAudioSampleRate.IndexOf(',');
                    while (posSplit != -1)
                    {
                        strSampleRateTemp = strAudioSampleRate.Substring(0, posSplit);
                        if (!string.IsNullOrEmpty(strSampleRateTemp))
                            comboBoxAudioBitRate.Items.Add(strSampleRateTemp.Trim());
                        strAudioSampleRate = strAudioSampleRate.Substring(posSplit + 1);
                        posSplit = strAudioSampleRate.IndexOf(',');
                    }
                    strSampleRateTemp = strAudioSampleRate;
                    if (!string.IsNullOrEmpty(strSampleRateTemp))
                        comboBoxAudioBitRate.Items.Add(strSampleRateTemp.Trim());
                    comboBoxAudioBitRate.SelectedIndex = 0;
                }
            }
            // Runs on every size change so the rates follow the new entry.
            OncomboBoxClipVideoQuality_SelChanged(sender, e);
        }
        /// <summary>
        /// Copies the current entry's rates for the chosen quality. Position 0 is high, 2 is low,
        /// and any other position, including -1, is middle. Frame rates are cast from Int32 to
        /// uint.
        /// </summary>
        void OncomboBoxClipVideoQuality_SelChanged(object sender, EventArgs e)
        {
            int selectedIndex = comboBoxClipVideoQuality.SelectedIndex;
            if (selectedIndex == 0)//high
            {
                m_bitrate = m_CurVideoCfg.HiBitRate;
                m_framerate = (uint)m_CurVideoCfg.HiFrameRate;
            }
            else if (selectedIndex == 2)//low
            {
                m_bitrate = m_CurVideoCfg.LowBitRate;
                m_framerate = (uint)m_CurVideoCfg.LowFrameRate;
            }
            else  //middle
            {
                m_bitrate = m_CurVideoCfg.MidBitRate;
                m_framerate = (uint)m_CurVideoCfg.MidFrameRate;
            }
        }
        /// <summary>
        /// Rebuilds the size and audio lists for the selected type and selects the first item of
        /// each. It does nothing without a MainWindow owner. isUpdatingVideoType stays true
        /// throughout, so the size handler does not reload the audio list in the meantime.
        /// </summary>
        void OncomboBoxClipVideoType_SelChanged(object sender, EventArgs e)
        {
            string strVideoType = comboBoxClipVideoType.SelectedValue.ToString();
            string strAudioSampleRate = "";
            string strSampleRateTemp = "";

            stVideoCfg stCfg;
            MainWindow mainWin = Owner as MainWindow;
            if (mainWin == null)
                return;
            isUpdatingVideoType = true;
            comboBoxClipVideoSize.Items.Clear();
            comboBoxAudioBitRate.Items.Clear();
            Dictionary<Int32, stVideoCfg> dic = null;
            if (strVideoType == "AVI")
            {
                dic = dicAVIS;
                // Keys are read from 0 until the first missing one. InitialDic assigns keys
                // without gaps, so every entry is listed. The small sizes come first, which the
                // size handler's index split relies on.
                for (int i = 0; dic.ContainsKey(i); i++)
                {
                    stCfg = dic[i];
                    comboBoxClipVideoSize.Items.Add(string.Format("{0} X {1}", stCfg.Width, stCfg.Height));
                }

                dic = dicAVIL;
                for (int i = 0; dic.ContainsKey(i); i++)
                {
                    stCfg = dic[i];
                    comboBoxClipVideoSize.Items.Add(string.Format("{0} X {1}", stCfg.Width, stCfg.Height));
                }
                // Position 0 is the first small size, so the audio list starts with the small-size
                // rates. The size handler swaps them when a large size is chosen.
                if (mainWin.m_GlobalSetting.ContainsKey("vcAVISAudioSampleRate"))
                {
                    strAudioSampleRate = mainWin.m_GlobalSetting["vcAVISAudioSampleRate"];
                }
            }
            else
            {
                if (strVideoType == "AMV")
                {
                    dic = dicAMV;
                    if (mainWin.m_GlobalSetting.ContainsKey("vcAMVAudioSampleRate"))
                    {
                        strAudioSampleRate = mainWin.m_GlobalSetting["vcAMVAudioSampleRate"];
                    }

                }
                else if (strVideoType == "WMV")
                {
                    dic = dicWMV;
                    if (mainWin.m_GlobalSetting.ContainsKey("vcWMVAudioSampleRate"))
                    {
                        strAudioSampleRate = mainWin.m_GlobalSetting["vcWMVAudioSampleRate"];
                    }
                }
                else //RMVB
                {
                    dic = dicRMVB;
                    if (mainWin.m_GlobalSetting.ContainsKey("vcRMVBAudioSampleRate"))
                    {
                        strAudioSampleRate = mainWin.m_GlobalSetting["vcRMVBAudioSampleRate"];
                    }
                }
                for (int i = 0; dic.ContainsKey(i); i++)
                {
                    stCfg = dic[i];
                    comboBoxClipVideoSize.Items.Add(string.Format("{0} X {1}", stCfg.Width, stCfg.Height));
                }
            }
            // This runs before the flag is cleared at the end, so any size change it raises leaves
            // the audio list built below intact.
            comboBoxClipVideoSize.SelectedIndex = 0;
            //audio rate
            int posSplit = strAudioSampleRate.IndexOf(',');
            while (posSplit != -1)
            {
                strSampleRateTemp = strAudioSampleRate.Substring(0, posSplit);
                if (!string.IsNullOrEmpty(strSampleRateTemp))
                    comboBoxAudioBitRate.Items.Add(strSampleRateTemp.Trim());
                strAudioSampleRate = strAudioSampleRate.Substring(posSplit + 1);
                posSplit = strAudioSampleRate.IndexOf(',');
            }
            strSampleRateTemp = strAudioSampleRate;
            if (!string.IsNullOrEmpty(strSampleRateTemp))
                comboBoxAudioBitRate.Items.Add(strSampleRateTemp.Trim());
            comboBoxAudioBitRate.SelectedIndex = 0;

            isUpdatingVideoType = false;
        }
        /// <summary>
        /// Rebuilds dic from a comma-separated list, storing each non-empty entry under the next
        /// key from 0. Empty pieces use no key, so "A,,B" gives keys 0 and 1. stCfg can be reused
        /// because VideoCfgStr2Struct zeroes every field first and storing a struct copies it.
        /// </summary>
        private void InitialDic(ref Dictionary<Int32, stVideoCfg> dic, String sCfgStr)
        {
            dic.Clear();
            String str;
            stVideoCfg stCfg = new stVideoCfg();
            int posSplit = sCfgStr.IndexOf(',');
            int index = 0;
            while (posSplit != -1)
            {
                str = sCfgStr.Substring(0, posSplit);
                if (!string.IsNullOrEmpty(str))
                {
                    VideoCfgStr2Struct(str, ref stCfg);
                    dic[index++] = stCfg;
                }
                sCfgStr = sCfgStr.Substring(posSplit + 1);
                posSplit = sCfgStr.IndexOf(',');
            }
            str = sCfgStr;
            if (!string.IsNullOrEmpty(str))
            {
                VideoCfgStr2Struct(str, ref stCfg);
                dic[index++] = stCfg;
            }
        }
    }
}
