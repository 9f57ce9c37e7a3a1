/*
 * Reads the project's source files as text and XML and checks that each name used on one side
 * exists on the other. Resource names from MMTemplate.xml, MediaManagerDatabase.cs and
 * MainWindow.cs are checked against the Key values in MainWindow.xaml. String and window IDs read
 * by the code are checked against en.ini, which is loaded as XML. Names are gathered into sets by
 * regular expressions or XPath, and Missing returns what is needed but not present, so an empty
 * set means every name resolves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace MediaManager.Tests
{
    /// <summary>
    /// The main window finds its views, row styles and menus by the names the tree template and
    /// MediaManagerDatabase give, and its texts by the IDs the code reads; a name without its
    /// resource or string stops the window.
    /// </summary>
    public class MainWindowResourceTests
    {
        /// <summary>
        /// Set once, when the class is first used; every helper below resolves its file names
        /// against this folder.
        /// </summary>
        private static readonly string m_strSourceDir = FindSourceDir();
        private const string XAML_NAMESPACE = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Walks up from the test binaries' folder to the first ancestor holding MediaManager.sln,
        /// so the tests have to run from a build output inside that tree.
        /// </summary>
        private static string FindSourceDir()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "MediaManager.sln")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "src", "MediaManager");
        }

        private static XmlDocument Load(string strFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(m_strSourceDir, strFile));
            return doc;
        }

        private static HashSet<string> Matches(string strPattern, params string[] files)
        {
            HashSet<string> values = new HashSet<string>();
            foreach (string strFile in files)
            {
                // Each match contributes only its first capture group, and the set drops repeats,
                // so a name used in many places counts once.
                foreach (Match match in Regex.Matches(File.ReadAllText(Path.Combine(m_strSourceDir, strFile)), strPattern))
                {
                    values.Add(match.Groups[1].Value);
                }
            }
            return values;
        }

        private static HashSet<string> Attributes(XmlDocument doc, string strXPath)
        {
            HashSet<string> values = new HashSet<string>();
            foreach (XmlNode node in doc.SelectNodes(strXPath))
            {
                values.Add(node.Value);
            }
            return values;
        }

        private static HashSet<string> Missing(HashSet<string> needed, HashSet<string> present)
        {
            // Works on a copy, so the caller's needed set is left unchanged.
            HashSet<string> missing = new HashSet<string>(needed);
            missing.ExceptWith(present);
            return missing;
        }

        [Fact]
        public void EveryViewStyleAndMenuNamedByTheTreeIsAWindowResource()
        {
            XmlDocument xaml = Load("MainWindow.xaml");
            HashSet<string> keys = new HashSet<string>();
            // Matching on local-name() finds x:Key whatever prefix its namespace is given.
            foreach (XmlAttribute xmKey in xaml.SelectNodes("//@*[local-name()='Key']"))
            {
                keys.Add(xmKey.Value);
            }
            HashSet<string> names = Attributes(Load("MMTemplate.xml"), "//@ListViewResource|//@ListViewStyleResource|//@ContextMenuResource");
            // For a source line such as SetAttribute("ContextMenuResource", "cmName") the regex
            // captures cmName; calls with any other first argument are ignored.
            names.UnionWith(Matches(@"SetAttribute\(""(?:ListViewResource|ListViewStyleResource|ContextMenuResource)"", ""(\w+)""\)", "MediaManagerDatabase.cs"));
            names.UnionWith(Matches(@"dKeys\[""\w+""\] = ""(\w+)""", "MediaManagerDatabase.cs"));
            names.UnionWith(Matches(@"FindResource\(""(\w+)""\)", "MainWindow.cs"));
            names.UnionWith(new string[] { "ErrorImageBrush", "PlayButtonStyle", "PauseButtonStyle" });

            // These two names must come from the scans above; if a pattern stopped matching, names
            // would shrink and the final check would pass without testing them.
            Assert.Contains("MTPPictureView", names);
            Assert.Contains("cmRefreshPodcast", names);
            Assert.Empty(Missing(names, keys));
        }

        [Fact]
        public void TheLanguageFileHoldsTheStringsAndWindowsTheCodeReads()
        {
            XmlDocument language = Load("en.ini");
            XmlDocument xaml = Load("MainWindow.xaml");
            HashSet<string> strings = Attributes(language, "/LanguageSetting/Window[@ID='MainWindow']/GlobalString/*/@ID");
            HashSet<string> windows = Attributes(language, "/LanguageSetting/Window/@ID");
            HashSet<string> elementNames = Attributes(xaml, "//@*[local-name()='Name']");
            HashSet<string> keys = Attributes(xaml, "//@*[local-name()='Key']");

            HashSet<string> needed = Matches(@"m_GlobalLocaleStringDictionary\[""(\w+)""\]", "MainWindow.cs");
            Assert.Contains("SearchBoxText", needed);
            Assert.Empty(Missing(needed, strings));
            // In the verbatim pattern, \\"" becomes a regex matching a backslash and a quote, so
            // it finds the escaped form Window[@ID=\"Name\"] as written inside C# string literals.
            HashSet<string> windowIDs = Matches(@"Window\[@ID=\\""(\w+)\\""\]", "MainWindow.cs", "AskForDeleteDlg.xaml.cs", "MainOption.xaml.cs",
                Path.Combine("Dialog", "AddPodcastDlg.xaml.cs"), Path.Combine("Dialog", "VideoCovertDlg.xaml.cs"), Path.Combine("Dialog", "UpgradeWindow.xaml.cs"), Path.Combine("Dialog", "AboutDlg.xaml.cs"));
            // The set must hold exactly seven distinct IDs, so a window query that no longer fits
            // the pattern fails here instead of quietly narrowing the next check.
            Assert.Equal(7, windowIDs.Count);
            Assert.Empty(Missing(windowIDs, windows));
            // Every Variable ID in the main window's section must be an element Name in
            // MainWindow.xaml, and every Resource ID must be a Key there.
            Assert.Empty(Missing(Attributes(language, "/LanguageSetting/Window[@ID='MainWindow']/Variable/@ID"), elementNames));
            Assert.Empty(Missing(Attributes(language, "/LanguageSetting/Window[@ID='MainWindow']/Resource/@ID"), keys));
        }
    }
}
