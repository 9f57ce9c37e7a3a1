/*
 * Keeps two XML documents in step: a media database of Media elements, each with a Key and a file
 * Location, and a master tree loaded from a template file into an XmlDataProvider, whose Node and
 * Leaf elements point at media through MediaRef children carrying the same Key. A third document,
 * held only in memory, tracks queued downloads as DownloadFile elements keyed by a numeric ID. A
 * caller picks a tree node and the class fills the bound Details list with the matching Media,
 * MusicFile, DownloadFile or SysInfo elements, remembering that node in m_CurrentMaster so later
 * adds, downloads and deletes can change the shown list in place. The constructor loads the
 * database, and setting Master then loads the template and drops tree references to media the
 * database lacks; SaveDatabase writes both files back. Methods that change the tree from worker
 * threads have Dispatcher overloads that queue the change onto the UI thread.
 */
namespace MediaManager
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.IO;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Resources;
    using System.Xml;
    using System.Windows.Threading;
    using System.Windows.Markup;
    using MediaManager.Media;
    
    

    public class MediaManagerDatabase
    {
        #region Private Data Members
        /// <summary>
        /// The media database: a root MMDatabase element with one MediaDatabase child that holds
        /// the Media elements. It is loaded or built in the constructor and written by SaveDatabase
        /// to m_strMediaDatabasePathname.
        /// </summary>
        private XmlDocument m_MMDatabase;
        
        private string m_strMediaDatabasePathname = "";
        private string m_strMMTemplatePathname = "";
        private string m_strCurrentIni = "";
        /// <summary>
        /// Shared with the Master property; assigning this public field directly stores the
        /// provider without the template load, localization and cleanup that the property setter
        /// performs.
        /// </summary>
        public XmlDataProvider m_DataMaster;
        /// <summary>
        /// The list a view is bound to. It stays null until the Details property is set, and
        /// UpdateDetails(XmlElement) returns false while it is null.
        /// </summary>
        private Details		m_DataDetails;

        /// <summary>
        /// The tree node whose media are now in m_DataDetails. UpdateDetails clears the list only
        /// when this changes, and the download and duplicate handlers compare against it before
        /// adding rows; UpdateDetailsBySysInfo resets it to null.
        /// </summary>
        private XmlElement m_CurrentMaster;
        /// <summary>
        /// Built from the global settings in the constructor; the AddMedia overloads call its
        /// GetDescription to build a Media element for a file not yet in the database.
        /// </summary>
        ActMediaInfo aMediaInfo;
        private delegate XmlElement UpdateMasterCallback(XmlElement xmMedia, XmlElement xmHeader);
        /// <summary>
        /// These delegate types match the methods handed to Dispatcher.BeginInvoke, so a call made
        /// on a worker thread can be queued with its arguments to the thread that owns the tree.
        /// </summary>
        private delegate XmlElement Add2DatabaseAndUpdateMasterCallback(XmlElement xmMedia, XmlElement xmHeader, bool bUpdateDetails);
        private delegate void AddCollectionPlaylistCallback(string strCat, XmlElement xmlHeader, Collection<string> Items);
        private delegate void AddAPlaylistCallback(string strPlaylist, string strPathname, XmlElement xmHeader);
        private delegate void DuplicateMediaElementCallback(string strSrc, string strDest, XmlElement xmHeader);
        private delegate void DeleteMediaElementCallback(string strSrc, XmlElement xmHeader);
        /// <summary>
        /// URL of the store or podcast whose details file UpdateInternetDetails(string) read last;
        /// it is set even when that file turns out to be missing.
        /// </summary>
        public string m_CurrentUrl;
        /// <summary>
        /// Path and parsed contents of the current store's details file; its MusicFile elements are
        /// added to m_DataDetails as they are, so the list rows are nodes of this document.
        /// </summary>
        private string m_InternetStoreDetailsFileLoc;
        private XmlDocument m_InternetStoreDetailsXML = new XmlDocument();
        #endregion

        #region Download Data Members
        /// <summary>
        /// Download queue: a DownloadSet root with one DownloadFile child per download, carrying
        /// ID, Progress, FilePath, Destination and the store name. SaveDatabase does not write it,
        /// so the queue lasts only for this object's lifetime.
        /// </summary>
        XmlDocument XmlDownloadDoc = new XmlDocument();        
        #endregion

        #region Search
        public string m_strSearchKeyWord = "";
        #endregion

        #region Private Methods
        /// <summary>
        /// The getter hands back the provider; the setter stores it and, only when the template
        /// file exists and the value is not null, replaces the provider's document with a fresh
        /// load of that file.
        /// </summary>
        public XmlDataProvider Master
        {
            get { return this.m_DataMaster; }
            set 
            { 
                this.m_DataMaster = value;
                // With no template file on disk the provider keeps whatever document it already
                // had and none of the steps below run.
                if (File.Exists(this.m_strMMTemplatePathname) && this.m_DataMaster != null)
                {
                    this.m_DataMaster.Document = null;
                    XmlDocument xmMaster = new XmlDocument();
                    xmMaster.Load(m_strMMTemplatePathname);
                    this.m_DataMaster.Document = xmMaster;
                    string strXPath = string.Format("//Node[@Type='{0}']", "PCDevice");
                    // The template must contain a Node whose Type is PCDevice; the attribute set
                    // below uses it without a null check.
                    XmlElement xmPCDevice = xmMaster.SelectSingleNode(strXPath) as XmlElement;
                    // The PC device's TargetFormat becomes the template's folder with a trailing
                    // backslash, so a template at C:\Lib\MM.xml gives C:\Lib\ and SynMediaToTarget
                    // can prefix it directly.
                    string strMediaLibFullName = Path.GetDirectoryName(this.m_strMMTemplatePathname);
                    if (!strMediaLibFullName.EndsWith("\\"))
                    {
                        strMediaLibFullName += "\\";
                    }
                    
                    xmPCDevice.SetAttribute("TargetFormat", strMediaLibFullName);
                    // Rewrites the Header of every element whose LocType has an entry in the
                    // current ini, before the tree is cleaned.
                    Localize(this.m_DataMaster.Document, this.m_strCurrentIni, "LocType", "Header");
                    // Needs m_MMDatabase, which the constructor has already loaded and pruned, so
                    // tree references to files that vanished are dropped here too.
                    CheckAndCleanMaster(this.m_DataMaster.Document);
                }
            }
        }
        #endregion


       #region Public Methods
       /// <summary>
       /// Runs the caller's XPath against the whole master document, including the Template and
       /// SysInfosNode sections.
       /// </summary>
       public XmlNodeList GetNodeListFromMaster(string strQueryText)
       {
            return m_DataMaster.Document.SelectNodes(strQueryText); 
       }

       /// <summary>
       /// Runs the caller's XPath against the whole media database.
       /// </summary>
       public XmlNodeList GetNodeListFromMediaDB(string strQueryText)
       {
            return m_MMDatabase.SelectNodes(strQueryText);
       }
       
        /// <summary>
        /// Looks up each MediaRef's Key in the database; a reference whose Media is gone is
        /// removed, and for a store leaf the whole leaf goes, since a store leaf stands for one
        /// store Media rather than a group of files.
        /// </summary>
        private void CheckAndCleanMaster(XmlDocument xmlDocument)
        {
            string strQueryText = string.Format("//MediaRef");
            XmlNodeList xnList = xmlDocument.SelectNodes(strQueryText);
            foreach (XmlNode xmNode in xnList)
            {
                string strKey = (xmNode as XmlElement).GetAttribute("Key");
                strQueryText = string.Format("//Media[@Key='{0}']", strKey);
                if (m_MMDatabase.SelectSingleNode(strQueryText) == null)
                {
                    XmlElement xmTargetParent = xmNode.ParentNode as XmlElement;
                    string strType = xmTargetParent.GetAttribute("Type");
                    // An InternetStore parent is removed from its own parent, taking the leaf, its
                    // header and the dangling reference with it.
                    if (strType == "InternetStore")
                    {
                        xmNode.ParentNode.ParentNode.RemoveChild(xmNode.ParentNode);

                    }
                    else
                    {
                        xmNode.ParentNode.RemoveChild(xmNode);
                    }
                }
            }
        }
        
        /// <summary>
        /// Removes each Media whose Location is not reported present by
        /// ExternalDevicesAPI.FileEx.Exists; store and podcast Media point at their details files,
        /// so a missing details file drops the store too, and CheckAndCleanMaster later removes its
        /// leaf.
        /// </summary>
        private void CheckAndCleanMediaDatabase(XmlDocument xmlDocument)
        {
            string strQueryText = string.Format("//Media");
            XmlNodeList xnList = xmlDocument.SelectNodes(strQueryText);
            string strLocation;
            foreach (XmlNode xmNode in xnList)
            {
                strLocation = (xmNode as XmlElement).GetAttribute("Location");
                if (!MediaManager.ExternalDevicesAPI.FileEx.Exists(strLocation))
                    xmNode.ParentNode.RemoveChild(xmNode);
            }
        }

        #region Localize From Ini File
        /// <summary>
        /// Reads an XML ini whose MMTemplateLoc/Property elements each give a key under
        /// strAttributeName and a text under strTargetName. With LocType and Header, a Property
        /// LocType="Music" Header="Musique" sets Header="Musique" on every element of the document
        /// with LocType="Music". A missing ini file leaves the document unchanged.
        /// </summary>
        private void Localize(XmlDocument xmlDocument, string strCurrentIni, string strAttributeName, string strTargetName)
        {
            if (!File.Exists(strCurrentIni)) return;
            XmlDocument xmMMTemplateLocIni = new XmlDocument();
            xmMMTemplateLocIni.Load(strCurrentIni);
            string strQueryText = string.Format("//MMTemplateLoc/Property");
            XmlNodeList xnList = xmMMTemplateLocIni.SelectNodes(strQueryText);
            foreach (XmlNode xmNode in xnList)
            {
                XmlElement xmProperty = xmNode as XmlElement;
                string strName = xmProperty.GetAttribute(strAttributeName);
                string strValue = xmProperty.GetAttribute(strTargetName);
                // The query starts with //, so matches anywhere in the document, including the
                // Template section, are rewritten.
                strQueryText = string.Format("//*[@{0}='{1}']", strAttributeName, strName);
                XmlNodeList xnNodeToChangeList = xmlDocument.SelectNodes(strQueryText);
                foreach (XmlNode xmNodeToChange in xnNodeToChangeList)
                {
                    (xmNodeToChange as XmlElement).SetAttribute(strTargetName, strValue);
                }
            }
        }
        #endregion
        /// <summary>
        /// The setter only stores the reference; the list stays as it is until one of the
        /// UpdateDetails methods fills it.
        /// </summary>
        public Details Details
        {
            get { return this.m_DataDetails; }
            set 
            {
                this.m_DataDetails = value;
            }
        }
        #endregion
        #region Other Methods
        #region Constructors
        /// <summary>
        /// Stores the three paths, loads the database if its file exists and prunes Media whose
        /// files are gone, or else builds an empty MMDatabase/MediaDatabase skeleton that
        /// SaveDatabase will later write. The master tree is not loaded here; that happens when
        /// Master is set.
        /// </summary>
        public MediaManagerDatabase(string strDatabasePathname, string strTPathname,  Dictionary<string, string> GlobalSetting, string strCurIni)
        {
            m_strMediaDatabasePathname = strDatabasePathname;
            m_strMMTemplatePathname = strTPathname;
            m_strCurrentIni = strCurIni;
            m_MMDatabase = new XmlDocument();

            if (File.Exists(strDatabasePathname))
            {
                // Load throws on a file that is not well-formed XML, and the exception leaves the
                // constructor.
                m_MMDatabase.Load(strDatabasePathname);
                CheckAndCleanMediaDatabase(m_MMDatabase);
            }
            else
            {
                m_MMDatabase.CreateProcessingInstruction("xml", "version='1.0' encoding='utf-8'");
                // A fresh database has just the root and the MediaDatabase container, which every
                // add method looks up with //MediaDatabase.
                XmlElement xmMMDatabase = m_MMDatabase.CreateElement("MMDatabase");
                XmlElement xmMediaDatabase = m_MMDatabase.CreateElement("MediaDatabase");
                xmMMDatabase.AppendChild(xmMediaDatabase);
                m_MMDatabase.AppendChild(xmMMDatabase);
            }
            aMediaInfo = new ActMediaInfo(GlobalSetting);

            // The download queue starts empty under a DownloadSet root; GetDownLoadID reads the
            // children of this root to number new entries.
            XmlProcessingInstruction xmlXPI2 = XmlDownloadDoc.CreateProcessingInstruction("xml", "version='1.0'");
            XmlDownloadDoc.AppendChild(xmlXPI2);
            XmlElement root2 = XmlDownloadDoc.CreateElement("DownloadSet");
            XmlDownloadDoc.AppendChild(root2);
        }
        #endregion
        #region System Infomations
        /// <summary>
        /// Looks up the SysInfos block for a device under SysInfosNode and returns the names of the
        /// list view and style resources stored on it. An empty key or a missing block gives false
        /// with both outputs left empty.
        /// </summary>
        public bool GetSysInfoViewResource(string strDeviceKey, out string strListViewRes, out string strListViewStyleRes)
        {
            strListViewRes = "";
            strListViewStyleRes = "";
            if (string.IsNullOrEmpty(strDeviceKey))
                return false;
            string strQueryText = string.Format("//SysInfosNode/SysInfos[@DeviceKey='{0}']",strDeviceKey);
            XmlElement xmSysInfos = m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
            if (xmSysInfos == null)
                return false;
            strListViewRes = xmSysInfos.GetAttribute("ListViewResource");
            strListViewStyleRes = xmSysInfos.GetAttribute("ListViewStyleResource");
            return true;
        }
        /// <summary>
        /// Replaces the shown list with the SysInfo children of the device's block and clears
        /// m_CurrentMaster, so no tree node counts as shown; download completions and
        /// AddDownloadMedia2DB then leave the list alone. Returns false, touching nothing, when the
        /// device has no block.
        /// </summary>
        public bool UpdateDetailsBySysInfo(string strDeviceKey)
        {
            string strQueryText = string.Format("//SysInfosNode/SysInfos[@DeviceKey='{0}']",strDeviceKey);
            XmlElement xmSysInfos = m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
            if (xmSysInfos == null)
                return false;
            if (xmSysInfos == null)
                return false;

            m_CurrentMaster = null;
            // Clearing happens only after the block was found, so an unknown key keeps the
            // previous list on screen.
            m_DataDetails.Clear();
            strQueryText = string.Format(".//SysInfo");
            XmlNodeList xnList = xmSysInfos.SelectNodes(strQueryText);
            foreach (XmlNode xmNode in xnList)
            {
                m_DataDetails.Add(xmNode as XmlElement);
            }
            return true;
        }
        //WARNING! This method is NOT thread safety! You have to check the dDeviceInfos is thread safety outside.
        internal void GetSysInfo(string strDeviceKey, ref Details dDeviceInfos)
        {
            // Appends the device's SysInfo elements to the caller's list without clearing it
            // first; an empty key or a device without a block adds nothing.
            if (string.IsNullOrEmpty(strDeviceKey))
                return;

            string strQueryText = string.Format("//SysInfosNode/SysInfos[@DeviceKey='{0}']", strDeviceKey);
            XmlElement xmSysInfos = m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
            if (xmSysInfos == null)
                return ;

            strQueryText = string.Format(".//SysInfo");
            XmlNodeList xnList = xmSysInfos.SelectNodes(strQueryText);
            foreach (XmlNode xmNode in xnList)
            {
                    dDeviceInfos.Add(xmNode as XmlElement);
            }
        }
        /// <summary>
        /// Removes every SysInfos block stored under SysInfosNode; the Template/SysInfos block lies
        /// outside that path and stays, so CreateSysInfo can still clone it.
        /// </summary>
        internal void RemoveSysInfos()
        {
            string strQueryText = string.Format("//SysInfosNode/SysInfos");
            XmlNodeList xnList = m_DataMaster.Document.SelectNodes(strQueryText);
            foreach (XmlNode xmNode in xnList)
            {
                xmNode.ParentNode.RemoveChild(xmNode);
            }
        }
        /// <summary>
        /// Rebuilds a device's SysInfos block: any old block for the key is removed, the template
        /// block is deep-cloned, tagged with the DeviceKey and given one SysInfo Name/Value child
        /// per dictionary entry, in the dictionary's enumeration order. Each new SysInfo also goes
        /// into the caller's list. Both //SysInfosNode and //Template/SysInfos must exist in the
        /// master document.
        /// </summary>
        public void CreateSysInfo(string strDeviceKey, Dictionary<string, string> dSysInfos, ref Details dDeviceInfos)
        {
            if (string.IsNullOrEmpty(strDeviceKey))
                return;

            string strQueryText = string.Format("//SysInfosNode/SysInfos[@DeviceKey='{0}']", strDeviceKey);
            XmlElement xmSysInfos = m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
            if (xmSysInfos != null)
                xmSysInfos.ParentNode.RemoveChild(xmSysInfos);
            strQueryText = string.Format("//SysInfosNode");
            XmlElement xmSysInfosNode = m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
            strQueryText = string.Format("//Template/SysInfos");
            XmlNode xmSysInfosTemplate = m_DataMaster.Document.SelectSingleNode(strQueryText);
            
            // A deep clone, so any children the template block already has come along ahead of the
            // new SysInfo entries.
            xmSysInfos = xmSysInfosTemplate.CloneNode(true) as XmlElement;
            xmSysInfos.SetAttribute("DeviceKey", strDeviceKey);
            XmlElement xmSysInfo = null;
            foreach (string key in dSysInfos.Keys)
            {
                xmSysInfo = xmSysInfos.OwnerDocument.CreateElement("SysInfo");
                xmSysInfo.SetAttribute("Name", key);
                xmSysInfo.SetAttribute("Value", dSysInfos[key]);
                xmSysInfos.AppendChild(xmSysInfo);
                dDeviceInfos.Add(xmSysInfo);
            }
            // The block is attached only after the loop, so the elements already handed to the
            // caller's list are part of the tree from this point.
            xmSysInfosNode.AppendChild(xmSysInfos);
        }
        #endregion
       
        
        #region Details

        /// <summary>
        /// Fills the list for a tree node. A Downloading node first adds the queued DownloadFile
        /// elements; then the keys of all MediaRef elements below the node are joined into one
        /// XPath condition, which store and podcast nodes resolve through their details file and
        /// other nodes through the database. Returns false when details or the node are null or no
        /// MediaRef exists.
        /// </summary>
        public bool UpdateDetails(XmlElement xmMaster)
        {
            if (m_DataDetails == null || xmMaster == null)
                return false;
            // Only a change of node empties the list; when the node is the same as last time the
            // rows below are added on top of the list as it is.
            if (!xmMaster.Equals(m_CurrentMaster))
            {
                m_CurrentMaster = xmMaster;
                m_DataDetails.Clear();
            }

            string strType = xmMaster.GetAttribute("Type");
            if (strType == "Downloading")
            {
                // Download rows are added before the MediaRef check, so a Downloading node without
                // references still shows its downloads even though false is returned.
                UpdateDownloadDetails();
            }
            string strQueryText = string.Format(".//MediaRef");

            XmlNodeList xnList = xmMaster.SelectNodes(strQueryText);
            if (xnList.Count == 0)
                return false;
            string strCondition = "";
            // Keys A and B give @Key="A"or @Key="B"; there is no space before or, but the closing
            // quote ends the literal so XPath still reads it as an or-expression. MediaRef
            // elements with an empty Key are left out.
            foreach (XmlNode xmNode in xnList)
            {
                string strKey = (xmNode as XmlElement).GetAttribute("Key");
                if (!string.IsNullOrEmpty(strKey))
                {
                    if (string.IsNullOrEmpty(strCondition))
                        strCondition = string.Format("@Key=\"{0}\"", strKey);
                    else
                        strCondition += string.Format("or @Key=\"{0}\"", strKey);
                }
            }
		    // A store or podcast leaf holds a single MediaRef to its store Media; its rows come
		    // from the MusicFile entries of that store's file rather than from the database.
		    if (strType == "InternetStore" || strType == "Podcast")
            {
                UpdateInternetDetails(strCondition);
            }
            else
            {
                UpdateDetails(strCondition);
            }
            return true;
        }

        public void UpdateDetailsBySearchKeyWord(string strKeyWord)
        {
        }
		
        /// <summary>
        /// Adds every Media matching the condition; the relative .// query runs from the document
        /// node, so it searches the whole database. An empty condition adds nothing.
        /// </summary>
        private void UpdateDetails(string strCondition)
        {
            if (string.IsNullOrEmpty(strCondition))
                return;
            string strQueryText = string.Format(".//Media[{0}]", strCondition);
            XmlNodeList xnList = m_MMDatabase.SelectNodes(strQueryText);
            foreach (XmlNode xmNode in xnList)
            {
                m_DataDetails.Add(xmNode as XmlElement);
            }
        }


        #endregion
        #region Download
        /// <summary>
        /// True only when the download with this ID is bound for the device ("MP3" destination).
        /// filename is then set to its FilePath, the file the download wrote; otherwise it is left
        /// untouched.
        /// </summary>
        public bool IsDownToDevice(int ID, ref string filename)
        {
            // Looks the ID up in the in-memory download queue only; an ID that has already
            // finished and been removed gives false.
            string strQueryText = string.Format(".//DownloadFile[@ID=\"{0}\"]", ID);
            XmlElement xmMusic = XmlDownloadDoc.SelectSingleNode(strQueryText) as XmlElement;
            if (xmMusic == null) return false;
            string strDes = xmMusic.GetAttribute("Destination");
            if (strDes == "MP3")
            {
                filename = xmMusic.GetAttribute("FilePath");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Renames a podcast after its feed title is known: the Media found by exact Location gets
        /// Name, and the leaf holding the first MediaRef with its Key gets Header. If either is
        /// missing, neither is changed.
        /// </summary>
        public void SetPodcastTitle(string strPodFileName, string strTitle)
        {
            string strQueryText = string.Format(".//Media[@Location=\"{0}\"]", strPodFileName);
            XmlElement xmMedia = m_MMDatabase.SelectSingleNode(strQueryText) as XmlElement;
            if (xmMedia != null)
            {
                string strKey = xmMedia.GetAttribute("Key");
                strQueryText = string.Format(".//MediaRef[@Key=\"{0}\"]", strKey);
                XmlNode xmRef = m_DataMaster.Document.SelectSingleNode(strQueryText);
                XmlElement xmParent = (xmRef == null) ? null : xmRef.ParentNode as XmlElement;
                if (xmParent != null)
                {
                    xmMedia.SetAttribute("Name", strTitle);
                    xmParent.SetAttribute("Header", strTitle);
                }
            }
        }
        /// <summary>
        /// Registers a finished download as a Music Media with placeholder tags and a new Music_
        /// key, then references it from the first local Music leaf. A file whose path is already a
        /// Location in the database is skipped, using the exact, case-sensitive match of
        /// IsExistMedia(string).
        /// </summary>
        private void AddDownloadMedia2DB(XmlElement xmMusic)
        {
            string FilePath = xmMusic.GetAttribute("FilePath");
            if (IsExistMedia(FilePath))
                return;

            string strArtist = xmMusic.GetAttribute("Artist");
            // A download without artist or song title falls back to Unknown Artist and to the
            // FileName attribute, so Title is the bare file name when no song title was given.
            if (string.IsNullOrEmpty(strArtist))
                strArtist = "Unknown Artist";

            string strTitle = xmMusic.GetAttribute("SongTitle");
            if (string.IsNullOrEmpty(strTitle))
                strTitle = xmMusic.GetAttribute("FileName");
            string strNewKey = "Music_" + Guid.NewGuid().ToString();

            // The file must exist at FilePath; FileInfo.Length throws FileNotFoundException
            // otherwise.
            System.IO.FileInfo finfo = new FileInfo(FilePath);
            string strSize = finfo.Length.ToString();
            XmlElement xmMusicDB = m_MMDatabase.CreateElement("Media");
            xmMusicDB.SetAttribute("Artist", strArtist);
            xmMusicDB.SetAttribute("Album", "Unknown Album");
            xmMusicDB.SetAttribute("Title", strTitle);
            xmMusicDB.SetAttribute("Genre", "Unknown Genre");
            xmMusicDB.SetAttribute("Composer", "Unknown Composer");
            xmMusicDB.SetAttribute("Track", "Unknown Track");
            xmMusicDB.SetAttribute("Duration", "");
            xmMusicDB.SetAttribute("Size", strSize);
            xmMusicDB.SetAttribute("Type", "Music");
            xmMusicDB.SetAttribute("Key", strNewKey);
            xmMusicDB.SetAttribute("Location", FilePath);
            XmlNode xmlDB = m_MMDatabase.SelectSingleNode("//MediaDatabase");
            xmlDB.AppendChild(xmMusicDB);

            // When the template has no Leaf with LocType and Type both Music, the Media stays in
            // the database with no tree reference.
            string strQueryText = string.Format(".//Leaf[@LocType=\"Music\" and @Type=\"Music\"]");
            XmlNode xmNodeLocalMusic = m_DataMaster.Document.SelectSingleNode(strQueryText);
            if (xmNodeLocalMusic != null)
            {
                XmlElement xmMediaRef = m_DataMaster.Document.CreateElement("MediaRef");
                xmMediaRef.SetAttribute("Key", strNewKey);
                xmNodeLocalMusic.AppendChild(xmMediaRef);
                // With no current node, as after the system info view, nothing is shown.
                string strCurrentMasterAttrValue = (m_CurrentMaster == null) ? "" : m_CurrentMaster.GetAttribute("LocType");
                // The new row is shown only when the current node is the PC device, the media
                // library or the local music view; the condition holds just the new key, so
                // UpdateDetails adds only that Media.
                if (strCurrentMasterAttrValue == "PCDevice" || strCurrentMasterAttrValue == "MediaLib" || strCurrentMasterAttrValue == "Music")
                {
                    string strCondition = "";
                    if (string.IsNullOrEmpty(strCondition))
                        strCondition = string.Format("@Key=\"{0}\"", strNewKey);
                    else
                        strCondition += string.Format("or @Key=\"{0}\"", strNewKey);
                    UpdateDetails(strCondition);
                }
            }
        }
        /// <summary>
        /// Sets any attribute on the queued download with this ID; an unknown ID is ignored.
        /// </summary>
        public void SetDownloadStatus(int ID, string strAttrib, string strValue)
        {
            string strQueryText = string.Format(".//DownloadFile[@ID=\"{0}\"]", ID);
            XmlElement xmDownload = XmlDownloadDoc.SelectSingleNode(strQueryText) as XmlElement;
            if (xmDownload == null) return;
            xmDownload.SetAttribute(strAttrib, strValue);
        }
        /// <summary>
        /// Finishes a download: a DownloadFile whose ItemType is "1" is passed to
        /// SaveInternetStoreStatus. Otherwise the store Media named by DownloadStore is found, the
        /// MusicFile with the same URL in its details file is marked at Progress 100 with its
        /// Destination, the saved file is renamed to FileName if needed, the shown row is updated,
        /// and the file is registered in the database. Last, the entry leaves the list and the
        /// queue.
        /// </summary>
        public void SavePodcastStatus(int ID)
        {
            string strQueryText = string.Format(".//DownloadFile[@ID=\"{0}\"]", ID);
            XmlNode xmN = XmlDownloadDoc.SelectSingleNode(strQueryText);
            if (xmN == null) return;
            XmlElement xmDown = xmN as XmlElement;
            // SaveInternetStoreStatus hands ItemType "0" back here, and "0" and "1" cannot both
            // hold, so the two methods call each other at most once.
            if (xmDown.GetAttribute("ItemType") == "1")
            {
                SaveInternetStoreStatus(ID);
                return;
            }
            int nIndex;
            string strDLStore = xmDown.GetAttribute("DownloadStore");
            string strItemType = xmDown.GetAttribute("ItemType");
            string type = "";
            // Any ItemType other than "0", including a missing one, is treated as InternetStore
            // for the store lookup.
            if (strItemType == "0")
                type = "Podcast";
            else
                type = "InternetStore";
            string strFN = xmDown.GetAttribute("FileName");
            string strURL = xmDown.GetAttribute("URL");
            // DownloadStore is omitted when AddToDownloadList got an empty comment; such a
            // download skips the store update and the database entry and is only dropped from the
            // list and the queue.
            if (strDLStore != "")
            {
                strQueryText = string.Format(".//Media[@Type=\"{0}\" and @Name=\"{1}\"]", type, strDLStore);
                XmlElement xmDL = m_MMDatabase.SelectSingleNode(strQueryText) as XmlElement;
                // These early returns leave the DownloadFile in the queue and in the list.
                if (xmDL == null) return;
                string strLocation = xmDL.GetAttribute("Location");
                if (strLocation == "") return;
                string strKey = xmDL.GetAttribute("Key");
                XmlDocument docInfo = new XmlDocument();
                docInfo.Load(strLocation);
                strQueryText = string.Format(".//MusicFile[@URL=\"{0}\"]", strURL);
                XmlElement xmMusic = docInfo.SelectSingleNode(strQueryText) as XmlElement;
                if (xmMusic == null) return;
                string strDes = xmDown.GetAttribute("Destination");
                xmMusic.SetAttribute("Progress", "100");
                xmMusic.SetAttribute("Destination", strDes);
                string strFullFN = xmDown.GetAttribute("FilePath");
                // The saved name is what follows the last backslash; a FilePath without one is
                // never renamed.
                nIndex = strFullFN.LastIndexOf('\\');
                if (nIndex != -1)
                {
                    string strSavedName = strFullFN.Substring(nIndex + 1);
                    // For FilePath C:\D\tmp12.mp3 and FileName ep1.mp3 the file moves to
                    // C:\D\ep1.mp3 and FilePath is updated, so AddDownloadMedia2DB below records
                    // the new path.
                    if (strSavedName != strFN)
                    {
                        // If the saved file is not on disk only the store record takes the new
                        // FileName.
                        if (File.Exists(strFullFN))
                        {
                            string newPath = strFullFN.Substring(0, nIndex + 1) + strFN;
                            File.Move(strFullFN, newPath);
                            xmDown.SetAttribute("FilePath", newPath);
                        }
                        xmMusic.SetAttribute("FileName", strFN);
                    }
                }
                docInfo.Save(strLocation);
                string strCurrentKey = "";
                // Only the first MediaRef under the current node is compared, which for a store
                // leaf is its store reference.
                XmlElement xmRef = (m_CurrentMaster == null) ? null : m_CurrentMaster.SelectSingleNode(".//MediaRef") as XmlElement;
                if (xmRef != null)
                    strCurrentKey = xmRef.GetAttribute("Key");
                if (strCurrentKey == strKey)
                {
                    // The list holds MusicFile nodes of m_InternetStoreDetailsXML, a separate
                    // parse from docInfo, so the shown row is updated by hand to match what was
                    // saved.
                    foreach (XmlElement node in m_DataDetails)
                    {
                        string strNodeURL = node.GetAttribute("URL");
                        if (strURL == strNodeURL)
                        {
                            node.SetAttribute("Progress", "100");
                            node.SetAttribute("FileName", strFN);
                            break;
                        }
                    }
                }
                AddDownloadMedia2DB(xmDown);
            }
            // The DownloadFile is in the list only while the Downloading view is shown.
            nIndex = m_DataDetails.IndexOf(xmDown);
            if (nIndex != -1)
                m_DataDetails.RemoveAt(nIndex);
            XmlNode xmlParentNode = xmN.ParentNode;
            xmlParentNode.RemoveChild(xmN);
        }
		
        /// <summary>
        /// Finishes an Internet Store download, passing ItemType "0" to SavePodcastStatus. The
        /// store's MusicFile is found by the download ID rather than by URL and is not renamed; it
        /// gets Progress 100 and the Destination, the file is saved, the shown rows get fresh
        /// progress and the download is registered in the database before the entry leaves the list
        /// and queue.
        /// </summary>
        public void SaveInternetStoreStatus(int ID)
        {
            string strQueryText = string.Format(".//DownloadFile[@ID=\"{0}\"]", ID);
            XmlNode xmN = XmlDownloadDoc.SelectSingleNode(strQueryText);
            if (xmN == null) return;
            XmlElement xmDown = xmN as XmlElement;
            if (xmDown.GetAttribute("ItemType") == "0")
            {
                SavePodcastStatus(ID);
                return;
            }
            int nIndex;
            string strDLStore = xmDown.GetAttribute("DownloadStore");
            string strItemType = xmDown.GetAttribute("ItemType");
            string type = "";
            // ItemType "0" returned above, so type is always InternetStore from here on.
            if (strItemType == "0")
                type = "Podcast";
            else
                type = "InternetStore";

            if (strDLStore != "")
            {

                strQueryText = string.Format(".//Media[@Type=\"{0}\" and @Name=\"{1}\"]", type, strDLStore);
                XmlElement xmDL = m_MMDatabase.SelectSingleNode(strQueryText) as XmlElement;
                if (xmDL == null) return;
                string strLocation = xmDL.GetAttribute("Location");
                if (strLocation == "") return;

                XmlDocument docInfo = new XmlDocument();
                docInfo.Load(strLocation);
                strQueryText = string.Format(".//MusicFile[@ID=\"{0}\"]", ID);
                XmlElement xmMusic = docInfo.SelectSingleNode(strQueryText) as XmlElement;
                if (xmMusic == null) return;
                xmMusic.SetAttribute("Progress", "100");
                string strDes = xmDown.GetAttribute("Destination");
                xmMusic.SetAttribute("Destination", strDes);
                docInfo.Save(strLocation);
                // Runs while the finished DownloadFile is still queued, so a shown row with this
                // ID picks up the download's current Progress.
                UpdateInternetDetails();
                AddDownloadMedia2DB(xmDown);
            }
            nIndex = m_DataDetails.IndexOf(xmDown);
            if (nIndex != -1)
                m_DataDetails.RemoveAt(nIndex);
            XmlNode xmlParentNode = xmN.ParentNode;
            xmlParentNode.RemoveChild(xmN);
        }

        /// <summary>
        /// Queues a download as a DownloadFile copied from the given item's attributes. Empty
        /// values are omitted rather than stored as empty, so later GetAttribute calls on them
        /// return "". strComment becomes DownloadStore, the store name the Save status methods
        /// search for.
        /// </summary>
        public void AddToDownloadList(XmlElement xmEle, string strComment, string strFilePath, string strID)
        {
            XmlElement xmNew = XmlDownloadDoc.CreateElement("DownloadFile");
            XmlElement root = XmlDownloadDoc.DocumentElement;

            string strSongTitle = xmEle.GetAttribute("SongTitle");
            string strFileName = xmEle.GetAttribute("FileName");
            string strArtist = xmEle.GetAttribute("Artist");
            string strProgress = "0";
            string strLength = xmEle.GetAttribute("Length");
            string strURL = xmEle.GetAttribute("URL");
            string strDestination = xmEle.GetAttribute("Destination");
            string strType = xmEle.GetAttribute("ItemType");

            if (!string.IsNullOrEmpty(strSongTitle)) xmNew.SetAttribute("SongTitle", strSongTitle);
            // Progress always starts at "0"; UpdateInternetDetails shows that as "1" for listed
            // store rows.
            if (!string.IsNullOrEmpty(strProgress)) xmNew.SetAttribute("Progress", strProgress);
            if (!string.IsNullOrEmpty(strFileName)) xmNew.SetAttribute("FileName", strFileName);
            if (!string.IsNullOrEmpty(strArtist)) xmNew.SetAttribute("Artist", strArtist);
            if (!string.IsNullOrEmpty(strComment)) xmNew.SetAttribute("DownloadStore", strComment);
            xmNew.SetAttribute("Visible", "true");
            if (!string.IsNullOrEmpty(strLength)) xmNew.SetAttribute("Length", strLength);
            if (!string.IsNullOrEmpty(strID)) xmNew.SetAttribute("ID", strID);
            if (!string.IsNullOrEmpty(strURL)) xmNew.SetAttribute("URL", strURL);
            if (!string.IsNullOrEmpty(strDestination)) xmNew.SetAttribute("Destination", strDestination);
            if (!string.IsNullOrEmpty(strFilePath)) xmNew.SetAttribute("FilePath", strFilePath);
            if (!string.IsNullOrEmpty(strType)) xmNew.SetAttribute("ItemType", strType);
            // Appended last, so the entry added most recently is the one GetDownLoadID reads.
            root.AppendChild(xmNew);
        }

        public int GetDownLoadID()
        {
            // An empty queue starts at 10; otherwise the next ID is one past the last child's, so
            // with IDs 10, 11 and 14 queued it returns 15.
            int nCount = XmlDownloadDoc.DocumentElement.ChildNodes.Count;
            if (nCount == 0) return 10;
            XmlElement xmLast = XmlDownloadDoc.DocumentElement.ChildNodes[nCount - 1] as XmlElement;
            string strLastID = xmLast.GetAttribute("ID");
            // The last child must carry a numeric ID; int.Parse throws on the empty value a
            // missing ID gives. Once the last entry finishes and is removed its ID can be handed
            // out again.
            int nLastID = int.Parse(strLastID);
            return nLastID + 1;
        }
		
        /// <summary>
        /// Appends every queued DownloadFile to the list; UpdateDetails calls it only for a
        /// Downloading node.
        /// </summary>
        private void UpdateDownloadDetails()
        {
            string strQueryText = string.Format(".//DownloadFile");
            XmlNodeList xnList = XmlDownloadDoc.SelectNodes(strQueryText);
            foreach (XmlNode xmNode in xnList)
            {
                m_DataDetails.Add(xmNode as XmlElement);
            }
        }

        public void UpdateDownloadStatus(int ID, int nCurSize)
        {
            // The ID is formatted into a double-quoted XPath literal and matched against the ID
            // attribute text.
            string strQueryText = string.Format(".//DownloadFile[@ID=\"{0}\"]", ID);
            XmlNode xmN = XmlDownloadDoc.SelectSingleNode(strQueryText);
            if (xmN == null) return;
            XmlElement xmDown = xmN as XmlElement;
            string strLength = xmDown.GetAttribute("Length");
            int nLength = int.Parse(strLength);
            // The percentage uses integer maths and truncates: nCurSize 1500 of Length 4000 gives
            // 150000 / 4000 = 37. Length must be a non-zero integer string. The multiply is done in
            // long, so files over 21 million bytes do not overflow.
            int progress = (int)((long)nCurSize * 100 / nLength);
            xmDown.SetAttribute("Progress", progress.ToString());
        }
        #endregion
        #region InternetDetails
        /// <summary>
        /// Looks up a queued download by the ID text of a list row; rows without an ID give "",
        /// which matches only a DownloadFile with an empty ID attribute.
        /// </summary>
        private XmlElement GetDownStatus(string strID)
        {
            string strQueryText = string.Format(".//DownloadFile[@ID=\"{0}\"]", strID);

            return XmlDownloadDoc.SelectSingleNode(strQueryText) as XmlElement;
        }
		
        /// <summary>
        /// Uses only the first Media that matches the condition, records its URL, and loads its
        /// details file into m_InternetStoreDetailsXML, replacing what was loaded before. Each
        /// MusicFile is added to the list and then given its download progress. The matching Media
        /// must exist, as its attributes are read without a null check.
        /// </summary>
        private void UpdateInternetDetails(string strCondition)
        {
            if (string.IsNullOrEmpty(strCondition))
                return;
            string strQueryText = string.Format(".//Media[{0}]", strCondition);
            XmlElement xmMedia = m_MMDatabase.SelectSingleNode(strQueryText) as XmlElement;
            string strLocation = xmMedia.GetAttribute("Location");
            m_CurrentUrl = xmMedia.GetAttribute("URL");
            if (File.Exists(strLocation))
            {
                m_InternetStoreDetailsFileLoc = strLocation;
                m_InternetStoreDetailsXML.Load(m_InternetStoreDetailsFileLoc);
            }
            else
            {
                // A missing details file leaves the list as it was; m_CurrentUrl already points at
                // the new store.
                return;
            }

            strQueryText = string.Format(".//MusicFile");
            XmlNodeList xnList = m_InternetStoreDetailsXML.SelectNodes(strQueryText);
            XmlElement xmFile;
            foreach (XmlNode xmNode in xnList)
            {
                xmFile = xmNode as XmlElement;
                m_DataDetails.Add(xmFile);
            }
            UpdateInternetDetails();
        }
		
        /// <summary>
        /// Copies the Progress of each queued download onto the list row with the same ID; a queued
        /// download still at "0" is shown as "1". Rows with no matching download keep their own
        /// Progress.
        /// </summary>
        public void UpdateInternetDetails()
        {
            // update the Internet Store list
            int nCount = m_DataDetails.Count;
            for (int i = 0; i < nCount; i++)
            {
                XmlElement xm = m_DataDetails[i];
                if (xm != null)
                {
                    XmlElement xmDown = GetDownStatus(xm.GetAttribute("ID"));
                    if (xmDown != null)
                    {
                        string strProg = xmDown.GetAttribute("Progress");
                        if (strProg == "0")
                            strProg = "1";
                        xm.SetAttribute("Progress", strProg);
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Returns the details-file path of the store behind a leaf: its first MediaRef Key leads
        /// to the Media, whose Location is returned only if that file exists. A leaf without a
        /// MediaRef or a missing file gives "". The Media must exist, as it is read without a null
        /// check.
        /// </summary>
        public string GetCurrentInternetDetailsLoc(XmlElement xmHeader)
        {
            String loc = "";
            string strQueryText = string.Format(".//MediaRef");
            XmlNode xmlNode = xmHeader.SelectSingleNode(strQueryText);
            if (xmlNode == null) return loc;
            string strKey = (xmlNode as XmlElement).GetAttribute("Key");
            string strCondition = string.Format("@Key=\"{0}\"", strKey);
            strQueryText = string.Format(".//Media[{0}]", strCondition);
            XmlElement xmMedia = m_MMDatabase.SelectSingleNode(strQueryText) as XmlElement;
            string strLocation = xmMedia.GetAttribute("Location");
            if (File.Exists(strLocation))
            {
                loc = strLocation;
            }
            return loc;
        }
        /// <summary>
        /// Reports whether a media element is already known: true when its Location is in the
        /// database; otherwise the non-empty attributes other than Location and Key become an
        /// and-condition, Title='A' and Artist='B' for example, and a match counts only if it is
        /// the element itself or lies under the same device node.
        /// </summary>
        private bool IsExistMedia(XmlElement xmMedia) 
        {
            string strPathName = xmMedia.GetAttribute("Location");
            if (string.IsNullOrEmpty(strPathName))
                return false;

            if (IsExistMedia(strPathName))
                return true;

            string strCondition = "";
            foreach (XmlAttribute xmAttr in xmMedia.Attributes)
            {
                if (string.IsNullOrEmpty(xmAttr.Value))
                    continue;
                if ("Location" == xmAttr.Name || "Key" == xmAttr.Name)
                    continue;
                if (string.IsNullOrEmpty(strCondition))
                    strCondition = string.Format("@{0}='{1}'", xmAttr.Name, xmAttr.Value);
                else
                    strCondition += string.Format(" and @{0}='{1}'", xmAttr.Name, xmAttr.Value);
            }
            if (string.IsNullOrEmpty(strCondition))
                return false;
            string strQueryText = string.Format("//Media[{0}]", strCondition);
            XmlElement xmMediaExist = m_MMDatabase.SelectSingleNode(strQueryText) as XmlElement;
            
            if (xmMediaExist.Equals(xmMedia))
                return true;
            
            return IsInTheSameDeviceNode(xmMedia, xmMediaExist);
        }
        /// <summary>
        /// Exact, case-sensitive match on Location; GetExistMedia compares lowercased paths
        /// instead.
        /// </summary>
        private bool IsExistMedia(string strPathName)
        {
            string strQueryText = string.Format("//Media[@Location=\"{0}\"]", strPathName);
            XmlNode xmNode = m_MMDatabase.SelectSingleNode(strQueryText);
            return !(null == xmNode);
        }

        /// <summary>
        /// True when any Node in the master document has ExtType UDISK, available or not.
        /// </summary>
        public bool IsExistUDisk()
        {
            string strQueryText = string.Format("//Node[@ExtType=\"UDISK\"]");
            XmlNode xmNodeSyncDevice = m_DataMaster.Document.SelectSingleNode(strQueryText);
            if (xmNodeSyncDevice != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the database and the master tree to the paths given at construction; the master
        /// file receives the localized headers and the PC device TargetFormat set by the Master
        /// setter.
        /// </summary>
        public void SaveDatabase()
        {
            m_MMDatabase.Save(m_strMediaDatabasePathname);
            m_DataMaster.Document.Save(m_strMMTemplatePathname);
        }
        
        /// <summary>
        /// Builds context menu data for a tree or list item. The nearest Node with CMTarget names
        /// the target device types; each matching tree device is cloned with only the menu children
        /// whose attribute contains one of the semicolon-separated tokens. ListViewCM first adds a
        /// menu for the item's own node from its ListViewCMSelf entries. Attribute names other than
        /// TreeViewCM, ListViewCM and UpgradeCM find no targets and add nothing further.
        /// </summary>
        internal void GetContextMenu(string strAttribute, string strCommaCondition, XmlElement xmSource, ref Details DataContextMenu)
        {
            string strQueryText = string.Format("ancestor-or-self::Node[@CMTarget]");
            XmlElement xmPDevice = xmSource.SelectSingleNode(strQueryText) as XmlElement;
            if (xmPDevice == null)
                return ;
            string strCond = "";
            // The self menu comes from the nearest node at or above the CMTarget node whose
            // ListViewCMSelf contains a token, cloned keeping only children that carry
            // ListViewCMSelf and match.
            if ("ListViewCM" == strAttribute)
            {
                strCond = FormatContextCondition("ListViewCMSelf", strCommaCondition);
                strQueryText = string.Format("ancestor-or-self::Node[{0}]", strCond);
                XmlNode xmSelf = xmPDevice.SelectSingleNode(strQueryText);
                if (xmSelf != null)
                {
                    strCond = string.Format("./*[@{0} and ({1})]", "ListViewCMSelf", strCond);
                    XmlElement xmC = CloneNodeContextMenu(strCond, xmSelf);
                    DataContextMenu.Add(xmC);
                }
            }

            // CMTarget "PDDevice;PCDevice" becomes @Type='PDDevice'or @Type='PCDevice'; without
            // CMTarget no targets are collected.
            strCond = GetContextMenuTargetsQueryText(xmPDevice);
            if (string.IsNullOrEmpty(strCond))
                return;

            XmlNodeList xnTargets = null;
            switch (strAttribute)
            {
                case "TreeViewCM":
                case "ListViewCM":
                    // Tree and list menus target devices of the listed types that have a
                    // TargetFormat and are marked available.
                    strQueryText = string.Format(".//TreeNode/Node[{0} and @TargetFormat and @Available='True']", strCond);
                    xnTargets = m_DataMaster.Document.SelectNodes(strQueryText);
                    break;
                case "UpgradeCM":
                    // Upgrade menus ignore the CMTarget types and take every PDDevice whose
                    // UpgradeCM attribute contains a token.
                    strCond = FormatContextCondition(strAttribute, strCommaCondition);
                    strQueryText = string.Format(".//TreeNode/Node[@Type='PDDevice' and ({0})]", strCond);
                    xnTargets = m_DataMaster.Document.SelectNodes(strQueryText);
                    break;
            }
            if (xnTargets == null)
                return;

            strCond = FormatContextCondition(strAttribute, strCommaCondition);
            if (string.IsNullOrEmpty(strCond))
                return;
            // Keeps only children that carry the menu attribute and contain one of the tokens, so
            // a child without the attribute is dropped even when the condition alone would match
            // it.
            strCond = string.Format("./*[@{0} and ({1})]", strAttribute, strCond);

            foreach (XmlNode xmNet in xnTargets)
            {
                XmlElement xmMenuItem = CloneNodeContextMenu(strCond, xmNet);
                DataContextMenu.Add(xmMenuItem);
            }
        }

        private string FormatContextCondition(string strAttribute, string strCommaCondition)
        {
            string[] strConditions = strCommaCondition.Split(';');
            string strArg = "";
            foreach (string strCon in strConditions)
            {
                string arg = string.Format("contains(@{0},'{1}')", strAttribute, strCon);
                if (string.IsNullOrEmpty(strArg))
                    strArg = arg;
                else
                    strArg = strArg + " or " + arg;
            }
            return strArg;
        }

        /// <summary>
        /// Copies the node with its attributes but not its children, then recursively appends
        /// copies of the children matching the condition, so the result is the matching branches
        /// only; anything below a non-matching child is dropped. The copies belong to the master
        /// document but are not attached to it.
        /// </summary>
        private XmlElement CloneNodeContextMenu(string strContainCondition, XmlNode xnBeClone)
        {
            XmlElement xmNew = xnBeClone.CloneNode(false) as XmlElement;
            XmlNodeList xnList = xnBeClone.SelectNodes(strContainCondition);
            foreach (XmlNode xmNode in xnList)
            {
                XmlElement xmSelfNew = CloneNodeContextMenu(strContainCondition, xmNode);
                xmNew.AppendChild(xmSelfNew);
            }
            return xmNew;
        }

        private string GetContextMenuTargetsQueryText(XmlElement xmDeviceParent)
        {
            string strType = xmDeviceParent.GetAttribute("CMTarget");
            string strText = "";
            if (!string.IsNullOrEmpty(strType))
            {
                string[] types = strType.Split(';');
                foreach (string t in types)
                {
                    if (string.IsNullOrEmpty(strText))
                        strText = string.Format("@Type='{0}'", t);
                    else
                        strText += string.Format("or @Type='{0}'", t);
                }
            }
            return strText;
        }

        /// <summary>
        /// Maps a clicked menu item back to the live tree: menu items are detached copies, so the
        /// DeviceKey is read from the copy's own ancestors, the device node with that key is found
        /// under TreeNode, and the first element below it with the same Type and Header is
        /// returned. Returns null when the copy has no DeviceKey ancestor.
        /// </summary>
        internal XmlElement ReverseContextMenu(XmlElement xmContextMenu)
        {
            string strQueryText = string.Format("ancestor-or-self::*[@DeviceKey]");
            XmlNode xmDevice = xmContextMenu.SelectSingleNode(strQueryText);
            if (xmDevice == null)
                return null;
            strQueryText = string.Format("//TreeNode/Node[@DeviceKey='{0}']", (xmDevice as XmlElement).GetAttribute("DeviceKey"));
            xmDevice = m_DataMaster.Document.SelectSingleNode(strQueryText);
            strQueryText = string.Format("descendant-or-self::*[@Type='{0}' and @Header='{1}']", xmContextMenu.GetAttribute("Type"), xmContextMenu.GetAttribute("Header"));
            return xmDevice.SelectSingleNode(strQueryText) as XmlElement;
        }


        /// <summary>
        /// Returns a new list of the Media referenced anywhere below the source, optionally
        /// filtered to one Type; a source with no MediaRef gives an empty list. The caller's list
        /// is not involved.
        /// </summary>
        internal Details GetMedias(XmlElement xmSource, string strType)
        {
            Details dt = new Details();
            string strQueryText = string.Format(".//MediaRef");
            XmlNodeList xnList = xmSource.SelectNodes(strQueryText);
            if (xnList.Count == 0)
            {
                return dt;
            }
            string strCondition = "";
            
            foreach (XmlNode xmNode in xnList)
            {
                string strKey = (xmNode as XmlElement).GetAttribute("Key");
                if (!string.IsNullOrEmpty(strKey))
                {
                    if (string.IsNullOrEmpty(strCondition))
                        strCondition = string.Format("@Key=\"{0}\"", strKey);
                    else
                        strCondition += string.Format("or @Key=\"{0}\"", strKey);
                }
            }
            // Media come back in database order, not in the order of the references.
            strQueryText = string.Format(".//Media[{0}]", strCondition);
            xnList = m_MMDatabase.SelectNodes(strQueryText);
            XmlElement xtMedia;
            if (xnList.Count > 0)
            {
                foreach (XmlNode xmNode in xnList)
                {
                    if (string.IsNullOrEmpty(strType))
                        dt.Add(xmNode as XmlElement);
                    else
                    {
                        xtMedia = xmNode as XmlElement;
                        if (xtMedia.GetAttribute("Type") != strType)
                            continue;
                        dt.Add(xtMedia);
                    }
                }
            }
            return dt;
        }


        /// <summary>
        /// Builds the destination path for copying a media file to a target. The format element is
        /// the first node at or below the target with the media's Type and a TargetFormat, or else
        /// a Playlists node at or above it; the TargetFormat values from there up to the root are
        /// joined outermost first. With device E:\ and a Music node Music\{Artist}\{FileName},
        /// Artist Pop and Location C:\a\song.mp3, the result is E:\Music\Pop\song.mp3. With no
        /// format element the result is "".
        /// </summary>
        internal string SynMediaToTarget(XmlElement xmTarget, XmlElement xmMedia)
        {
            string strQueryText = string.Format("descendant-or-self::*[@Type='{0}' and @TargetFormat]", xmMedia.GetAttribute("Type"));
            XmlElement xmFormat = xmTarget.SelectSingleNode(strQueryText) as XmlElement;
            if (xmFormat == null)
            {
                strQueryText = string.Format("ancestor-or-self::*[@Type='Playlists' and @TargetFormat]");
                xmFormat = xmTarget.SelectSingleNode(strQueryText) as XmlElement;
            }
            string targetPath = "";
            while (xmFormat != null)
            {
                if (xmFormat.HasAttribute("TargetFormat"))
                {
                    string targetFormat = xmFormat.GetAttribute("TargetFormat");
                    if (string.IsNullOrEmpty(targetPath))
                    {
                        targetPath = targetFormat;
                    }
                    else
                    {
                        // Only the outer parts get a backslash added; an outer TargetFormat that
                        // is empty, as AddPortableDevice sets for WPD and disk drives, adds a
                        // single leading backslash.
                        if (!targetFormat.EndsWith("\\"))
                            targetFormat += '\\';
                        targetPath = targetFormat + targetPath;
                    }
                }
                xmFormat = xmFormat.ParentNode as XmlElement;
            }

            // Every attribute fills its own {Name} placeholder, so {FileName} is filled here if
            // the Media has a FileName attribute, and otherwise from Location below.
            foreach (XmlAttribute xmAttr in xmMedia.Attributes)
            {
                string strReplaceValue = "{" + xmAttr.Name + "}";
                targetPath = targetPath.Replace(strReplaceValue, xmAttr.Value);
            }
            
            string strLocation = xmMedia.GetAttribute("Location");
            strLocation = Path.GetFileName(strLocation);
            targetPath = targetPath.Replace("{FileName}", strLocation);
            return targetPath;
        }
		
		//This function is not thread-safe, thread which calls this function have to check the access first!!
        internal bool GetExtensions(XmlElement xmHeader, ref Dictionary<string, string> dt)
        {
            // Collects file extensions keyed by Header. When the header itself has a non-empty
            // FileExtensions only that one entry is added; otherwise every descendant carrying the
            // attribute is added, empty values included. A repeated Header overwrites the earlier
            // entry, and the result counts entries the caller's dictionary already had.
            string strExtensions = xmHeader.GetAttribute("FileExtensions");
            if (!string.IsNullOrEmpty(strExtensions))
            {
                string strHeader = xmHeader.GetAttribute("Header");
                dt[strHeader] = strExtensions;
                return true;
            }
            string strQueryText = string.Format(".//*[@FileExtensions]");
            XmlNodeList xnList = xmHeader.SelectNodes(strQueryText);
            foreach (XmlNode xmNode in xnList)
            {
                strExtensions = (xmNode as XmlElement).GetAttribute("FileExtensions");
                string strHeader = (xmNode as XmlElement).GetAttribute("Header");
                dt[strHeader] = strExtensions;
            }
            return dt.Count > 0;
        }

        /// <summary>
        /// Adds each path to the database and tree without touching the list, then empties the list
        /// and rebuilds it from m_CurrentMaster; with no current node the list is left empty.
        /// </summary>
        internal void AddMedia(StringCollection sc, XmlElement xmHeader)
        {
            Details d = new Details();
            XmlElement xmE;
            foreach (string str in sc)
            {
                xmE = AddMedia(str, xmHeader, false);
                if (xmE != null)
                    d.Add(xmE);
            }
            this.Details.Clear();
            UpdateDetails(m_CurrentMaster);
        }
        /// <summary>
        /// Media dropped on a Playlist leaf get a plain MediaRef each, without the existing-key
        /// check Save2Playlist makes; any other header files each Media through UpdateMaster.
        /// </summary>
        internal void AddMedia(Details dMedias, XmlElement xmHeader)
        {
            string strType = xmHeader.GetAttribute("Type");
            if ("Playlist" == strType)
            {
                XmlElement xmMediaRef;
                foreach (XmlElement xmEle in dMedias)
                {
                    xmMediaRef = xmHeader.OwnerDocument.CreateElement("MediaRef");
                    xmMediaRef.SetAttribute("Key", xmEle.GetAttribute("Key"));
                    xmHeader.AppendChild(xmMediaRef);
                }
                return;
            }

            foreach (XmlElement xmEle in dMedias)
            {
                UpdateMaster(xmEle, xmHeader);
            }
        }
        /// <summary>
        /// Files a Media under a tree node and returns the new MediaRef, or null when the key is
        /// already there. The media's attribute names are matched against the Types of grouping
        /// nodes below the target, such as Artist or Album, and a copy of the reference goes into
        /// the leaf whose Header equals the value, a leaf being created from the Attribute template
        /// when none exists. With no grouping node matched, the reference goes directly under the
        /// target. Exceptions are swallowed.
        /// </summary>
        internal XmlElement UpdateMaster(XmlElement xmMedia, XmlElement xmHeader)
        {
            XmlElement xmMediaRef = null;
            try
            {
                XmlNode xmCurrent = xmHeader;
                string strQueryText = "";
                // A Music Media dropped on, say, a Playlists node is redirected to the first node
                // of Type Music inside the same device.
                if (xmHeader.GetAttribute("Type") != xmMedia.GetAttribute("Type"))
                {
                    strQueryText = string.Format("ancestor-or-self::*[@DeviceKey]");
                    XmlNode xmIn = xmHeader.SelectSingleNode(strQueryText);
                    strQueryText = string.Format(".//*[@Type=\"{0}\"]", xmMedia.GetAttribute("Type"));
                    xmCurrent = xmIn.SelectSingleNode(strQueryText);
                }
                strQueryText = string.Format(".//*[@Key=\"{0}\"]", xmMedia.GetAttribute("Key"));
                // Any descendant with this Key counts, so a Media already grouped anywhere under
                // the target is not added again.
                if (xmCurrent.SelectSingleNode(strQueryText) != null)
                    return xmMediaRef;
                xmMediaRef = m_DataMaster.Document.CreateElement("MediaRef");
                
                string strKey = xmMedia.GetAttribute("Key");
                xmMediaRef.SetAttribute("Key", strKey);
                
                bool bIsNewNode = true;

                // Every attribute is checked, so one Media can be filed under Artist, Album and
                // Genre leaves at once, each holding its own copy of the reference.
                foreach (XmlAttribute xmAttribute in xmMedia.Attributes)
                {
                    strQueryText = string.Format(".//*[@Type=\"{0}\"]", xmAttribute.Name);
                    XmlNode xmTargetHeader = xmCurrent.SelectSingleNode(strQueryText);
                    if (xmTargetHeader != null)
                    {
                        bIsNewNode = false;
                        // The leaf is found by comparing headers, not by an XPath literal, so a
                        // value holding a quote finds the leaf made with that same value.
                        XmlNode xmTargetHeaderNode = null;
                        foreach (XmlElement xmHeaderNode in xmTargetHeader.SelectNodes(".//*[@Header]"))
                        {
                            if (xmHeaderNode.GetAttribute("Header") == xmAttribute.Value)
                            {
                                xmTargetHeaderNode = xmHeaderNode;
                                break;
                            }
                        }
                        if (xmTargetHeaderNode == null)
                        {
                            // GetTemplateLeaf throws when the template is missing; the outer catch
                            // then returns the reference that has not been attached.
                            XmlElement xmLeaf = GetTemplateLeaf("Attribute", xmHeader);
                            if (xmLeaf == null)
                                break;
                            xmLeaf.SetAttribute("Type", xmAttribute.Name);
                            xmLeaf.SetAttribute("Header", xmAttribute.Value);
                            xmTargetHeader.AppendChild(xmLeaf);
                            xmTargetHeaderNode = xmLeaf;
                        }

                        // A node has only one parent, so each group gets a separate copy; the
                        // returned reference is attached only in the no-group case.
                        XmlElement xmMARef = xmMediaRef.CloneNode(true) as XmlElement;
                        try
                        {
                            xmTargetHeaderNode.AppendChild(xmMARef);
                        }
                        catch (Exception exp)
                        {
                            MessageBox.Show(exp.Message);
                        }
                    }
                }
                if (bIsNewNode)
                {
                    xmCurrent.AppendChild(xmMediaRef);
                }
                return xmMediaRef;
            }
            catch (Exception)
            {
            }
            return xmMediaRef;
        }
        /*
         * This method is not thread safe, if you want this method called by other thread instead of principal thread, you MUST invoke it!
		 * If you call this method by a Asyn dispatcher, you MUST wait this call return!
         */
        
        public XmlElement Add2DatabaseAndUpdateMaster(XmlElement xmAnotherDocumentMedia, XmlElement xmHeader, bool bUpdateDetails)
        {
            // Imports a Media from another document into the database and files it in the tree.
            // The imported copy is appended only when no Media has its Key yet; otherwise it stays
            // unattached but is still used for the tree and the list. It is added to the list only
            // when the current node now references the key.
            if (xmAnotherDocumentMedia == null)
                return null;
            XmlElement xmNewMedia = m_MMDatabase.ImportNode(xmAnotherDocumentMedia,true) as XmlElement;
            string strKey = xmNewMedia.GetAttribute("Key");
            string strQueryText = string.Format("//Media[@Key='{0}']", strKey);
            if (m_MMDatabase.SelectSingleNode(strQueryText) == null)
            {
                XmlNode xmDb = m_MMDatabase.SelectSingleNode("//MediaDatabase");
                xmDb.AppendChild(xmNewMedia);
            }
            XmlElement xmMediaRef = UpdateMaster(xmNewMedia, xmHeader);
            if (bUpdateDetails && m_CurrentMaster != null)
            {
                strQueryText = string.Format(".//MediaRef[@Key='{0}']", strKey);
                if (m_CurrentMaster.SelectSingleNode(strQueryText) != null)
                {
                    m_DataDetails.Add(xmNewMedia);
                }
            }
            return xmMediaRef;
        }

        /// <summary>
        /// Adds one file: a missing file or any exception gives null. A file already in the
        /// database, matched case-insensitively, is only filed in the tree and the list is not
        /// touched; a new file is described by aMediaInfo and goes through
        /// Add2DatabaseAndUpdateMaster.
        /// </summary>
        internal XmlElement AddMedia(string strPathName, XmlElement xmHeader, bool bUpdateDetails)
        {
            XmlElement xmMediaRef=null;
            try
            {
                XmlElement xmExistMedia = null;
                if (!File.Exists(strPathName))
                    return null;

                xmExistMedia = GetExistMedia(strPathName);
                if (xmExistMedia == null)
                {
                    xmExistMedia = aMediaInfo.GetDescription(strPathName);
                    xmMediaRef = Add2DatabaseAndUpdateMaster(xmExistMedia, xmHeader, bUpdateDetails);
                }
                else
                {
                    xmMediaRef = UpdateMaster(xmExistMedia, xmHeader);
                }
                
            }
            catch (Exception)
            {
            }
            return xmMediaRef;
        }

        /// <summary>
        /// Case-insensitive Location lookup: the stored value is lowered with translate over the
        /// letters A to Z and the argument with ToLower, so C:\Music\A.MP3 finds c:\music\a.mp3.
        /// The path goes in a double-quoted literal.
        /// </summary>
        private XmlElement GetExistMedia(string strPathName)
        {
            string strQueryText = string.Format("//Media[translate(@Location, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')=\"{0}\"]", strPathName.ToLower());
            XmlNode xmNode = m_MMDatabase.SelectSingleNode(strQueryText);
            return xmNode as XmlElement;
        }

        /// <summary>
        /// True when a node is shown and either it is the header itself or the query for an element
        /// of the header's Type finds one from the shown node.
        /// </summary>
        private bool MustUpdateCurrentDetails(XmlElement xmHeader)
        {
            if (m_CurrentMaster == null)
                return false;
            if (m_CurrentMaster == xmHeader)
                return true;
            string strQueryText = string.Format("//*[@Type=\"{0}\"]", xmHeader.GetAttribute("Type"));
            return null != m_CurrentMaster.SelectSingleNode(strQueryText);
        }
        
        /// <summary>
        /// Uses a throwaway list, so the check leaves the caller's collections alone.
        /// </summary>
        internal bool IsPortableDeviceExist(string strType)
        {
            Details ds = new Details();
            GetPortableDevices(strType, ref ds);
            return ds.Count > 0;
        }

        internal void GetPortableDevices(string strType, ref Details dDevices)
        {
            strType = strType.ToUpper();
            string[] strTypes = strType.Split('|');
            string strQueryText = "";
            string strTmp = "";
            foreach (string s in strTypes)
            {
                strTmp = "";
                switch (s)
                {
                    case "ALL":
                        strTmp = string.Format("@ExtType='UDISK' or @ExtType='MTP' or @ExtType='ADFU'");
                        break;
                    case "UDISK":
                    case "MTP":
                    case "ADFU":
                        strTmp = string.Format("@ExtType='{0}'", s);
                        break;
                    default:
                        break;
                }
                if (!string.IsNullOrEmpty(strTmp))
                {
                    if (string.IsNullOrEmpty(strQueryText))
                        strQueryText = strTmp;
                    else
                        strQueryText += string.Format("or {0}", strTmp);
                }
                
            }
            if (string.IsNullOrEmpty(strQueryText))
                return;
            strQueryText = string.Format("//TreeNode/Node[@Type='PDDevice' and @Available='True' and ( {0} )]", strQueryText);

            XmlNodeList xnList = m_DataMaster.Document.SelectNodes(strQueryText);
            foreach (XmlNode xmDevice in xnList)
            {
                dDevices.Add(xmDevice as XmlElement);
            }
        }

        /// <summary>
        /// Returns the device node for a key, creating it from the Template Node whose Available
        /// text matches the flag, bool.ToString giving True or False. The clone is adjusted by
        /// device kind, inserted into TreeNode ahead of the Synchronize group, and the provider is
        /// refreshed so bound views pick up the change.
        /// </summary>
        internal XmlElement AddPortableDevice(string strType, string strKey, bool bIsAvailable)
        {
            string strQueryText = string.Format("/MediaManagerDatabase/TreeNode/Node[@DeviceKey='{0}']", strKey);
            XmlNode xmDevice = m_DataMaster.Document.SelectSingleNode(strQueryText);
            if (xmDevice != null)
                return xmDevice as XmlElement;
            strQueryText = string.Format("//Template/Node[@Available=\"{0}\"]", bIsAvailable.ToString());
            xmDevice = m_DataMaster.Document.SelectSingleNode(strQueryText);
            XmlElement xmTemplate = xmDevice.CloneNode(true) as XmlElement;
            xmTemplate.SetAttribute("DeviceKey", strKey);

            switch (strType)
            {
                // WPD devices become MTP with an empty TargetFormat, and their picture and library
                // views are switched to the MTP variants of those list view resources.
                case "WPD":
                    xmTemplate.SetAttribute("ExtType", "MTP");
                    xmTemplate.SetAttribute("TargetFormat", "");
                    Dictionary<string, string> dKeys = new Dictionary<string, string>();
                    dKeys["PictureView"] = "MTPPictureView";
                    dKeys["MediaLibView"] = "MTPMediaLibView";
                    foreach (string key in dKeys.Keys)
                    {
                        strQueryText = string.Format("descendant-or-self::*[@ListViewResource='{0}']", key);
                        XmlNodeList xnList = xmTemplate.SelectNodes(strQueryText);
                        foreach (XmlNode xmNode in xnList)
                        {
                            (xmNode as XmlElement).SetAttribute("ListViewResource", dKeys[key]);
                        }
                    }
                    break;
                case "DiskDrive":
                    xmTemplate.SetAttribute("TargetFormat", "");
                    xmTemplate.SetAttribute("ExtType", "UDISK");
                    xmTemplate.SetAttribute("UpgradeCM", "True");
                    break;
                // Firmware-mode devices lose their target path, context menu and every child node,
                // leaving a bare node that only offers the upgrade menu.
                case "ADFU":
                case "ADFU_WINUSB":
                    xmTemplate.RemoveAttribute("TargetFormat");
                    xmTemplate.RemoveAttribute("ContextMenuResource");
                    xmTemplate.SetAttribute("ExtType", "ADFU");
                    xmTemplate.SetAttribute("UpgradeCM", "True");
                    // Children are removed from the last index down so the indexes still to visit
                    // stay valid.
                    for (int i = xmTemplate.ChildNodes.Count - 1; i >= 0; i--)
                    {
                        XmlNode xmChild = xmTemplate.ChildNodes[i];
                        xmTemplate.RemoveChild(xmChild);
                    }
                    break;
                default:
                    
                    break;
            }
            strQueryText = string.Format("/MediaManagerDatabase/TreeNode");
            XmlNode xmTreeRoot = m_DataMaster.Document.SelectSingleNode(strQueryText);
            strQueryText = string.Format("/MediaManagerDatabase/TreeNode/Node[@Type='Synchronize']");
            XmlNode xmSynGroup = m_DataMaster.Document.SelectSingleNode(strQueryText);
            // If no Synchronize node exists, InsertBefore with a null reference appends the device
            // at the end of TreeNode.
            xmTreeRoot.InsertBefore(xmTemplate, xmSynGroup);
            m_DataMaster.Refresh();

            return xmTemplate;

        }
        /// <summary>
        /// For an unavailable device the first unavailable placeholder node under TreeNode is
        /// removed whatever the key; for an available one the node with that DeviceKey is. Nothing
        /// happens if no node matches.
        /// </summary>
        internal void RemovePortableDevice(string strKey, bool bIsAvailable) 
        {
            string strQueryText = "";
            if (!bIsAvailable)
            {
                strQueryText = string.Format("/MediaManagerDatabase/TreeNode/Node[@Available='{0}']", bIsAvailable.ToString());
            }
            else
            {
                strQueryText = string.Format("/MediaManagerDatabase/TreeNode/Node[@DeviceKey='{0}']", strKey);
            }
            XmlNode xmTemplate = m_DataMaster.Document.SelectSingleNode(strQueryText);
            if (xmTemplate == null)
                return;
            XmlNode xmParent = xmTemplate.ParentNode;
            xmParent.RemoveChild(xmTemplate);
        }

        /// <summary>
        /// Removes every available device node of the given types, using the same type string rules
        /// as GetPortableDevices.
        /// </summary>
        internal void RemovePortableDevice(string strType)
        {
            Details ds = new Details();
            GetPortableDevices(strType, ref ds);
            foreach (XmlElement xmTemplate in ds)
            {
                xmTemplate.ParentNode.RemoveChild(xmTemplate);
            }             
        }

        /// <summary>
        /// Finds the first Leaf anywhere in the master tree with this LocType and Type, such as the
        /// local Music leaf.
        /// </summary>
        internal XmlElement GetTreeItem(string strLocType, string strType)
        {
            string strQueryText = string.Format(".//Leaf[@LocType=\"{0}\" and @Type=\"{1}\"]",strLocType, strType);
            return m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
        }
        /*
         * This method is not thread safe, if you want this method called by other thread instead of principal thread, you MUST invoke it!
		 * If you call this method by a Asyn dispatcher, you MUST wait this call return!
         */
        internal XmlElement GetExistElement(string strType, string strKey, XmlElement xmParent)
        {
            // Only Playlist lookups are done, by Header at or below the parent; any other type, or
            // a null parent, gives null.
            XmlElement xmHeader = null;
            if (xmParent == null)
                return xmHeader;
            string strQueryText = "";
            switch(strType)
            {
                case "Playlist":
                    strQueryText = string.Format("descendant-or-self::Leaf[@Type='{0}'and @Header=\"{1}\"]",strType, strKey);
                    xmHeader = xmParent.SelectSingleNode(strQueryText) as XmlElement;
                    break;
                case "Media":
                    break;
                default:
                    break;
            }
            return xmHeader;
        }
        /// <summary>
        /// The query is absolute, so the header only supplies the document to search. The template
        /// leaf is deep-cloned and returned unattached; a missing template throws.
        /// </summary>
        private XmlElement GetTemplateLeaf(string strType, XmlElement xmHeader)
        {
            string strQueryText = string.Format("//Template/Leaf[@Type='{0}']", strType);
            XmlElement xmNewPList = xmHeader.SelectSingleNode(strQueryText) as XmlElement;
            if (xmNewPList == null) 
                throw new Exception("Template Empty!");
            return xmNewPList.CloneNode(true) as XmlElement;
        }
        /*
         * This method is not thread safe, if you want this method called by other thread instead of principal thread, you MUST invoke it!
		 * If you call this method by a Asyn dispatcher, you MUST wait this call return!
         */
        internal XmlElement AddPlaylist(string strKey, XmlElement xmHeader)
        {
            // Returns the playlist named strKey at or below the header if it exists. Otherwise a
            // new Playlist leaf gets that name as Header and a P_ plus new-GUID PlaylistKey, and
            // goes under the header when it is a Playlists node or under the first Playlists node
            // below it. No Playlists node, or any exception, gives null.
            XmlElement xmPlaylist = null;
            try
            {
                xmPlaylist = GetExistElement("Playlist", strKey, xmHeader);
                if (xmPlaylist != null)
                    return xmPlaylist;

                xmPlaylist = GetTemplateLeaf("Playlist", xmHeader);
                xmPlaylist.SetAttribute("Header", strKey);
                string strPListKey = string.Format("P_{0}",Guid.NewGuid().ToString());
                xmPlaylist.SetAttribute("PlaylistKey", strPListKey);
                XmlNode xmParent = xmHeader;
                string strQueryText;
                if ("Playlists" != xmHeader.GetAttribute("Type"))
                {
                    strQueryText = string.Format(".//Node[@Type='Playlists']");
                    xmParent = xmHeader.SelectSingleNode(strQueryText);
                }
                if (xmParent == null)
                    return null;
                
                xmParent.AppendChild(xmPlaylist);
            }
            catch (Exception)
            {
                xmPlaylist = null;
            }
            return xmPlaylist;
        }
        /// <summary>
        /// Adds a MediaRef for each listed Media the playlist does not already reference, in list
        /// order; existing references are kept.
        /// </summary>
        internal void Save2Playlist(Details PlaylistDetails, XmlElement xmPlaylist)
        {
            string strKey;
            string strQueryText;
            foreach (XmlElement xmMedia in PlaylistDetails)
            {
                strKey = xmMedia.GetAttribute("Key");
                strQueryText = string.Format(".//MediaRef[@Key='{0}']", strKey);
                if (xmPlaylist.SelectSingleNode(strQueryText) == null)
                {
                    XmlElement xmMediaRef = m_DataMaster.Document.CreateElement("MediaRef");
                    xmMediaRef.SetAttribute("Key", strKey);
                    xmPlaylist.AppendChild(xmMediaRef);
                }
            }
        }

        /// <summary>
        /// Appends only the playlist's Music media to the caller's list.
        /// </summary>
        internal void GetAPlaylist(ref Details PlaylistDetails, XmlElement xmPlaylist)
        {
            Details ds = GetMedias(xmPlaylist, "Music");
            foreach (XmlElement xm in ds)
            {
                PlaylistDetails.Add(xm);
            }
        }
		
        //This function is not thread safe!!!
        internal void GetPlaylists(XmlElement xmSource, ref Details cPlaylists)
        {
            // Adds every element of Type Playlist at or below the source, the source itself
            // included, to the caller's list.
            string strQueryText = string.Format("descendant-or-self::*[@Type='Playlist']");
            XmlNodeList xnList = xmSource.SelectNodes(strQueryText);
            foreach (XmlNode xmNode in xnList)
            {
                cPlaylists.Add(xmNode as XmlElement);
            }
        }

        /// <summary>
        /// Removes a playlist from the tree; on an MTP device the playlist file at TargetFormat
        /// plus Playlists\ plus the name plus .pla is deleted first, so a WPD device with an empty
        /// TargetFormat and a playlist Mix gives Playlists\Mix.pla. The playlist must sit below a
        /// node with a DeviceKey.
        /// </summary>
        internal void DeletePlaylist(XmlElement xmPlaylist)
        {
            string strQueryText = string.Format("ancestor-or-self::*[@DeviceKey]");
            XmlElement xmDevice = xmPlaylist.SelectSingleNode(strQueryText) as XmlElement;
            if ("MTP" == xmDevice.GetAttribute("ExtType"))
            {
                string strPlaylist = string.Format("{0}Playlists\\{1}.pla", xmDevice.GetAttribute("TargetFormat"), xmPlaylist.GetAttribute("Header"));
                if (MediaManager.ExternalDevicesAPI.FileEx.Exists(strPlaylist))
                {
                    MediaManager.ExternalDevicesAPI.FileEx.Delete(strPlaylist);
                }

            }

            xmPlaylist.ParentNode.RemoveChild(xmPlaylist);
        }
        //This function is not thread safe, thread which calls this function have to check the access first!!
        internal string GetExtensions(XmlElement xmHeader)
        {
            // Turns the extension lists from GetExtensions into one file-dialog filter: each dot
            // becomes *., so .mp3;.wma becomes *.mp3;*.wma, and the groups are joined with
            // semicolons. No extensions gives "".
            string strAllExtensions = "";
            Dictionary<string, string> dt = new Dictionary<string, string>();
            if (!GetExtensions(xmHeader, ref dt))
                return strAllExtensions;
            string strPattern;
            foreach (string key in dt.Keys)
            {
                strPattern = dt[key];
                strPattern = strPattern.Replace(".", "*.");
                if (string.IsNullOrEmpty(strAllExtensions))
                {
                    strAllExtensions = strPattern;
                }
                else
                {
                    strAllExtensions = strAllExtensions + ";" + strPattern;
                }
            }
            return strAllExtensions;
        }

        //Asyn function to access the UI tree of TreeView, so it must be called by "dispatcher"
        internal void AddMedia(string strPathName, XmlElement xmHeader, Dispatcher dispatcher)
        {
            // Detached headers are ignored. The existence check and media description run on the
            // calling thread; only the database and tree change is queued to the dispatcher, and
            // BeginInvoke returns before that change is made.
            if (xmHeader == null || xmHeader.ParentNode == null)
                return;
            if (!ExternalDevicesAPI.FileEx.Exists(strPathName))
                return;
            XmlElement xmMedia = GetExistMedia(strPathName);
            if (xmMedia == null)
                xmMedia = aMediaInfo.GetDescription(strPathName);
                

            if (dispatcher == null || dispatcher.CheckAccess())
            {
                Add2DatabaseAndUpdateMaster(xmMedia, xmHeader, true);
            }
            else
            {
                dispatcher.BeginInvoke(DispatcherPriority.Send, new Add2DatabaseAndUpdateMasterCallback(Add2DatabaseAndUpdateMaster), xmMedia, xmHeader, true);
            }
        }

        /// <summary>
        /// Checks for a store leaf by its Header text only.
        /// </summary>
        public bool isStoreExist(string StoreName)
        {
            string strQueryText = string.Format(".//Leaf[@Type=\"InternetStore\" and @Header=\"{0}\"]", StoreName);
            XmlNode xmNode = m_DataMaster.Document.SelectSingleNode(strQueryText);
            if (xmNode != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the database Media with this key, or null.
        /// </summary>
        public XmlElement GetStoreMedia(string strKey)
        {
            //find m_MMDatabase
            string strQueryText = string.Format("//Media[@Key=\"{0}\"]", strKey);
            return m_MMDatabase.SelectSingleNode(strQueryText) as XmlElement;
        }

        /// <summary>
        /// Deletes a store: its details file is removed from disk, then its Media, then the leaf
        /// holding the first reference to its key, and both documents are saved. If the tree
        /// reference is missing, false is returned after the Media has already been removed, and
        /// nothing is saved.
        /// </summary>
        public bool DeleteStoreFromDB(string strKey)
        {
            //find m_MMDatabase
            string strQueryText = string.Format("//Media[@Key=\"{0}\"]", strKey);
            XmlElement xmMedia = m_MMDatabase.SelectSingleNode(strQueryText) as XmlElement;
            if (xmMedia == null) return false;
            if (xmMedia.ParentNode == null) return false;
            string strPath = xmMedia.GetAttribute("Location");
            if (File.Exists(strPath))
            {
                File.Delete(strPath);
            }
            xmMedia.ParentNode.RemoveChild(xmMedia);

            //find tree
            strQueryText = string.Format(".//MediaRef[@Key=\"{0}\"]", strKey);
            XmlElement xmRef = m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
            if (xmRef == null) return false;
            if (xmRef.ParentNode == null) return false;
            if (xmRef.ParentNode.ParentNode == null) return false;
            xmRef.ParentNode.ParentNode.RemoveChild(xmRef.ParentNode);
            SaveDatabase();
            return true;
        }

        public void DeleteMediaFromStore(XmlElement xmHeader, string strID)
        {
            // Works on the store file on disk, not on the copy loaded for the shown list. The
            // matching MusicFile is hidden and reset to no destination and zero progress.
            string locationPath = GetCurrentInternetDetailsLoc(xmHeader);

            XmlDocument xmDoc = new XmlDocument();
            xmDoc.Load(locationPath);

            //change target data
            
            string strQueryText = string.Format(".//MusicFile[@ID=\"{0}\"]", strID);
            XmlElement xmFile = xmDoc.SelectSingleNode(strQueryText) as XmlElement;
            if(xmFile!=null)
            {
                xmFile.SetAttribute("Destination", "");
                xmFile.SetAttribute("Progress", "0");
                xmFile.SetAttribute("Visible", "false");
            }
          
            xmDoc.Save(locationPath);
        }

        /// <summary>
        /// Renames the leaf holding the store's first reference to the given element's Name; the
        /// database Media is not changed here.
        /// </summary>
        public bool UpdateStoreProperties(XmlElement xm)
        {
            string strKey = xm.GetAttribute("Key");
            string strQueryText = string.Format(".//MediaRef[@Key=\"{0}\"]", strKey);
            XmlElement xmRef = m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
            if (xmRef == null) return false;
            if (xmRef.ParentNode == null) return false;

            (xmRef.ParentNode as XmlElement).SetAttribute("Header", xm.GetAttribute("Name"));
            return true;
        }

        internal string AddPodcast2DB(string strUrl, string strDir)
        {
            // Returns the path the podcast's details file should be written to, or "" when no
            // Podcast node exists, in which case the Media has already been added to the database.
            XmlElement xmMedia = AddPodcast2MediaDB(strUrl, strDir);
            if (!AddPodcast2Tree(xmMedia, strUrl))
            {
                return "";
            }
            return xmMedia.GetAttribute("Location");
        }
        internal XmlElement AddPodcast2MediaDB(string strUrl, string strDir)
        {
            // new GUID for DownloadStore, don't refer to strFilename 
            string strNewGUID = Guid.NewGuid().ToString();
            string strNewKey = "Podcast_" + strNewGUID;
            // strDir needs its trailing separator: C:\Pod\ gives C:\Pod\Podcast_<guid>.xml. The
            // file itself is not created here.
            string strNewLoc = strDir + strNewKey + ".xml";


            XmlElement xmMediaDB = m_MMDatabase.CreateElement("Media");
            xmMediaDB.SetAttribute("Name", strUrl);
            xmMediaDB.SetAttribute("URL", strUrl);
            xmMediaDB.SetAttribute("Type", "Podcast");
            xmMediaDB.SetAttribute("Key", strNewKey);
            xmMediaDB.SetAttribute("Location", strNewLoc);
            XmlNode xmlDB = m_MMDatabase.SelectSingleNode("//MediaDatabase");
            xmlDB.AppendChild(xmMediaDB);
            return xmMediaDB;
        }
        /// <summary>
        /// Adds a podcast leaf, titled with the given name, under the top-level Node with LocType
        /// Podcast and links it to the Media by Key; false when that node is missing.
        /// </summary>
        internal bool AddPodcast2Tree(XmlElement xmMedia, string strName)
        {
            XmlElement xmLeaf =null;
            // get new Podcast Header
            string strQueryText = string.Format("/MediaManagerDatabase/TreeNode/Node[@LocType='Podcast']");
            XmlNode xmNetMusic = m_DataMaster.Document.SelectSingleNode(strQueryText);
            if (xmNetMusic == null) return false;

            string strKey = xmMedia.GetAttribute("Key");
            xmLeaf = xmNetMusic.OwnerDocument.CreateElement("Leaf");
            xmLeaf.SetAttribute("Header", strName);
            xmLeaf.SetAttribute("Type", "Podcast");
            xmLeaf.SetAttribute("Image", "/Images/Network.ico");
            xmLeaf.SetAttribute("FileExtensions", "");
            xmLeaf.SetAttribute("ContextMenuResource", "cmRefreshPodcast");
            xmLeaf.SetAttribute("ListViewStyleResource", "ListViewTagStyle");
            xmLeaf.SetAttribute("ListViewResource", "PodcastView");

            XmlElement xmMediaRef = xmLeaf.OwnerDocument.CreateElement("MediaRef");
            xmMediaRef.SetAttribute("Key", strKey);
            xmLeaf.AppendChild(xmMediaRef);
            xmNetMusic.AppendChild(xmLeaf);

            return true;
        }
        internal bool AddInternetStore2DB(string strUrl, string strName, string strFilename)
        {
            // The Media is added to the database before the tree; when the tree has no store node
            // the Media stays in the database and false is returned.
            XmlElement xmMedia = AddInternetStore2MediaDB(strUrl, strName, strFilename);
            if (!AddInternetStore2Tree(xmMedia, strName))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Store leaves go under a second-level Node with LocType InternetStore, one level deeper
        /// than the podcast node.
        /// </summary>
        internal bool AddInternetStore2Tree(XmlElement xmMedia, string strName)
        {
            XmlElement xmLeaf =null;
            
            string strQueryText = string.Format("/MediaManagerDatabase/TreeNode/Node/Node[@LocType='InternetStore']");
            XmlNode xmNetMusic = m_DataMaster.Document.SelectSingleNode(strQueryText);
            if (xmNetMusic == null) return false;

            string strKey = xmMedia.GetAttribute("Key");
            xmLeaf = xmNetMusic.OwnerDocument.CreateElement("Leaf");
            xmLeaf.SetAttribute("Header", strName);
            xmLeaf.SetAttribute("Type", "InternetStore");
            xmLeaf.SetAttribute("Image", "/Images/Network.ico");
            xmLeaf.SetAttribute("FileExtensions", "");
            xmLeaf.SetAttribute("ContextMenuResource", "cmNetStoreLogin");
            xmLeaf.SetAttribute("ListViewStyleResource", "ListViewTagStyle");
            xmLeaf.SetAttribute("ListViewResource", "NetMusicView");

            XmlElement xmMediaRef = xmLeaf.OwnerDocument.CreateElement("MediaRef");
            xmMediaRef.SetAttribute("Key", strKey);
            xmLeaf.AppendChild(xmMediaRef);
            xmNetMusic.AppendChild(xmLeaf);

            return true;
        }

        /// <summary>
        /// Unlike podcasts, the details-file path is supplied by the caller and stored as given.
        /// </summary>
        internal XmlElement AddInternetStore2MediaDB(string strUrl, string strName, string strFilename)
        {
            string strNewKey = "InternetStore_" + Guid.NewGuid().ToString();
            
            XmlElement xmMediaDB = m_MMDatabase.CreateElement("Media");
            xmMediaDB.SetAttribute("Name", strName);
            xmMediaDB.SetAttribute("URL", strUrl);
            xmMediaDB.SetAttribute("Type", "InternetStore");
            xmMediaDB.SetAttribute("Key", strNewKey);
            xmMediaDB.SetAttribute("Location", strFilename);
            XmlNode xmlDB = m_MMDatabase.SelectSingleNode("//MediaDatabase");
            xmlDB.AppendChild(xmMediaDB);
            return xmMediaDB;
        }
        //This function is not thread safe, thread which calls this function have to check the access first!!
        internal void AddPlaylist(string strCat, XmlElement xmHeader, Collection<string> Items)
        {
            // Gets or creates the named playlist and appends a reference for each path. A path
            // with no Media in the database is skipped: the lookup returns null, the attribute
            // read throws, and the exception is swallowed. Existing references are not checked, so
            // a repeated path is referenced twice.
            XmlElement cp = AddPlaylist(strCat, xmHeader);
            if (cp == null)
                return;
            StringCollection scItems = new StringCollection();
            XmlElement xmMedium;
            string strMedKey;
            XmlElement xmMediaRef;
            foreach (string str in Items)
            {
                try
                {
                    xmMedium = GetExistMedia(str);
                    strMedKey = xmMedium.GetAttribute("Key");
                    xmMediaRef = xmHeader.OwnerDocument.CreateElement("MediaRef");
                    xmMediaRef.SetAttribute("Key", strMedKey);
                    cp.AppendChild(xmMediaRef);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Wraps a single path in a collection for the collection overload.
        /// </summary>
        internal void AddPlaylist(string strPlaylist, string strMediaPathname, XmlElement xmHeader)
        {
            Collection<string> cItems = new Collection<string>();
            cItems.Add(strMediaPathname);
            AddPlaylist(strPlaylist, xmHeader, cItems);
        }

        internal void AddPlaylist(string strCat, XmlElement xmHeader, Collection<string> Items, Dispatcher dispatcher)
        {
            // Detached headers are ignored; on another thread the call is queued and returns at
            // once.
            if (xmHeader == null || xmHeader.ParentNode == null)
                return;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                AddPlaylist(strCat, xmHeader, Items);
            }
            else
            {
                dispatcher.BeginInvoke(DispatcherPriority.Send, new AddCollectionPlaylistCallback(AddPlaylist), strCat, xmHeader, Items);
            }
        }

        internal void AddPlaylist(string strCat, string strPathname, XmlElement xmHeader, Dispatcher dispatcher)
        {
            // Same queuing rule as the collection overload, for a single path.
            if (xmHeader == null || xmHeader.ParentNode == null)
                return;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                AddPlaylist(strCat, strPathname, xmHeader);
            }
            else
            {
                dispatcher.BeginInvoke(DispatcherPriority.Send, new AddAPlaylistCallback(AddPlaylist), strCat, strPathname, xmHeader);
            }
        }

        //This function is not thread safe!!
        private void DuplicateMediaElement(string strSrc, string strDest, XmlElement xmHeader)
        {
            // Records a copied file: when the destination is already a Location it is only filed
            // under the header. Otherwise the source Media is cloned with the new Location and a
            // Type_GUID key, added beside the source, filed, and listed when the current node is
            // on the same device as the header. The source path must be in the database.
            string strQueryText = string.Format("//Media[@Location=\"{0}\"]", strDest);
            XmlNode xmNode = m_MMDatabase.SelectSingleNode(strQueryText);
            if (xmNode != null)
            {
                UpdateMaster(xmNode as XmlElement, xmHeader);
                return;
            }
            strQueryText = string.Format("//Media[@Location=\"{0}\"]", strSrc);
            xmNode = m_MMDatabase.SelectSingleNode(strQueryText);
            XmlElement xmMedia = xmNode.CloneNode(true) as XmlElement;
            xmMedia.SetAttribute("Location", strDest);
            string strNewKey = string.Format("{0}_{1}", xmMedia.GetAttribute("Type"), Guid.NewGuid().ToString());
            xmMedia.SetAttribute("Key", strNewKey);
            xmNode.ParentNode.AppendChild(xmMedia);
            UpdateMaster(xmMedia, xmHeader);
            if (m_CurrentMaster != null && IsInTheSameDeviceNode(m_CurrentMaster, xmHeader))
            {
                m_DataDetails.Add(xmMedia);
            }
        }
        //Asyn function to access the UI tree of TreeView, so it must be called by "dispatcher".
        internal void DuplicateMediaElement(string strSrc, string strDest, XmlElement xmHeader, Dispatcher dispatcher)
        {
            // Runs at once on the owning thread or when no dispatcher is given; otherwise it is
            // queued and this call returns before the copy is recorded.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                DuplicateMediaElement(strSrc, strDest, xmHeader);
            }
            else
            {
                dispatcher.BeginInvoke(DispatcherPriority.Send, new DuplicateMediaElementCallback(DuplicateMediaElement), strSrc, strDest, xmHeader);
            }
        }

        //This function is not thread safe!!!
        internal void DeleteMediaElement(string strSrc, XmlElement xmHeader)
        {
            // Collects every Media whose Location is exactly this path and deletes them from the
            // database and the whole tree.
            string strQueryText = string.Format("//Media[@Location=\"{0}\"]", strSrc);
            XmlNodeList xnList = m_MMDatabase.SelectNodes(strQueryText);
            Details dt = new Details();
            foreach (XmlNode xmNode in xnList)
            {
                dt.Add(xmNode as XmlElement);
            }
            DeleteMedias(dt, xmHeader, true);
        }
        //Don't invoke this method with Asyn way!
        internal void DeleteMediaElement(string strSrc, XmlElement xmHeader, Dispatcher dispatcher)
        {

            // Runs at once on the owning thread or with no dispatcher; otherwise the deletion is
            // queued and happens after this call returns.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                DeleteMediaElement(strSrc, xmHeader);
            }
            else
            {
                dispatcher.BeginInvoke(DispatcherPriority.Send, new DeleteMediaElementCallback(DeleteMediaElement), strSrc, xmHeader);
            }

        }
        
        /// <summary>
        /// Compares the nearest DeviceKey ancestors of both elements; the first must have one,
        /// since Equals is called on it.
        /// </summary>
        internal bool IsInTheSameDeviceNode(XmlElement xmFirst, XmlElement xmSecond)
        {
            string strQueryText = string.Format("ancestor-or-self::*[@DeviceKey]");
            XmlNode xmDevice1 = xmFirst.SelectSingleNode(strQueryText);
            XmlNode xmDevice2 = xmSecond.SelectSingleNode(strQueryText);
            return xmDevice1.Equals(xmDevice2);
        }

        /// <summary>
        /// Looks for the Playlists node above the element, or failing that below it, then for a
        /// playlist with this Header under it. One of the two searches must find a Playlists node.
        /// </summary>
        internal bool HasPlaylist(string strPlaylistName, XmlElement xmPlaylist)
        {
            string strQueryText = string.Format("ancestor-or-self::*[@Type='Playlists']");
            XmlNode xmPs = xmPlaylist.SelectSingleNode(strQueryText);
            if (xmPs == null)
            {
                strQueryText = string.Format("descendant-or-self::*[@Type='Playlists']");
                xmPs = xmPlaylist.SelectSingleNode(strQueryText);
            }
            // The name goes in double quotes, as AddPlaylist looks it up, so a name such as
            // "Tom's mix" can be checked.
            strQueryText = string.Format("descendant-or-self::*[@Type='Playlist' and @Header=\"{0}\"]", strPlaylistName);
            return null != xmPs.SelectSingleNode(strQueryText);
        }

        /// <summary>
        /// Removes media in one of two ways. With a parent and bIsDelMediaElement false, only the
        /// references below that parent go and the rows leave the list, so the Media stay in the
        /// database. Otherwise the Media leave the list and the database, and every tree reference
        /// to their keys is removed. A null parent with false does nothing.
        /// </summary>
        internal void DeleteMedias(Details dMedias, XmlElement xmParent, bool bIsDelMediaElement)
        {
            if (xmParent == null && !bIsDelMediaElement)
                return;
            string strCondition = "";
            foreach (XmlElement xmEle in dMedias)
            {
                string strKey = xmEle.GetAttribute("Key");
                if (string.IsNullOrEmpty(strCondition))
                    strCondition = string.Format("@Key='{0}'", strKey);
                else
                    strCondition += string.Format(" or @Key='{0}'", strKey);
            }
            // No media, as for a path the database does not hold, means nothing to remove.
            if (string.IsNullOrEmpty(strCondition))
                return;
            XmlNodeList xnList = null;
            string strQueryText = "";
            if (xmParent != null && !bIsDelMediaElement)
            {
                // Delete  from PlayList 
                strQueryText = string.Format("descendant-or-self::MediaRef[{0}]", strCondition);
                xnList = xmParent.SelectNodes(strQueryText);
                
                foreach (XmlElement xmEle in dMedias)
                {
                    if (m_DataDetails.Contains(xmEle))
                        m_DataDetails.Remove(xmEle);
                }
                foreach (XmlNode xmNode in xnList)
                {
                    xmNode.ParentNode.RemoveChild(xmNode);
                }
                return;
            }
            else
            {
                // Attribute name to value across all deleted media, the last one winning on a
                // shared name; this tells grouping leaves such as Artist apart from other
                // reference holders.
                Dictionary<string, string> attributes = new Dictionary<string, string>();
                foreach (XmlElement xmEle in dMedias)
                {
                    try
                    {
                        if (m_DataDetails.Contains(xmEle))
                            m_DataDetails.Remove(xmEle);
                    }
                    catch (Exception)
                    {
                    }
                    foreach(XmlAttribute xmAttr in xmEle.Attributes)
                    {
                        if(!string.IsNullOrEmpty(xmAttr.Name) && !string.IsNullOrEmpty(xmAttr.Value))
                            attributes[xmAttr.Name] = xmAttr.Value;
                    }
                    xmEle.ParentNode.RemoveChild(xmEle);
                }
                strQueryText = string.Format("//MediaRef[{0}]", strCondition);
                // Runs after the Media are gone, so the keys are matched from the collected
                // condition, not from the database.
                xnList = m_DataMaster.Document.SelectNodes(strQueryText);
                string strValue="";
                XmlElement xmLeaf;
                string strType;
                // Delete  from Tree
                foreach (XmlNode xmNode in xnList)
                {
                    xmLeaf = xmNode.ParentNode as XmlElement;
                    strType = xmLeaf.GetAttribute("Type");
                    // A reference outside a grouping leaf, such as one in a playlist, goes alone.
                    if (!attributes.TryGetValue(strType, out strValue))
                    {
                        xmNode.ParentNode.RemoveChild(xmNode);
                        continue;
                    }
                    
                    // ChildNodes counts all child nodes, so an Artist leaf whose only child is
                    // this reference is removed whole and no empty group is left behind.
                    if (xmLeaf.ChildNodes.Count == 1)
                    {
                        xmLeaf.ParentNode.RemoveChild(xmLeaf);
                    }
                    else
                    {
                        xmNode.ParentNode.RemoveChild(xmNode);
                    }
                }
            }
        }

        internal void GetMediaAttributes(string strSrc, ref MediaManagerCoreWrapper.MediaAttributes mAttributes)
        {
            // The Media must be in the database; the path is matched without regard to case.
            XmlElement xmMedia = GetExistMedia(strSrc);
            mAttributes.strAlbum = xmMedia.GetAttribute("Album");

            mAttributes.strArtist = xmMedia.GetAttribute("Artist");
            mAttributes.strComposer = xmMedia.GetAttribute("Composer");
            mAttributes.strGenre = xmMedia.GetAttribute("Genre");

            mAttributes.strTitle = xmMedia.GetAttribute("Title");
            mAttributes.uDuration = 0;
            // Duration is TimeSpan text, so 00:03:25 gives 205000 milliseconds; an empty Duration
            // leaves 0.
            if (!string.IsNullOrEmpty(xmMedia.GetAttribute("Duration")))
            {
                TimeSpan t = TimeSpan.Parse(xmMedia.GetAttribute("Duration"));
                mAttributes.uDuration = (UInt64)t.TotalMilliseconds;
            }
        }

        /// <summary>
        /// True when the header has an ancestor-or-self with a DeviceKey and the given Type.
        /// </summary>
        internal bool IsDescendantOfDeviceNode(XmlElement xmHeader, string strDeviceType)
        {
            string strQueryText = string.Format("ancestor-or-self::*[@DeviceKey and @Type='{0}']", strDeviceType);
            return null != xmHeader.SelectSingleNode(strQueryText);
        }

        /// <summary>
        /// Adds one SysInfo element per attribute of the target, so Version="1.2" becomes
        /// Name="Version" Value="1.2"; the elements belong to the master document but are not
        /// attached to it.
        /// </summary>
        internal void ConvertAttributesToElement(XmlElement xmTarget, ref Details dFirmwareInfos)
        {
            if (xmTarget == null)
                return;
            XmlElement xmAttrElement;
            foreach (XmlAttribute xmAttr in xmTarget.Attributes)
            {
                xmAttrElement = m_DataMaster.Document.CreateElement("SysInfo");
                xmAttrElement.SetAttribute("Name", xmAttr.Name);
                xmAttrElement.SetAttribute("Value", xmAttr.Value);
                dFirmwareInfos.Add(xmAttrElement);
            }
        }

        /// <summary>
        /// Returns the first device node of the given Type under any TreeNode, or null.
        /// </summary>
        internal XmlElement GetDeviceNode(string strDeviceType)
        {
            string strQueryText = string.Format("//TreeNode/Node[@DeviceKey and @Type='{0}']",strDeviceType);
            return m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
        }
        /// <summary>
        /// Looks a device node up by its DeviceKey, which the parameter supplies.
        /// </summary>
        internal XmlElement GetDeviceNodeByDeviceKey(string strDevicePath)
        {
            string strQueryText = string.Format("//TreeNode/Node[@DeviceKey='{0}']", strDevicePath);
            return m_DataMaster.Document.SelectSingleNode(strQueryText) as XmlElement;
        }

        /// <summary>
        /// Returns the nearest node at or above the header that carries a DeviceKey, or null.
        /// </summary>
        internal XmlElement GetDeviceNodeParent(XmlElement xmHeader)
        {
            string strQueryText = string.Format("ancestor-or-self::*[@DeviceKey]");
            return xmHeader.SelectSingleNode(strQueryText) as XmlElement;
        }
        #endregion
    }
}
