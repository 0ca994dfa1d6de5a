/*
 * Runs the sitemap program's entry point in-process against a throwaway folder of fake pages, then
 * reads the sitemap it wrote and checks its urls, dates, priorities and change frequencies. Each
 * test gets its own temporary root from the constructor, and Dispose deletes it afterwards. Run
 * swaps the console streams around the call so that printed messages can be asserted. Urls, Locs
 * and Url parse the output file afresh on each call.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GoogleSiteMapGen.Tests
{
    // One class, so the tests never share the console at the same time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Sitemap elements live in this namespace, so every lookup below must use it; a bare "url"
        /// name would match nothing.
        /// </summary>
        static readonly XNamespace Ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
        const string Site = "http://www.example.test/";

        /// <summary>
        /// A GUID-named root keeps test instances apart, and because site and output both sit under
        /// it, one recursive delete in Dispose clears everything.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "sitemaptest-" + Guid.NewGuid().ToString("N"));
        readonly string site;
        readonly string output;

        public ProgramTests()
        {
            site = Path.Combine(root, "site");
            output = Path.Combine(root, "sitemap.xml");
            // Only the site folder is made; the output file is left absent so tests can assert
            // that nothing was written.
            Directory.CreateDirectory(site);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        string Page(string relativePath)
        {
            string path = Path.Combine(site, relativePath);
            // Creates any folders inside relativePath, such as docs/guide for
            // docs/guide/intro.htm.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<html></html>");
            return path;
        }

        static string Run(params string[] args)
        {
            // The real streams are saved so that finally restores them even when the entry point
            // throws.
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            StringWriter printed = new StringWriter();
            try
            {
                Console.SetOut(printed);
                // Empty input makes any console read by the program return at once with end of
                // input.
                Console.SetIn(new StringReader(""));
                // Main is reached by reflection, and args is wrapped in an object array so it
                // arrives as the single string[] parameter instead of being spread out.
                typeof(SitemapUrlSetting).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return printed.ToString();
        }

        XElement[] Urls()
        {
            return XDocument.Load(output).Root.Elements(Ns + "url").ToArray();
        }

        string[] Locs()
        {
            // Sorting lets assertions ignore the order in which the program writes urls.
            return Urls().Select(u => (string)u.Element(Ns + "loc")).OrderBy(l => l).ToArray();
        }

        XElement Url(string loc)
        {
            // Single throws when the loc is missing or repeated, so each lookup also checks that
            // the page appears exactly once.
            return Urls().Single(u => (string)u.Element(Ns + "loc") == Site + loc);
        }

        [Fact]
        public void FewerThanThreeArgumentsPrintsUsage()
        {
            // Only two arguments are passed, one short of the required three.
            string printed = Run(output, Site);

            Assert.StartsWith("USEAGE: GoogleSiteMapGen <OutputSitemapPath> <websiteURL> <Directory>", printed);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void SitemapOfFolderWithDefaultPattern()
        {
            string nested = Page(Path.Combine("docs", "guide", "intro.htm"));
            // A fixed time lets lastmod be checked; only the date part, 2021-03-09, is expected.
            File.SetLastWriteTime(nested, new DateTime(2021, 3, 9, 14, 30, 0));
            Page("index.htm");
            Page("notes.txt");

            Run(output, Site, site);

            // notes.txt is expected to be left out by the default pattern, and the nested page's
            // URL uses forward slashes on every platform.
            Assert.Equal(new[] { Site + "docs/guide/intro.htm", Site + "index.htm" }, Locs());
            XElement url = Url("docs/guide/intro.htm");
            Assert.Equal("2021-03-09", (string)url.Element(Ns + "lastmod"));
            Assert.Equal("monthly", (string)url.Element(Ns + "changefreq"));
            Assert.Equal("0.2", (string)url.Element(Ns + "priority"));

            // A trailing separator on the folder must give the same locs as before.
            Run(output, Site, site + Path.DirectorySeparatorChar);

            Assert.Equal(new[] { Site + "docs/guide/intro.htm", Site + "index.htm" }, Locs());
        }

        [Fact]
        public void PatternListFindsEachTypeOnce()
        {
            Page("a.htm");
            Page(Path.Combine("shop", "b.aspx"));

            // a.htm matches both *.htm and a.*, yet it must be listed only once.
            Run(output, Site, site, "*.htm|*.aspx|a.*");

            Assert.Equal(new[] { Site + "a.htm", Site + "shop/b.aspx" }, Locs());
        }

        [Fact]
        public void SettingsFileAppliesToMatchingPages()
        {
            Page("hidden.htm");
            Page(Path.Combine("news", "top.htm"));
            Page("short.htm");
            Page("slash.htm");
            Page("empty.htm");
            string settings = Path.Combine(root, "settings.txt");
            // The fields are path|flag|priority|changefreq. The expected results are these: the
            // "n" flag drops hidden.htm, the first news/top.htm line wins, and a five-field line,
            // a leading slash or empty fields all leave the defaults 0.2 and monthly.
            File.WriteAllLines(settings, new[]
            {
                "hidden.htm|n|0.9|daily",
                "news/top.htm|Y|1.0|daily",
                "news/top.htm|Y|0.5|yearly",
                "short.htm|Y|0.7|daily|extra",
                "/slash.htm|Y|0.8|weekly",
                "empty.htm|||",
            });

            Run(output, Site, site, "*.htm", settings);

            Assert.Equal(new[] { Site + "empty.htm", Site + "news/top.htm", Site + "short.htm", Site + "slash.htm" }, Locs());
            Assert.Equal("1.0", (string)Url("news/top.htm").Element(Ns + "priority"));
            Assert.Equal("daily", (string)Url("news/top.htm").Element(Ns + "changefreq"));
            Assert.Equal("0.2", (string)Url("short.htm").Element(Ns + "priority"));
            Assert.Equal("monthly", (string)Url("slash.htm").Element(Ns + "changefreq"));
            Assert.Equal("0.2", (string)Url("empty.htm").Element(Ns + "priority"));
            Assert.Equal("monthly", (string)Url("empty.htm").Element(Ns + "changefreq"));
        }

        [Fact]
        public void MissingSettingsFileWarnsAndUsesDefaults()
        {
            Page("index.htm");

            string printed = Run(output, Site, site, "*.htm", Path.Combine(root, "nosuch.txt"));

            Assert.Contains("WARNING: SitemapSettings file not found!", printed);
            Assert.Equal("0.2", (string)Url("index.htm").Element(Ns + "priority"));
        }

        [Fact]
        public void MissingFolderPrintsErrorAndWritesNothing()
        {
            string printed = Run(output, Site, Path.Combine(root, "nosuch"));

            Assert.Contains("ERROR: <Directory> does not exist", printed);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void OtherFailurePrintsExceptionMessage()
        {
            Page("index.htm");

            // The output folder does not exist, so writing the sitemap fails inside the program.
            string printed = Run(Path.Combine(root, "nosuch", "sitemap.xml"), Site, site);

            // Expected output is the fixed banner line followed by the exception message, which
            // names the missing path.
            string[] lines = printed.Split(Environment.NewLine);
            Assert.Equal("Exception caught!!", lines[0]);
            Assert.Contains("nosuch", lines[1]);
        }
    }
}
