/*
 * Drives the player's CMS jobs through its own classes against an in-process HTTP server, checking
 * both the files on disk and the requests the server records. The constructor resets the global
 * settings so each test points at its own server, and Dispose stops that server. RunActions feeds
 * an ACTION_LIST document through the XML reader into the static action list and runs it. Download
 * lays a file and its confirmation path on the server and builds the matching download element.
 * WriteAvi, Chunk and Ints build AVI headers for the vendor-video scan.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Priridex.MediaCaching;
using Priridex.Settings;
using Priridex.UserContent;
using Xunit;

namespace Priridex.Tests
{
    /// <summary>
    /// The player's work with the CMS, through its own classes, against a CMS in the test.
    /// </summary>
    public class CmsJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets its own
        /// server on its own port.
        /// </summary>
        private readonly TestCms cms = new TestCms();
        /// <summary>
        /// Download and delete actions use this empty temporary folder as their LOCATION.
        /// </summary>
        private readonly string folder = Run.NewFolder();

        public CmsJobTests()
        {
            // Settings are process-wide, so each test starts from defaults before pointing the
            // schema, retry count and content domain at this run.
            SettingsManager.Settings.CreateDefault();
            SettingsManager.Settings.SetProperty(ConfigProperties.ActionListSchemaURI, Path.Combine(Run.BinFolder, "updateXML.xsd"));
            // One try: a good download has to count the first time
            SettingsManager.Settings.SetProperty(ConfigProperties.MaxCommsRetries, 1);
            SettingsManager.Settings.SetProperty(ConfigProperties.evveLorContentDomain, cms.Url);
        }

        public void Dispose()
        {
            cms.Dispose();
        }

        private bool RunActions(string actions)
        {
            var login = Program.LoginSetting.LOGIN_UNKNOWN;
            // The list is static, so clearing it keeps actions parsed by an earlier call from
            // running again.
            ActionList.myList.Clear();
            // Parsing must succeed here, so a false result from Run means an action failed, not
            // that the XML was rejected.
            Assert.True(XMLReaderManager.Instance.ReadActionList("<ACTION_LIST>" + actions + "</ACTION_LIST>", ref login));
            return ActionList.myList.Run();
        }

        /// <summary>A download action of a file that the CMS serves, confirmed at /done/name.</summary>
        private string Download(string element, string name, byte[] content, string extra = "", string md5 = null)
        {
            // Both paths are laid so that the fetch and the confirmation GET each get a 200; the
            // confirmation is answered with an empty body.
            cms.Files["/files/" + name] = content;
            cms.Lay("/done/" + name, "");
            // Without an explicit hash, the MD5 of the content is written as uppercase hex with
            // BitConverter's dashes removed, so any md5 passed in replaces the real one.
            md5 = md5 ?? BitConverter.ToString(MD5.Create().ComputeHash(content)).Replace("-", "");
            return "<" + element + "><ACCESS_URL>" + cms.Url + "files/" + name + "</ACCESS_URL><RESPONSE_URL>" + cms.Url + "done/" + name +
                "</RESPONSE_URL><FILE>" + name + "</FILE><LOCATION>" + folder + "</LOCATION><MD5>" + md5 + "</MD5>" + extra + "</" + element + ">";
        }

        [Fact]
        public void ActivationReadsTheCmsReply()
        {
            var install = new InstallActions();
            // The URI is relative and is joined to the content domain, so the server sees GET
            // /activate/CODE.
            SettingsManager.Settings.SetProperty(ConfigProperties.InstallURI, "activate/CODE");

            // An empty action list counts as a valid login, while the INVALID_LOGIN and
            // EXPIRED_LOGIN actions map to their own results.
            cms.Lay("/activate/CODE", "<ACTION_LIST />");
            Assert.Equal(Program.LoginSetting.LOGIN_VALID, install.RegisterInstall(new Comm()));
            cms.Lay("/activate/CODE", "<ACTION_LIST><INVALID_LOGIN /></ACTION_LIST>");
            Assert.Equal(Program.LoginSetting.LOGIN_INVALID, install.RegisterInstall(new Comm()));
            cms.Lay("/activate/CODE", "<ACTION_LIST><EXPIRED_LOGIN /></ACTION_LIST>");
            Assert.Equal(Program.LoginSetting.LOGIN_EXPIRED, install.RegisterInstall(new Comm()));

            // FreePort releases the port it finds, so nothing listens there and the failed
            // connection yields LOGIN_UNKNOWN.
            SettingsManager.Settings.SetProperty(ConfigProperties.evveLorContentDomain, "http://127.0.0.1:" + TestCms.FreePort() + "/");
            Assert.Equal(Program.LoginSetting.LOGIN_UNKNOWN, install.RegisterInstall(new Comm()));
        }

        [Fact]
        public void StatusUploadPostsKeyScreenSizeAndWideVendorVideos()
        {
            SettingsManager.Settings.SetProperty(ConfigProperties.XMLUploadURI, "status/CODE");
            SettingsManager.Settings.SetProperty(ConfigProperties.EncryptionID, "KEY0123456789ABCDEF");
            // The vendor media folder is shared, so it is emptied first to leave only the two
            // videos below.
            foreach (string old in Directory.GetFiles(VendorMedia.VendorMediaDirectory))
                File.Delete(old);
            // At 640x360 the wide video is 16:9 and the narrow one is 4:3; only the wide one
            // should appear in the upload.
            WriteAvi(Path.Combine(VendorMedia.VendorMediaDirectory, "wide.avi"), 640, 360);
            WriteAvi(Path.Combine(VendorMedia.VendorMediaDirectory, "narrow.avi"), 640, 480);
            // This forces a rescan of the folder rather than use of an earlier scan result.
            VendorMedia.ScanRequired = true;
            File.WriteAllText(MediaCacheManager.CacheXML, "<cached_update />");

            // An upload that fails keeps the cache report and the manifest for the next one
            SettingsManager.Settings.SetProperty(ConfigProperties.evveLorContentDomain, "http://127.0.0.1:" + TestCms.FreePort() + "/");
            // This upload goes to an unused port and fails, so it is not among cms.Requests.
            Comm.SendXmlDoc();
            Assert.True(File.Exists(MediaCacheManager.CacheXML));

            SettingsManager.Settings.SetProperty(ConfigProperties.evveLorContentDomain, cms.Url);
            cms.Lay("/status/CODE", "received");
            Comm.SendXmlDoc();

            // Single also checks that exactly one status POST reached the server so far.
            string upload = cms.Requests.Single(r => r.StartsWith("POST /status/CODE "));
            Assert.Contains("<cached_update />", upload);
            Assert.False(File.Exists(MediaCacheManager.CacheXML));
            Assert.Contains("<Key>KEY0123456789ABCDEF</Key>", upload);
            Assert.Contains("<Height>" + Screen.PrimaryScreen.Bounds.Height + "</Height><Width>" + Screen.PrimaryScreen.Bounds.Width + "</Width>", upload);
            Assert.Contains("<file_name>wide.avi</file_name>", upload);
            Assert.Contains("<height>360</height><width>640</width>", upload);
            Assert.DoesNotContain("narrow.avi", upload);

            // Each upload gives its connection back, so later ones get through
            for (int i = 0; i < 3; i++)
                Comm.SendXmlDoc();
            // One successful upload plus three more makes four POSTs.
            Assert.Equal(4, cms.Requests.Count(r => r.StartsWith("POST /status/CODE ")));
        }

        [Fact]
        public void DownloadsAreMovedIntoPlaceAndConfirmed()
        {
            Assert.True(RunActions(Download("FILE_DOWNLOAD", "page.html", Encoding.UTF8.GetBytes("<p>page</p>"))));
            Assert.Equal("<p>page</p>", File.ReadAllText(Path.Combine(folder, "page.html")));
            Assert.True(cms.Received("GET /done/page.html"));

            // The explicit hash does not match the content, so the action fails: no file is left
            // in place and no confirmation is sent.
            Assert.False(RunActions(Download("FILE_DOWNLOAD", "bad.html", Encoding.UTF8.GetBytes("bad"), md5: "00112233445566778899AABBCCDDEEFF")));
            Assert.False(File.Exists(Path.Combine(folder, "bad.html")));
            Assert.False(cms.Received("GET /done/bad.html"));

            // The 16 characters of ENCRYPTION_DATA are written at the start of the media, so its
            // first 24 bytes read as that key followed by the 8-byte marker.
            Assert.True(RunActions(Download("MEDIA_DOWNLOAD", "clip.OPT", new byte[2048], "<ENCRYPTION_DATA>ABCDEFGHIJKLMNOP</ENCRYPTION_DATA>")));
            byte[] header = File.ReadAllBytes(Path.Combine(folder, "clip.OPT")).Take(24).ToArray();
            Assert.Equal("ABCDEFGHIJKLMNOPPririDex", Encoding.ASCII.GetString(header));
            Assert.True(cms.Received("GET /done/clip.OPT"));

            Assert.True(RunActions(Download("UPDATE_DOWNLOAD", "update.msi", new byte[] { 1, 2, 3 }, "<ACTION_TIME>03:30</ACTION_TIME>")));
            Assert.Equal(Path.Combine(folder, "update.msi"), SettingsManager.Settings.GetString(ConfigProperties.UpdateExecutable));
            // Only the hour and minute are compared, because the date part of the stored time
            // depends on when it was set.
            DateTime updateTime = DateTime.Parse(SettingsManager.Settings.GetString(ConfigProperties.UpdateTime));
            Assert.Equal(new TimeSpan(3, 30, 0), new TimeSpan(updateTime.Hour, updateTime.Minute, 0));
        }

        [Fact]
        public void DeletesStayInsideTheirFolder()
        {
            File.WriteAllText(Path.Combine(folder, "old.txt"), "old");
            // The file sits beside the folder in its parent, named after the folder plus
            // "-outside.txt", so "../" plus that name reaches it from inside.
            string outside = Path.Combine(Path.GetDirectoryName(folder), Path.GetFileName(folder) + "-outside.txt");
            File.WriteAllText(outside, "keep");
            cms.Lay("/done/delete", "");
            string delete = "<FILE_DELETE><RESPONSE_URL>" + cms.Url + "done/delete</RESPONSE_URL><FILE>{0}</FILE><LOCATION>" + folder + "</LOCATION></FILE_DELETE>";

            Assert.True(RunActions(string.Format(delete, "old.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "old.txt")));
            Assert.True(cms.Received("GET /done/delete"));

            // The first delete already sent a confirmation, so the list is cleared to make the
            // check below see only the second one.
            cms.Requests.Clear();
            // The relative path leaves the LOCATION folder, so the delete is refused: the file
            // stays and no confirmation is sent.
            Assert.False(RunActions(string.Format(delete, "../" + Path.GetFileName(outside))));
            Assert.True(File.Exists(outside));
            Assert.False(cms.Received("GET /done/delete"));
        }

        [Fact]
        public void SetConfigurationSetsKnownKeysOnly()
        {
            cms.Lay("/done/config", "");
            // VALUE names the setting and DATA holds the value that is written to it.
            string config = "<SET_CONFIGURATION><RESPONSE_URL>" + cms.Url + "done/config</RESPONSE_URL><VALUE>{0}</VALUE><DATA>45</DATA></SET_CONFIGURATION>";

            Assert.True(RunActions(string.Format(config, "ActionRequestPeriod")));
            Assert.Equal(45, SettingsManager.Settings.GetInt(ConfigProperties.ActionRequestPeriod));
            Assert.True(cms.Received("GET /done/config"));

            cms.Requests.Clear();
            // An unknown key fails the action and sends no confirmation.
            Assert.False(RunActions(string.Format(config, "NoSuchKey")));
            Assert.False(cms.Received("GET /done/config"));
        }

        [Fact]
        public void DownloadThatCannotBeMovedIsCachedAndMovedLater()
        {
            // A file where the destination folder should be makes the move fail
            string destination = Path.Combine(folder, "media");
            File.WriteAllText(destination, "");
            // Only LOCATION holds the folder path, so Replace redirects the move into a path that
            // is a file.
            string action = Download("MEDIA_DOWNLOAD", "busy.mp4", Encoding.UTF8.GetBytes("video")).Replace(folder, destination);

            // The action still reports success, because the download is kept in the media cache
            // instead.
            Assert.True(RunActions(action));
            // The cache entry folder is named by the access URL's hash code as eight uppercase hex
            // digits.
            string entry = Path.Combine(MediaCacheManager.CacheDirectory, (cms.Url + "files/busy.mp4").GetHashCode().ToString("X8"));
            Assert.True(File.Exists(Path.Combine(entry, "Manifest.xml")));

            File.Delete(destination);
            Directory.CreateDirectory(destination);
            // Once the destination is a real folder, processing the entry moves the file there and
            // removes the entry.
            Assert.True(MediaCacheManager.ProcessAction(new DirectoryInfo(entry)));
            Assert.Equal("video", File.ReadAllText(Path.Combine(destination, "busy.mp4")));
            Assert.False(Directory.Exists(entry));
        }

        /// <summary>The headers of an AVI video of the given size, with no frames.</summary>
        private static void WriteAvi(string path, int width, int height)
        {
            // Main AVI header: 33333 microseconds per frame, one stream, then the width and
            // height, followed by four reserved zeros.
            byte[] avih = Chunk("avih", Ints(33333, 0, 0, 0, 1, 0, 1, 0, width, height, 0, 0, 0, 0));
            // Stream header for a video stream ("vids") with the "DIB " handler.
            byte[] strh = Chunk("strh", Encoding.ASCII.GetBytes("vidsDIB "), Ints(0, 0, 0, 1, 30, 0, 1, 0, -1, 0), new byte[8]);
            // A BITMAPINFOHEADER: size 40, width, height, 1 plane, 24 bits per pixel, no
            // compression and an image size of width*height*3, e.g. 691200 for 640x360.
            byte[] strf = Chunk("strf", Ints(40, width, height), new byte[] { 1, 0, 24, 0 }, Ints(0, width * height * 3, 0, 0, 0, 0));
            byte[] hdrl = Chunk("LIST", Encoding.ASCII.GetBytes("hdrl"), avih, Chunk("LIST", Encoding.ASCII.GetBytes("strl"), strh, strf));
            File.WriteAllBytes(path, Chunk("RIFF", Encoding.ASCII.GetBytes("AVI "), hdrl, Chunk("LIST", Encoding.ASCII.GetBytes("movi"))));
        }

        /// <summary>
        /// Builds a RIFF chunk: a four-character id, the body length as 4 bytes in the machine's
        /// byte order, then the body; Chunk("LIST", "movi") gives 12 bytes.
        /// </summary>
        private static byte[] Chunk(string id, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(p => p).ToArray();
            return Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
        }

        private static byte[] Ints(params int[] values)
        {
            // Each int becomes 4 bytes in the machine's byte order, so Ints(40, 640, 360) gives 12
            // bytes.
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }
    }
}
