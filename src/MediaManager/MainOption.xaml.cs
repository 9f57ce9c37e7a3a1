/*
 * An options dialog that loads video conversion and podcast settings from the owner MainWindow's
 * m_GlobalSetting string dictionary into its controls, and writes them back when OK is clicked.
 * Size tables for each output type arrive as comma-separated entries, which InitialDic parses
 * through VideoCfgStr2Struct into dictionaries keyed 0, 1, 2 and so on. Choosing a type rebuilds
 * the size and audio rate lists from those tables. Choosing a size stores the matching entry in
 * m_CurVideoCfg, and the quality choice then copies its frame rate and bit rate into m_framerate
 * and m_bitrate. The OK handler stores those two numbers with the control values and creates both
 * output folders if they do not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;

namespace MediaManager
{
    /// <summary>
    /// Interaction logic for MainOption.xaml
    /// </summary>
    public partial class MainOption : Window
    {
        /// <summary>
        /// One entry of a size table: the frame size, plus a frame rate and a bit rate for each of
        /// the low, middle and high quality levels, filled by VideoCfgStr2Struct.
        /// </summary>
        public struct stVideoCfg
        {
            public int Width;
            public int Height;
            public int LowFrameRate;
            public int MidFrameRate;
            public int HiFrameRate;
            //以k为单位
            public uint LowBitRate;
            public uint MidBitRate;
            public uint HiBitRate;
        }
        //当前选中的视频配置
        public stVideoCfg m_CurVideoCfg;

        /// <summary>
        /// Parses one size entry of the form "W X H(lowFR;midFR;hiFR;lowBR;midBR;hiBR)". All fields
        /// are zeroed first, and parsing stops at the first missing delimiter, so a shorter entry
        /// leaves the later fields zero. The result is true on every path, and a field that is not
        /// a number throws from Parse. Example: "640 X 480(15;20;25;300;500;800)" gives 640 and
        /// 480, frame rates 15, 20 and 25, and bit rates 300, 500 and 800.
        /// </summary>
        private bool VideoCfgStr2Struct(string strCfg, ref stVideoCfg stCfg)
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
            // 获取视频宽高

            int nPos = strCfg.IndexOf('X');
            // Only an upper-case X splits width from height. Without one, the whole entry stays
            // zero.
            if (-1 == nPos)
                return true;
            strTemp = strCfg.Substring(0, nPos);
            // Parse accepts the spaces around the number, so "640 " taken from "640 X 480" gives
            // 640.
            stCfg.Width = int.Parse(strTemp);
            strCfg = strCfg.Substring(nPos + 1);

            // Height runs up to the opening parenthesis, which starts the rate list.
            nPos = strCfg.IndexOf('(');
            if (-1 == nPos)
                return true;
            strTemp = strCfg.Substring(0, nPos);
            stCfg.Height = int.Parse(strTemp);
            strCfg = strCfg.Substring(nPos + 1);

            nPos = strCfg.IndexOf(';');
            if (-1 == nPos)
                return true;
            strTemp = strCfg.Substring(0, nPos);
            stCfg.LowFrameRate = int.Parse(strTemp);
            strCfg = strCfg.Substring(nPos + 1);

            nPos = strCfg.IndexOf(';');
            if (-1 == nPos)
                return true;
            strTemp = strCfg.Substring(0, nPos);
            stCfg.MidFrameRate = int.Parse(strTemp);
            strCfg = strCfg.Substring(nPos + 1);

            nPos = strCfg.IndexOf(';');
            // The high frame rate may close the list with ')' when no bit rates follow, as in
            // "25)". All three bit rates then stay zero.
            if (-1 == nPos)
            {
                nPos = strCfg.IndexOf(')');
                if (-1 == nPos)
                    return true;
                strTemp = strCfg.Substring(0, nPos);
                stCfg.HiFrameRate = int.Parse(strTemp);
                return true;
            }
            strTemp = strCfg.Substring(0, nPos);
            stCfg.HiFrameRate = int.Parse(strTemp);
            strCfg = strCfg.Substring(nPos + 1);

            nPos = strCfg.IndexOf(';');
            if (-1 == nPos)
                return true;
            strTemp = strCfg.Substring(0, nPos);
            stCfg.LowBitRate = uint.Parse(strTemp);
            strCfg = strCfg.Substring(nPos + 1);

            nPos = strCfg.IndexOf(';');
            if (-1 == nPos)
                return true;
            strTemp = strCfg.Substring(0, nPos);
            stCfg.MidBitRate = uint.Parse(strTemp);
            strCfg = strCfg.Substring(nPos + 1);

            nPos = strCfg.IndexOf(';');
            // The high bit rate ends at ';' or ')'. Text after it is not read.
            if (-1 == nPos)
            {
                nPos = strCfg.IndexOf(')');
                if (-1 == nPos)
                    return true;
                strTemp = strCfg.Substring(0, nPos);
                stCfg.HiBitRate = uint.Parse(strTemp);
                return true;
            }
            strTemp = strCfg.Substring(0, nPos);
            stCfg.HiBitRate = uint.Parse(strTemp);
            strCfg = strCfg.Substring(nPos + 1);
            return true;
        }
        /// <summary>
        /// Size tables for each output type, keyed by the position of the entry in its setting
        /// string, from 0 with no gaps. The lookups by list index rely on this. AVI uses two
        /// tables, and the size box lists dicAVIS before dicAVIL.
        /// </summary>
        private Dictionary<int, stVideoCfg> dicAMV = new Dictionary<int, stVideoCfg>();
        private Dictionary<int, stVideoCfg> dicAVIS = new Dictionary<int, stVideoCfg>();
        private Dictionary<int, stVideoCfg> dicAVIL = new Dictionary<int, stVideoCfg>();
        private Dictionary<int, stVideoCfg> dicWMV = new Dictionary<int, stVideoCfg>();
        private Dictionary<int, stVideoCfg> dicRMVB = new Dictionary<int, stVideoCfg>();

        //更多码率支持
        public uint m_bitrate;
        /// <summary>
        /// The frame rate, together with m_bitrate, picked for the current size and quality. OK
        /// stores them as vcVFramerate and vcVBitrate.
        /// </summary>
        public uint m_framerate;
        /// <summary>
        /// True while the type handler refills the size and audio lists, so the size handler leaves
        /// the audio list to it.
        /// </summary>
        private bool isUpdatingVideoType;
        /// <summary>
        /// Needs a MainWindow owner, whose m_GlobalSetting is read for every control. A key that is
        /// absent leaves the default set just before it. Language strings are applied only when the
        /// language file exists.
        /// </summary>
        public MainOption(Window wParent, string strLanguageIni)
        {
            InitializeComponent();
            this.Owner = wParent;
            if (File.Exists(strLanguageIni))
            {
                Locale(wParent, strLanguageIni);
            }

            MainWindow pWin = this.Owner as MainWindow;

            string strValue = "";

            // A size table whose key is missing stays empty, so that type offers no sizes.
            if (pWin.m_GlobalSetting.ContainsKey("vcAMVSize"))
                InitialDic(ref dicAMV, pWin.m_GlobalSetting["vcAMVSize"]);

            if (pWin.m_GlobalSetting.ContainsKey("vcRMVBSize"))
                InitialDic(ref dicRMVB, pWin.m_GlobalSetting["vcRMVBSize"]);

            if (pWin.m_GlobalSetting.ContainsKey("vcWMVSize"))
                InitialDic(ref dicWMV, pWin.m_GlobalSetting["vcWMVSize"]);

            if (pWin.m_GlobalSetting.ContainsKey("vcAVISizeL"))
                InitialDic(ref dicAVIL, pWin.m_GlobalSetting["vcAVISizeL"]);

            if (pWin.m_GlobalSetting.ContainsKey("vcAVISizeS"))
                InitialDic(ref dicAVIS, pWin.m_GlobalSetting["vcAVISizeS"]);

            comboBoxClipVideoType.Items.Add("AMV");
            comboBoxClipVideoType.Items.Add("AVI");
            comboBoxClipVideoType.Items.Add("RMVB");
            comboBoxClipVideoType.Items.Add("WMV");
            // The list order AMV, AVI, RMVB, WMV sets the indexes. Index 0 is the default when
            // vcVType is absent.
            comboBoxClipVideoType.SelectedIndex = 0;
            if (pWin.m_GlobalSetting.ContainsKey("vcVType"))
            {
                strValue = pWin.m_GlobalSetting["vcVType"];
                // The stored value is a numeric ConvertVideoType code. Any code other than AMV,
                // RMVB or WMV shows as AVI, which covers the MPEG_4 and H264 codes the OK handler
                // writes for AVI.
                if (strValue == ((int)ConvertVideoType.VideoType_AMV).ToString())
                {
                    comboBoxClipVideoType.Text = "AMV";
                }
                else if (strValue == ((int)ConvertVideoType.VideoType_RMVB).ToString())
                {
                    comboBoxClipVideoType.Text = "RMVB";
                }
                else if (strValue == ((int)ConvertVideoType.VideoType_WMV).ToString())
                {
                    comboBoxClipVideoType.Text = "WMV";
                }
                else
                {
                    comboBoxClipVideoType.Text = "AVI";
                }
            }

            comboBoxClipVideoSize.SelectedIndex = 0;
            // The text is built in the same "W X H" form the type handler uses for list items, so
            // a stored size found in the current list is selected. Otherwise the first size is
            // kept.
            if (pWin.m_GlobalSetting.ContainsKey("vcVwidth")
                && pWin.m_GlobalSetting.ContainsKey("vcVheight"))
            {
                strValue = pWin.m_GlobalSetting["vcVwidth"];
                strValue += " X ";
                strValue += pWin.m_GlobalSetting["vcVheight"];
                comboBoxClipVideoSize.Text = strValue;
                if (comboBoxClipVideoSize.SelectedItem == null)
                    comboBoxClipVideoSize.SelectedIndex = 0;
            }

            comboBoxClipVideoConvert.SelectedIndex = 0;
            if (pWin.m_GlobalSetting.ContainsKey("vcZoommode"))
            {
                strValue = pWin.m_GlobalSetting["vcZoommode"];
                // Only "0" is mapped. Any other value keeps the first entry.
                if (strValue == "0")
                {
                    comboBoxClipVideoConvert.Text = "Normal";
                }
            }

            comboBoxClipVideoQuality.SelectedIndex = 0;
            if (pWin.m_GlobalSetting.ContainsKey("vcImagequality"))
            {
                strValue = pWin.m_GlobalSetting["vcImagequality"];
                // The codes 0, 1 and anything else map to High, Middle and Low, matching the codes
                // OK writes.
                if (strValue == "0")
                {
                    comboBoxClipVideoQuality.Text = "High";
                }
                else if (strValue == "1")
                {
                    comboBoxClipVideoQuality.Text = "Middle";
                }
                else
                {
                    comboBoxClipVideoQuality.Text = "Low";
                }
            }

            chkVideoSync.IsChecked = false;
            if (pWin.m_GlobalSetting.ContainsKey("vcInsertpic"))
            {
                strValue = pWin.m_GlobalSetting["vcInsertpic"];
                // Any value other than "0" checks the box, here and for the audio box below.
                if (strValue == "0")
                {
                    chkVideoSync.IsChecked = false;
                }
                else
                {
                    chkVideoSync.IsChecked = true;
                }
            }
            comboBoxAudioBitRate.SelectedIndex = 0;
            if (pWin.m_GlobalSetting.ContainsKey("vcAbps"))
            {
                strValue = pWin.m_GlobalSetting["vcAbps"];
                comboBoxAudioBitRate.Text = strValue;
            }

            chkBoxAudioSync.IsChecked = false;
            if (pWin.m_GlobalSetting.ContainsKey("vcInsertwave"))
            {
                strValue = pWin.m_GlobalSetting["vcInsertwave"];
                if (strValue == "0")
                {
                    chkBoxAudioSync.IsChecked = false;
                }
                else
                {
                    chkBoxAudioSync.IsChecked = true;
                }
            }

            // The default output folder is under the program folder, and vcObjpath replaces it
            // when present.
            textBoxFileOutputDir.Text = pWin.m_strCurrentExeDir + "\\VideoConvert\\";
            if (pWin.m_GlobalSetting.ContainsKey("vcObjpath"))
            {
                strValue = pWin.m_GlobalSetting["vcObjpath"];
                textBoxFileOutputDir.Text = strValue;
            }

            // A stored rate that is not a number makes uint.Parse throw out of the constructor. If
            // the selection handlers ran while the boxes above were set, the stored values
            // assigned here replace the rates they derived.
            if (pWin.m_GlobalSetting.ContainsKey("vcVBitrate"))
            {
                strValue = pWin.m_GlobalSetting["vcVBitrate"];
                m_bitrate = uint.Parse(strValue);
            }
            if (pWin.m_GlobalSetting.ContainsKey("vcVFramerate"))
            {
                strValue = pWin.m_GlobalSetting["vcVFramerate"];
                m_framerate = uint.Parse(strValue);
            }

            textBoxPodcastDir.Text = pWin.m_strCurrentExeDir + "\\Podcast\\";
            if (pWin.m_GlobalSetting.ContainsKey("podObjpath"))
            {
                strValue = pWin.m_GlobalSetting["podObjpath"];
                textBoxPodcastDir.Text = strValue;
            }
        }

        //主窗口确定按钮
        private void OnMainOptionDlgOK_Click(object sender, RoutedEventArgs e)
        {
            string strValue = "";
            string strTemp = "";
            int nPos = 0;
            bool bChecked=false;
            // Every value is written into the owner's m_GlobalSetting as a string. Nothing is
            // written before the size check below passes, so a refused OK changes no setting.
            MainWindow pWin = this.Owner as MainWindow;

            // A type with no size table leaves the size list empty. Nothing is stored then, and
            // the dialog stays open for another type.
            if (comboBoxClipVideoSize.Text.IndexOf(" ") == -1)
            {
                System.Windows.MessageBox.Show("Video size can not be empty.");
                return;
            }
            strValue = comboBoxClipVideoType.Text;
            if (strValue == "RMVB")
            {
                pWin.m_GlobalSetting["vcVType"] = ((int)ConvertVideoType.VideoType_RMVB).ToString();
            }
            else if (strValue == "AMV")
            {
                pWin.m_GlobalSetting["vcVType"] = ((int)ConvertVideoType.VideoType_AMV).ToString();
            }
            else if (strValue == "WMV")
            {
                pWin.m_GlobalSetting["vcVType"] = ((int)ConvertVideoType.VideoType_WMV).ToString();
            }
            else
            {
                // AVI has no code of its own. A nonzero bit rate from the current size entry
                // stores the MPEG_4 code, and a zero one stores the H264 code. Example: an entry
                // with no bit rates gives zero, and so H264.
                if (m_bitrate != 0)
                {
                    pWin.m_GlobalSetting["vcVType"] = ((int)ConvertVideoType.VideoType_MPEG_4).ToString();
                }
                else
                {
                    pWin.m_GlobalSetting["vcVType"] = ((int)ConvertVideoType.VideoType_H264).ToString();
                }
            }

            strValue = comboBoxClipVideoSize.Text;
            // Width is the text before the first space, and height is the text after the second
            // space. "640 X 480" gives "640" and "480".
            nPos = strValue.IndexOf(" ");
            strTemp = strValue.Substring(0, nPos);
            pWin.m_GlobalSetting["vcVwidth"] = strTemp;
            nPos = strValue.IndexOf(" ", nPos + 1);
            strTemp = strValue.Substring(nPos + 1, strValue.Length - nPos - 1);
            pWin.m_GlobalSetting["vcVheight"] = strTemp;

            strValue = comboBoxClipVideoConvert.Text;
            if (strValue == "Normal")
            {
                pWin.m_GlobalSetting["vcZoommode"] = "0";
            }
            else
            {
                pWin.m_GlobalSetting["vcZoommode"] = "0";
            }

            strValue = comboBoxClipVideoQuality.Text;    
            // High, Middle and any other text store 0, 1 and 2, which the constructor reads back.
            if (strValue == "High")
            {
                pWin.m_GlobalSetting["vcImagequality"] = "0";
            }
            else if (strValue == "Middle")
            {
                pWin.m_GlobalSetting["vcImagequality"] = "1";
            }
            else
            {
                pWin.m_GlobalSetting["vcImagequality"] = "2";
            }

            bChecked = chkVideoSync.IsChecked.Value;
            if (bChecked == true)
            {
                // 1 means checked and 0 unchecked. The constructor treats any value other than "0"
                // as checked.
                pWin.m_GlobalSetting["vcInsertpic"] = "1";
            }
            else
            {
                pWin.m_GlobalSetting["vcInsertpic"] = "0";
            }
            strValue = comboBoxAudioBitRate.Text;
            pWin.m_GlobalSetting["vcAbps"] = strValue;

            bChecked = chkBoxAudioSync.IsChecked.Value;
            if (bChecked == true)
            {
                pWin.m_GlobalSetting["vcInsertwave"] = "1";
            }
            else
            {
                pWin.m_GlobalSetting["vcInsertwave"] = "0";
            }
            
            strValue = textBoxFileOutputDir.Text;
            pWin.m_GlobalSetting["vcObjpath"] = strValue;
            // The folder is created at once, so a path that cannot be created throws here, after
            // the earlier settings are already stored.
            if (!Directory.Exists(strValue))
            {
                Directory.CreateDirectory(strValue);
            }

            // m_bitrate and m_framerate hold whatever the last quality or size change derived, or
            // the stored values if no change happened.
            strValue = m_bitrate.ToString();
            pWin.m_GlobalSetting["vcVBitrate"] = strValue;
            strValue = m_framerate.ToString();
            pWin.m_GlobalSetting["vcVFramerate"] = strValue;

            // Unlike the output folder, the podcast folder is trimmed before it is stored and
            // created.
            strValue = textBoxPodcastDir.Text.Trim();
            pWin.m_GlobalSetting["podObjpath"] = strValue;
            if (!Directory.Exists(strValue))
            {
                Directory.CreateDirectory(strValue);
            }

            // Setting DialogResult closes the window and makes ShowDialog return true. Cancel does
            // the same with false.
            DialogResult = true;
        }

        //主窗口取消按钮
        private void OnMainOptionDlgCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        //获取输出目录
        private void OnbtnPodcastOpenDir_Click(object sender, RoutedEventArgs e)
        {
            // An empty result means the browser was cancelled, and the text box is left as it was.
            string strOutputPath = SelectFolder();
            if (!string.IsNullOrEmpty(strOutputPath))
            {
                textBoxPodcastDir.Text = strOutputPath;
            }
        }

        //获取输出目录
        private void OnbtnFileOutputOpenDir_Click(object sender, RoutedEventArgs e)
        {
            string strOutputPath = SelectFolder();
            if (!string.IsNullOrEmpty(strOutputPath))
            {
                textBoxFileOutputDir.Text = strOutputPath;
            }
        }

        /// <summary>
        /// Shows the folder browser rooted at My Computer. It returns the chosen path with a
        /// trailing backslash, matching the default folders built in the constructor, or an empty
        /// string on cancel.
        /// </summary>
        private string SelectFolder()
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return folderBrowserDialog.SelectedPath + "\\";
            }
            return "";
        }

        private void Locale(Window wParent, string strLanguageIni)
        {
            MainWindow mainWin = wParent as MainWindow;
            XmlDocument pXmlDoc = new XmlDocument();
            // With no resolver, external references in the file are not fetched while loading.
            pXmlDoc.XmlResolver = null;
            pXmlDoc.Load(strLanguageIni);
            XmlNodeList pRootNodeList;

            // Variable and Resource nodes of the MainOptionDlg window are handed to the owner
            // MainWindow, which applies them to this dialog. Variable nodes go first.
            pRootNodeList = pXmlDoc.SelectNodes("/LanguageSetting/Window[@ID=\"MainOptionDlg\"]/Variable");

            foreach (XmlNode pNode in pRootNodeList)
            {
                mainWin.LocaleVariableNode(this, pNode, null);
            }
            pRootNodeList = pXmlDoc.SelectNodes("/LanguageSetting/Window[@ID=\"MainOptionDlg\"]/Resource");
            foreach (XmlNode pNode in pRootNodeList)
            {
                mainWin.LocaleResource(this, pNode, null);
            }

            // 修改标题栏文字
            XmlNode root = pXmlDoc.SelectSingleNode("/LanguageSetting/Window[@ID=\"MainOptionDlg\"]");
            XmlElement xe = root as System.Xml.XmlElement;
            // GetAttribute gives an empty string when Title is missing, so the parent's title is
            // used then.
            this.Title = xe.GetAttribute("Title");
            if (String.IsNullOrEmpty(this.Title))
                this.Title = wParent.Title;
        }

        /// <summary>
        /// Maps the size box's flat index to an entry in the current type's table, stores it in
        /// m_CurVideoCfg, and refreshes m_bitrate and m_framerate through the quality handler. For
        /// AVI it also reloads the audio list from the setting that matches the chosen table,
        /// unless the type handler is running.
        /// </summary>
        private void OncomboBoxClipVideoSize_SelChanged(object sender, RoutedEventArgs e)
        {
            string strType = comboBoxClipVideoType.SelectedValue.ToString();
            Dictionary<int, stVideoCfg> cfgDic = null;
            int nIndex = comboBoxClipVideoSize.SelectedIndex;
            //处理AVI格式
            if ("AVI" == strType)
            {
                // The AVI list holds all dicAVIS entries first. Example: with 3 entries in
                // dicAVIS, index 4 becomes index 1 of dicAVIL.
                int nCount = dicAVIS.Count;
                if (nIndex > nCount - 1)
                {
                    cfgDic = dicAVIL;
                    nIndex = nIndex - nCount;
                }
                else
                {
                    cfgDic = dicAVIS;
                }
            }
            else
            {
                if ("AMV" == strType)
                {
                    cfgDic = dicAMV;
                }
                else if ("WMV" == strType)
                {
                    cfgDic = dicWMV;
                }
                else
                {
                    // Any type other than AVI, AMV and WMV uses the RMVB table.
                    cfgDic = dicRMVB;
                }
            }

            // An index with no entry, such as -1 while the list is empty, keeps the previous
            // m_CurVideoCfg.
            if (cfgDic.ContainsKey(nIndex))
            {
                m_CurVideoCfg = cfgDic[nIndex];
            }

            //更新AVI格式的码率
            if ("AVI" == strType && !isUpdatingVideoType)
            {
                string strAudioSplRates = "";
                string strRate = "";
                int nPos = 0;
                MainWindow pWin = this.Owner as MainWindow;
                int nCount = dicAVIS.Count;
                //更新码率
                if (comboBoxClipVideoSize.SelectedIndex > nCount - 1)
                {
                    if (pWin.m_GlobalSetting.ContainsKey("vcAVILAudioSampleRate"))
                        strAudioSplRates = pWin.m_GlobalSetting["vcAVILAudioSampleRate"];
                    
                }
                else
                {
                   if (pWin.m_GlobalSetting.ContainsKey("vcAVISAudioSampleRate"))
                        strAudioSplRates = pWin.m_GlobalSetting["vcAVISAudioSampleRate"];
                }
                if (string.IsNullOrEmpty(strAudioSplRates))
                {
                    // With no rate setting, the current audio list is kept. The rates still follow
                    // the new size.
                    OncomboBoxClipVideoQuality_SelChanged(sender, e);
                    return;
                }
                comboBoxAudioBitRate.Items.Clear();
                // The rates are comma-separated. Empty pieces are skipped and each piece is
                // trimmed. Example: "32, 64,,128" gives the items "32", "64" and "128".
                nPos = strAudioSplRates.IndexOf(',');
                while (nPos != -1)
                {
                    strRate = strAudioSplRates.Substring(0, nPos);
                    if (!string.IsNullOrEmpty(strRate))
                    {
                        comboBoxAudioBitRate.Items.Add(strRate.Trim());
                    }
                    strAudioSplRates = strAudioSplRates.Substring(nPos + 1);
                    nPos = strAudioSplRates.IndexOf(',');
                }
                // The text after the last comma is the final rate.
                strRate = strAudioSplRates;
                if (!string.IsNullOrEmpty(strRate))
                {
                    comboBoxAudioBitRate.Items.Add(strRate.Trim());
                }
                comboBoxAudioBitRate.SelectedIndex = 0;
            }
            //更新码率值
            OncomboBoxClipVideoQuality_SelChanged(sender, e);
        }

        /// <summary>
        /// Copies the rates for the chosen quality from m_CurVideoCfg. Index 0 takes the high
        /// values, 2 takes the low ones, and any other index, including -1, takes the middle ones.
        /// The frame rate is cast from int to uint.
        /// </summary>
        private void OncomboBoxClipVideoQuality_SelChanged(object sender, RoutedEventArgs e)
        {
            int nIndex = comboBoxClipVideoQuality.SelectedIndex;
            if (nIndex == 0)
            {
                m_bitrate = m_CurVideoCfg.HiBitRate;
                m_framerate = (uint)m_CurVideoCfg.HiFrameRate;
            }
            else if (nIndex == 2)
            {
                m_bitrate = m_CurVideoCfg.LowBitRate;
                m_framerate = (uint)m_CurVideoCfg.LowFrameRate;
            }
            else
            {
                m_bitrate = m_CurVideoCfg.MidBitRate;
                m_framerate = (uint)m_CurVideoCfg.MidFrameRate;
            }
        }

        /// <summary>
        /// Rebuilds the size list from the chosen type's table and the audio list from that type's
        /// sample rate setting, then selects the first item of each.
        /// </summary>
        private void OncomboBoxClipVideoType_SelChanged(object sender, RoutedEventArgs e)
        {
            string strType = comboBoxClipVideoType.SelectedValue.ToString();

            string strAudioSplRates = "";
            string strRate = "";
            MainWindow pWin = this.Owner as MainWindow;
            // Owner is assigned only after InitializeComponent, so a call during that step returns
            // here without touching the lists.
            if (pWin == null)
                return;
            // If clearing or reselecting the size list runs the size handler, this flag stops it
            // from loading the audio list, which is filled below.
            isUpdatingVideoType = true;
            //设置尺寸
            comboBoxClipVideoSize.Items.Clear();
            comboBoxAudioBitRate.Items.Clear();
            Dictionary<int, stVideoCfg> cfgDic = null;
            if ("AVI" == strType)
            {
                // For AVI, the audio list comes from vcAVISAudioSampleRate, matching index 0, the
                // first dicAVIS entry.
                cfgDic = dicAVIS;
                stVideoCfg cfgTemp;
                int i = 0;
                // The loop stops at the first missing key. InitialDic numbers entries from 0
                // without gaps, so every entry is listed.
                while (cfgDic.ContainsKey(i))
                {
                    cfgTemp = cfgDic[i];
                    comboBoxClipVideoSize.Items.Add(string.Format("{0} X {1}", cfgTemp.Width, cfgTemp.Height));
                    i++;
                }
                // dicAVIL entries follow the dicAVIS ones, the order the size handler's index
                // split expects.
                cfgDic = dicAVIL;
                i = 0;
                while (cfgDic.ContainsKey(i))
                {
                    cfgTemp = cfgDic[i];
                    comboBoxClipVideoSize.Items.Add(string.Format("{0} X {1}", cfgTemp.Width, cfgTemp.Height));
                    i++;
                }
                //更新码率
                if (pWin.m_GlobalSetting.ContainsKey("vcAVISAudioSampleRate"))
                    strAudioSplRates = pWin.m_GlobalSetting["vcAVISAudioSampleRate"];
            }
            else
            {               
                if ("AMV" == strType)
                {
                    cfgDic = dicAMV;
                    //更新码率
                    if (pWin.m_GlobalSetting.ContainsKey("vcAMVAudioSampleRate"))
                        strAudioSplRates = pWin.m_GlobalSetting["vcAMVAudioSampleRate"];
                }
                else if ("WMV" == strType)
                {
                    cfgDic = dicWMV;
                    //更新码率
                    if (pWin.m_GlobalSetting.ContainsKey("vcWMVAudioSampleRate"))
                        strAudioSplRates = pWin.m_GlobalSetting["vcWMVAudioSampleRate"];
                }
                else
                {
                    cfgDic = dicRMVB;
                    //更新码率
                    if (pWin.m_GlobalSetting.ContainsKey("vcRMVBAudioSampleRate"))
                        strAudioSplRates = pWin.m_GlobalSetting["vcRMVBAudioSampleRate"];
                }
                stVideoCfg cfgTemp;
                int i = 0;
                while (cfgDic.ContainsKey(i))
                {
                    cfgTemp = cfgDic[i];
                    comboBoxClipVideoSize.Items.Add(string.Format("{0} X {1}", cfgTemp.Width, cfgTemp.Height));
                    i++;
                }
            }
            // An empty table leaves the size list empty, and the audio list is still filled below.
            comboBoxClipVideoSize.SelectedIndex = 0;

            //更新码率
            int nPos;
            // This uses the same comma split as the size handler. An absent setting leaves the
            // audio list empty.
            nPos = strAudioSplRates.IndexOf(',');
            while (nPos != -1)
            {
                strRate = strAudioSplRates.Substring(0, nPos);
                if (!string.IsNullOrEmpty(strRate))
                {
                    comboBoxAudioBitRate.Items.Add(strRate.Trim());
                }
                strAudioSplRates = strAudioSplRates.Substring(nPos + 1);
                nPos = strAudioSplRates.IndexOf(',');
            }
            strRate = strAudioSplRates;
            if (!string.IsNullOrEmpty(strRate))
            {
                comboBoxAudioBitRate.Items.Add(strRate.Trim());
            }
            comboBoxAudioBitRate.SelectedIndex = 0;
            isUpdatingVideoType = false;
        }

        /// <summary>
        /// Fills dic from a comma-separated list of size entries, each parsed by
        /// VideoCfgStr2Struct. Entries separate their own rates with ';', so commas only split
        /// entries. Empty pieces are skipped without using a key, so keys run 0, 1, 2 in order.
        /// Because stVideoCfg is a struct, each stored entry is a copy. Example: "320 X 240(…),,640
        /// X 480(…)" stores two entries under keys 0 and 1.
        /// </summary>
        private void InitialDic(ref Dictionary<int, stVideoCfg> dic, string sCfgStr)
        {
            // Earlier entries are dropped, so a reload never mixes old and new sizes.
            dic.Clear();
            string strTemp;
            stVideoCfg cfgTemp = new stVideoCfg();
            int nPos = sCfgStr.IndexOf(',');
            int i = 0;
            while (nPos != -1)
            {
                strTemp = sCfgStr.Substring(0, nPos);
                if (!string.IsNullOrEmpty(strTemp))
                {
                    // cfgTemp is reused, but VideoCfgStr2Struct zeroes every field first, so no
                    // value carries over from the previous entry.
                    VideoCfgStr2Struct(strTemp, ref cfgTemp);
                    dic[i++] = cfgTemp;
                }
                sCfgStr = sCfgStr.Substring(nPos + 1);
                nPos = sCfgStr.IndexOf(',');
            }
            // The piece after the last comma is the final entry.
            strTemp = sCfgStr;
            if (!string.IsNullOrEmpty(strTemp))
            {
                VideoCfgStr2Struct(strTemp, ref cfgTemp);
                dic[i++] = cfgTemp;
            }
        }
    }
}
