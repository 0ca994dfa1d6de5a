/*
 * Builds a sitemap XML file for a website from the files under a local folder, driven by
 * command-line arguments. Main checks the arguments and the folder, then calls
 * CreateGoogleSitemap. CreateGoogleSitemap loads optional per-page settings from a pipe-delimited
 * text file, collects matching files recursively, and turns each file path into a relative URL.
 * Each URL is looked up in the settings and written as a url entry unless its settings exclude it.
 * Any exception that reaches Main is printed, and the program waits for Enter before it exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace GoogleSiteMapGen
{

    /// <summary>
    /// Holds the settings read from one line of the settings file, keyed elsewhere by fileName. An
    /// empty priority or changeFreq means the writer's default is used instead.
    /// </summary>
    public class SitemapUrlSetting
    {
        /// <summary>
        /// path/filename of the web file.   example:  /documents/folder1/file1.aspx
        /// </summary>
        public string fileName;
        /// <summary>
        /// Added to sitemap?  Y/N
        /// </summary>
        public bool includeFile;
        /// <summary>
        /// priority given to the url.  A value from 0.0 to 1.0
        /// </summary>
        public string priority;
        /// <summary>
        /// change frequency of the url.  used by Google.   example:  monthly  daily weekly etc.
        /// </summary>
        public string changeFreq;

        public SitemapUrlSetting(string fileName,bool includeFile,string priority,string changeFreq)
        {
            this.fileName = fileName;
            this.includeFile = includeFile;
            this.priority = priority;
            this.changeFreq = changeFreq;
        }
    }

    /// <summary>
    /// Console entry point plus the helpers that gather files and settings and write the XML.
    /// </summary>
    class Program
    {

        static void Main(string[] args)
        {
            try
            {
                // The first three arguments are required; the usage text is shown when fewer are
                // given.
                if (args.Length<3)
                {
                    Console.WriteLine("USEAGE: GoogleSiteMapGen <OutputSitemapPath> <websiteURL> <Directory> <SearchPattern optional> <SitemapSettingsPath optional>");
                    Console.WriteLine("This command creates a Google sitemap for the specified Web Directory.");
                    Console.WriteLine("example:  GoogleSiteMapGen c:\\googlesitemap.xml http://www.pridanix.example/ c:\\website\\Home");
                    Console.WriteLine("");
                    Console.WriteLine("To view user instructions, visit http://www.pridanix.example");
                    Console.WriteLine("Copyright 2009 PridaNix");
                    Console.WriteLine(" -- Press enter to exit --");
                    Console.ReadLine();
                    return;
                }

                string outputSitemapPath = args[0];   // required



                string websiteUrl = args[1];          // required
                
                string theDirectory = args[2];        // required

                // With no fourth argument only *.htm files are searched; a fourth argument may
                // list several patterns separated by pipes.
                string searchPatterns = "*.htm";      // optional
                if (args.Length> 3)
                {
                    searchPatterns = args[3];
                }

                // A null settings path makes GetSitemapUrlSettings return an empty dictionary, so
                // every file gets the defaults.
                string sitemapSettingsPath  = null;          // optional
                if (args.Length > 4)
                {
                    sitemapSettingsPath = args[4];
                }

                if (!Directory.Exists(theDirectory))
                {
                    Console.WriteLine("ERROR: <Directory> does not exist");
                    Console.WriteLine(" -- Press enter to exit --");
                    Console.ReadLine();
                    return;
                }

                CreateGoogleSitemap( outputSitemapPath,sitemapSettingsPath,theDirectory,websiteUrl,searchPatterns);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Exception caught!!");
                Console.WriteLine(exc.Message);
                Console.WriteLine(" -- Press enter to exit --");
                Console.ReadLine();
                return;
            }
        }

        /// <summary>
        /// Settings are loaded before the files are scanned, and the XML is written in a single
        /// pass over the file list.
        /// </summary>
        private static void CreateGoogleSitemap(string outputSitemapPath, string sitemapSettingsPath, string theDirectory, string websiteUrl, string searchPatterns)
        {
            Dictionary<string, SitemapUrlSetting> sitemapUrlSettingsByName = GetSitemapUrlSettings(sitemapSettingsPath);

            //  get a dictionary of all the files.
            Dictionary<string, string> filesDic = GetSiteFiles(theDirectory.Trim(), searchPatterns.Trim());

            //  path+filename   only upto the sub folder plus the filename
            //    c:\websiteroot\subfolder\folder1\folder2\abc.htm   ->  /subfolder/folder1/folder2/abc.htm

            using (XmlTextWriter writer = new XmlTextWriter(outputSitemapPath, System.Text.Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();

                writer.WriteStartElement("urlset");
                writer.WriteAttributeString("xmlns", "http://www.sitemaps.org/schemas/sitemap/0.9");

                // The paths from GetSiteFiles begin with the trimmed directory, so skipping that
                // prefix plus one separator leaves the relative path. For example,
                // "c:\website\Home\" trims to "c:\website\Home" (15 characters), so startIdx is 16
                // and "c:\website\Home\sub\a.htm" becomes "sub\a.htm".
                int startIdx = theDirectory.Trim().TrimEnd('\\', '/').Length + 1;
                foreach (String fullPathName in filesDic.Values)
                {
                    string url = fullPathName.Substring(startIdx);
                    // After this step the URL has no leading slash, such as "sub/a.htm". Settings
                    // file names must use the same form to match, and the lookup is
                    // case-sensitive.
                    url = url.Replace('\\', '/');

                    // Defaults apply to any page that has no settings line, and in place of an
                    // empty priority or change frequency field.
                    string priority = "0.2";
                    string changeFreq = "monthly";
                    bool includeInSitemap = true;

                    // A matching line can exclude the page or override either value; an empty
                    // field there keeps the default.
                    if (sitemapUrlSettingsByName.ContainsKey(url))
                    {
                        SitemapUrlSetting setting = sitemapUrlSettingsByName[url];
                        includeInSitemap = setting.includeFile;
                        if (!String.IsNullOrEmpty(setting.priority))
                            priority = setting.priority;
                        if (!String.IsNullOrEmpty(setting.changeFreq))
                            changeFreq = setting.changeFreq;
                    }

                    if (includeInSitemap)
                    {
                        writer.WriteStartElement("url");
                        // The base URL and the relative path are joined with no separator, so the
                        // base URL must end in a slash to give a correct link.
                        writer.WriteElementString("loc", websiteUrl + url);
                        // The date comes from the file's local last-write time and is written as
                        // year-month-day only.
                        DateTime lastModifiedDate = File.GetLastWriteTime(fullPathName);
                        writer.WriteElementString("lastmod", String.Format("{0:yyyy-MM-dd}", lastModifiedDate.ToString("yyyy-MM-dd")));
                        writer.WriteElementString("changefreq", changeFreq);
                        writer.WriteElementString("priority", priority);
                        writer.WriteEndElement();
                    }
                }

                // Closes urlset; the using block disposes the writer once the document has been
                // ended and flushed.
                writer.WriteEndElement();

                writer.WriteEndDocument();

                writer.Flush();
            }
        }


        /// <summary>
        /// build a dictionary of all the files with extensions that match the 'searchPatternStr'
        /// </summary>
        /// <param name="theDirectory"></param>
        /// <param name="searchPatternsStr">pipe delimited list.  wildcards are valid.    Ex:  *.aspx|*.html</param>
        /// <returns></returns>
        private static Dictionary<string, string> GetSiteFiles(string theDirectory, string searchPatternsStr)
        {
            // The key and the value are both the full file path; the key is used only to drop
            // duplicates.
            Dictionary<string, string> filesDic = new Dictionary<string, string>();

            string[] searchPatternArray = searchPatternsStr.Split('|');

            // Each pipe-separated pattern is trimmed, and empty ones are skipped. For example,
            // "*.aspx| |*.html" runs two searches.
            for (int j = 0; j < searchPatternArray.GetLength(0); j++)
            {
                string searchPattern = searchPatternArray[j].Trim();

                if (searchPattern.Length>0)
                {
                    // The search covers every subfolder of the given directory.
                    string[] files = Directory.GetFiles(theDirectory,
                                        searchPattern,
                                        SearchOption.AllDirectories);

                    foreach (string file in files)
                    {
                        // A file that matches more than one pattern, such as "*.aspx" and
                        // "a*.aspx", is added once.
                        if (!filesDic.ContainsKey(file))
                        {
                            filesDic.Add(file, file);
                        }
                    }
                }
            }
            return filesDic;
        }

        /// <summary>
        /// Reads sitemapSettingsPath file.   Builds a dictionary of Sitemap Settings.
        /// </summary>
        /// <param name="sitemapSettingsPath">
        ///   A pipe delimited text file containing webpage settings.  One page per line.
        ///   File Format: FileName|includeFile|priority|changeFreq
        ///   (include  file,priority, and changeFreq  are optional.  but must exist on each line)
        /// </param>
        /// <returns></returns>
        private static Dictionary<string, SitemapUrlSetting> GetSitemapUrlSettings(string  sitemapSettingsPath)
        {
            //   key=filename+dir+ext
            //   value=settings object
            Dictionary<string, SitemapUrlSetting> sitemapUrlSettingsByName = new Dictionary<string, SitemapUrlSetting>();

            // No settings path is not an error, but a path that does not exist prints a warning
            // before returning the empty dictionary.
            if (sitemapSettingsPath==null)
                return sitemapUrlSettingsByName;

            if (!File.Exists(sitemapSettingsPath))
            {
                Console.WriteLine("WARNING: SitemapSettings file not found!");
                return sitemapUrlSettingsByName;
            }

            string line;
            // The file is read line by line as ASCII text.
            using (System.IO.StreamReader file = new System.IO.StreamReader(sitemapSettingsPath, Encoding.ASCII))
            {

                while ((line = file.ReadLine()) != null)
                {
                    try
                    {
                        string[] lineParts = line.Split('|');

                        // Only lines with exactly four fields are used. A line such as
                        // "sub/a.htm|N" has two fields and is skipped without a message.
                        if (lineParts.GetLength(0) == 4)
                        {
                            string fileName = lineParts[0];

                            bool includeFile = true;
                            if (!String.IsNullOrEmpty(lineParts[1]))
                            {
                                // Only "N" or "n" excludes a page; an empty field or any other
                                // value such as "no" or "Y" keeps it.
                                includeFile = (lineParts[1].ToUpper() == "N") ? false : true;
                            }

                            // Priority and change frequency are written out as read, with no range
                            // check. An empty field leaves the default.
                            string priority = lineParts[2];
                            string changeFreq = lineParts[3];

                            // A line with an empty file name is ignored.
                            if (!String.IsNullOrEmpty(fileName) && !String.IsNullOrEmpty(fileName) && !String.IsNullOrEmpty(fileName))
                            {
                                SitemapUrlSetting sitemapUrlSetting = new SitemapUrlSetting(fileName, includeFile, priority, changeFreq);
                                // When a file name appears on several lines, the first line wins.
                                // For example, "sub/b.htm||0.8|" gives an included page with
                                // priority 0.8 and the default monthly change frequency.
                                if (!sitemapUrlSettingsByName.ContainsKey(fileName))
                                {
                                    sitemapUrlSettingsByName.Add(fileName, sitemapUrlSetting);
                                }
                            }
                        }
                    }
                    catch
                    {
                        //  ingore line.  
                    }
                }
            }

            // Keys are the file names exactly as written in the settings file, which
            // CreateGoogleSitemap compares against relative URLs.
            return sitemapUrlSettingsByName;
        }
    }
}
