using System;
using System.Linq;
using System.Text;
using Priridex.FileHandling;
using System.IO;
using Priridex.Logging;
using System.Drawing;
using System.Xml;
using System.Reflection;

namespace Priridex.UserContent {
    public static class VendorMedia {
        public static bool VendorMediaFolderUpdated { get; set; }
        public static bool ScanRequired { get; set; }

        /// <summary>
        /// The first call after start-up is always treated as needing a scan, and no folder change
        /// is reported until a manifest has been written.
        /// </summary>
        static VendorMedia() {
            VendorMediaFolderUpdated = false;
            ScanRequired = true;
        }

         /// <summary>
        /// Returns the File Path for the vendor media for this UI.
        /// </summary>
        public static string VendorMediaDirectory {
            get {

                // return the vendor media folder location for this instance
                string vmDir = Path.Combine(AppController.ApplicationFolder, "Vendor Media");

                // check if the directory exists
                if (!Directory.Exists(vmDir)) {
                    try {
                        Directory.CreateDirectory(vmDir);
                    } catch {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to create Vendor media Folder");
                    }
                }

                return vmDir;
            }
        }

        /// <summary>
        /// The manifest sits beside the executing assembly, not in AppController.ApplicationFolder,
        /// where the log and the media folder live.
        /// </summary>
        public static string VendorMediaManifestFile {
            get {
                // return the manifest file for the information from the VM Directory
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VmManifest.xml");
            }
        }

        /// <summary>
        /// Scans the VendorMedia folder for media that conforms to the UI specifications. Writes an XML doucment listing all the
        /// valid media in the folder that the UI can use.
        /// </summary>
        public static void ScanVendorMediaFolder() {

            // The VendorMediaDirectory getter already tries to create the folder, so this branch
            // is only taken when that creation failed.
            if (!Directory.Exists(VendorMediaDirectory)) {
                // VM Folder doesn't exist. Clear any manifest files
                if (File.Exists(VendorMediaManifestFile)) {
                    try {
                        File.Delete(VendorMediaManifestFile);
                    } catch {
                        LogManager.Log(LoggingLevel.LOG_ERROR, "Unable to delete Vendor Media manifest XML");
                    }
                }
                return;
            }

            
            // get all the vm assets from the VM Folder
            DirectoryInfo vmCacheFolder = new DirectoryInfo(VendorMediaDirectory);
            // GetFiles lists only the top level, so videos in subfolders are never scanned.
            FileInfo[] assets = vmCacheFolder.GetFiles();

            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            // With indentation off, IndentChars and NewLineChars have no effect, and the payload
            // is one unbroken line.
            xmlSettings.Indent = false;
            xmlSettings.IndentChars = "\t";
            xmlSettings.Encoding = Encoding.UTF8;
            xmlSettings.NewLineChars = Environment.NewLine;
            // Fragment conformance lets several add_video elements sit at top level with no root
            // element and no XML declaration, so the manifest is a flat sequence of entries.
            xmlSettings.ConformanceLevel = ConformanceLevel.Fragment;

            // create the log file for debugging
            using (TextWriter logWriter = File.CreateText(Path.Combine(AppController.ApplicationFolder, "vmLog.log")))
            using (MemoryStream outputStream = new MemoryStream()) {

                using (XmlWriter xmlWriter = XmlWriter.Create(outputStream, xmlSettings)) {

                    // Set by the first accepted video, and it decides whether the placeholder
                    // entry is added.
                    bool mediaPresent = false;

                    // write initial log information
                    logWriter.WriteLine("Last Check for Vendor Media: " + DateTime.Now.ToString());
                    // This count covers every file found, including those rejected later.
                    logWriter.WriteLine(assets.Length.ToString() + " Files detected in the Vendor Media Directory");
                    logWriter.WriteLine();

                    // for each file go through each step as requested and
                    // write the file accordingly
                    Rectangle dimensions;

                    foreach (var media in assets) {

                        logWriter.WriteLine();
                        logWriter.WriteLine("Testing File: " + media.Name);

                        // only video files are added to the xml file
                        if (new[] { ".avi", ".wmv", ".mp4", ".m4v", ".mov" }.Contains(media.Extension, StringComparer.OrdinalIgnoreCase)) {

                            logWriter.WriteLine(" - Extension: Success");

                            // get the video dimensions for the file
                            dimensions = VideoReader.GetVideoDimensions(media.FullName);

                            logWriter.WriteLine(" - Dimensions: " + dimensions.Width.ToString() + "x" + dimensions.Height.ToString());

                            LogManager.Log(LoggingLevel.LOG_DEBUG, "Found a video with extension: " + media.Extension);

                            // only add if the dimensions are correct. video must fit within the 16:9 aspect ratio.
                            bool validVideo = VideoReader.IsAspectRatioValid(dimensions);

                            if (validVideo) {

                                logWriter.WriteLine(" - Aspect Ratio: Success");
                                logWriter.WriteLine(" - File added to VM Cache");

                                // write to xml
                                xmlWriter.WriteStartElement("add_video");

                                xmlWriter.WriteStartElement("file_name");
                                xmlWriter.WriteString(media.Name);
                                xmlWriter.WriteEndElement();

                                xmlWriter.WriteStartElement("file_location");
                                // file_location holds the full directory path, so moving the
                                // application folder changes every entry and forces a rewrite.
                                xmlWriter.WriteString(media.DirectoryName);
                                xmlWriter.WriteEndElement();

                                xmlWriter.WriteStartElement("file_type");
                                xmlWriter.WriteString(media.Extension);
                                xmlWriter.WriteEndElement();

                                xmlWriter.WriteStartElement("event");
                                xmlWriter.WriteString("created");
                                xmlWriter.WriteEndElement();

                                xmlWriter.WriteStartElement("video_dimensions");

                                xmlWriter.WriteStartElement("height");
                                xmlWriter.WriteString(dimensions.Height.ToString());
                                xmlWriter.WriteEndElement();

                                xmlWriter.WriteStartElement("width");
                                xmlWriter.WriteString(dimensions.Width.ToString());
                                xmlWriter.WriteEndElement();

                                xmlWriter.WriteEndElement(); // video dimensions

                                xmlWriter.WriteEndElement(); // file

                                LogManager.Log(LoggingLevel.LOG_DEBUG, "Media added to Vendor Media Manifest: " + media.Name);

                                mediaPresent = true;


                            } else {
                                logWriter.WriteLine(" - Aspect Ratio: Failure");
                                LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Aspect Ratio Incorrect. 16:9 Required: " + media.FullName);
                            }

                        } else {
                            logWriter.WriteLine(" - Extension: Failure: " + media.Extension);
                        }
                    }

                    // if media is not present add dummy values...
                    if (!mediaPresent) {
                        // When no file qualified, one placeholder entry named EMPTY_FOLDER with
                        // zero dimensions is written. The manifest therefore always holds at least
                        // one entry, and an emptied folder still changes its content.
                        xmlWriter.WriteStartElement("add_video");

                        xmlWriter.WriteStartElement("file_name");
                        xmlWriter.WriteString("EMPTY_FOLDER");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("file_location");
                        xmlWriter.WriteString("");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("file_type");
                        xmlWriter.WriteString("");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("event");
                        xmlWriter.WriteString("created");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("video_dimensions");

                        xmlWriter.WriteStartElement("height");
                        xmlWriter.WriteString("0");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("width");
                        xmlWriter.WriteString("0");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteEndElement(); // video dimensions

                        xmlWriter.WriteEndElement(); // file
                    }

                }

                // The XmlWriter has already been disposed by the closing using block, which
                // flushes every element into outputStream; the read-back below depends on that
                // flush having happened first.
                logWriter.Close();

                // assembled manifest xml in memory. Write it to the disk if required
                ScanRequired = false;

                // compare with the existing manifest and skip updating if the same
                outputStream.Seek(0, SeekOrigin.Begin);
                string xmlPayload = string.Empty;

                // The XmlWriter put the UTF-8 preamble into the stream, and the StreamReader
                // detects and drops it, so xmlPayload holds only the element text that
                // File.ReadAllText also yields from the saved file.
                using (StreamReader sr = new StreamReader(outputStream)) {
                    xmlPayload = sr.ReadToEnd();

                    // check for existing manifest file
                    if (File.Exists(VendorMediaManifestFile)) {

                        // compare hashes
                        if (xmlPayload.GetHashCode() == File.ReadAllText(VendorMediaManifestFile).GetHashCode()) {
                            // don't update the manifest file
                            // do not update VendorMediaFolderUpdated (this is only to know if the folder has changed, keeping last state is important)
                            VendorMediaFolderUpdated = false;
                            // Returning here leaves the manifest file, its hidden attribute and
                            // ScanRequired exactly as they are, so an unchanged folder causes no
                            // disk write at all.
                            return;
                        } else {
                            // remove the file attributes
                            try {
                                // The manifest is saved as hidden, and File.WriteAllText cannot
                                // overwrite a hidden file, so the attribute is cleared first. A
                                // failure here is ignored and shows up as a logged write failure
                                // below.
                                File.SetAttributes(VendorMediaManifestFile, FileAttributes.Normal);
                            } catch { }
                        }
                    }

                    // document has changed, overwrite the manifest. This will set the VendorMediaFolderUpdated flag
                    // to true upon the change being accepted because the manifest was written
                    try {
                        File.WriteAllText(VendorMediaManifestFile, xmlPayload);
                        VendorMediaFolderUpdated = true;
                        // set the attributes to hidden
                        File.SetAttributes(VendorMediaManifestFile, FileAttributes.Hidden);

                    } catch (Exception exp) {
                        LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Unable to write VM Manifest File: " + exp.Message);
                    }
                }
            }

            
        }
    }
}
