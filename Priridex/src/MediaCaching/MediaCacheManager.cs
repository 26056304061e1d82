/*
 * Keeps a folder-based cache of downloads that could not be moved into place and applies them on a
 * later pass. CreateCacheEntry copies the file into a Cache subfolder named from the download's
 * AccessUrl hash. It writes a Manifest.xml with the source, destination and conversion, then flags
 * that a restart is needed. ProcessOutstandingActions takes ownership of the application folder
 * and then runs ProcessAction on each subfolder. ProcessAction reads the manifest, puts the file
 * in place or converts it, resets attributes and deletes the subfolder. Entries that fail to move
 * or convert stay for the next pass, and folders with unreadable manifests are deleted.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;
using Priridex.Actions;
using Priridex.Logging;
using Priridex.SystemServices;
using ProcessPrivileges;


namespace Priridex.MediaCaching
{
	public static class MediaCacheManager
	{
		private static XmlWriterSettings writerSettings;

		/// <summary>
		/// The Cache folder is created on demand. A creation failure is only logged, and the path
		/// is still returned, so callers may receive a folder that does not exist.
		/// </summary>
		public static string CacheDirectory
		{
			get
			{
				string cacheDir = Path.Combine(AppController.ApplicationFolder, "Cache");
				if (!Directory.Exists(cacheDir))
				{
					try
					{
						Directory.CreateDirectory(cacheDir);
					}
					catch
					{
						LogManager.Log(LoggingLevel.LOG_ALWAYS, "Unable to create cache Directory: " + cacheDir);
					}
				}
                return cacheDir;
			}
		}

		public static string CacheXML
		{
			get
			{
				return Path.Combine(CacheDirectory, "Cache.XML");
			}
		}

		private static XmlWriterSettings WriterSettings
		{
			get
			{
				if (writerSettings == null)
				{
					writerSettings = new XmlWriterSettings();
					writerSettings.Indent = false;
					writerSettings.IndentChars = "\t";
					writerSettings.Encoding = System.Text.Encoding.UTF8;
					writerSettings.NewLineChars = Environment.NewLine;
					writerSettings.OmitXmlDeclaration = true;
				}
				return writerSettings;
			}
		}

		/// <summary>
		/// Returns how many cache entries were applied, or 0 when the Cache folder is missing.
		/// </summary>
		public static int ProcessOutstandingActions()
		{
			int result = 0;
			// Enable Take Ownership Privileges for this Process.
			System.Diagnostics.Process aProcess = System.Diagnostics.Process.GetCurrentProcess();
			// The take-ownership privilege is enabled only inside this block, where the current
			// user becomes owner of the application folder.
			using (var privileges = new PrivilegeEnabler(aProcess, Privilege.TakeOwnership))
			{
				DirectoryInfo appDi = new DirectoryInfo(AppController.ApplicationFolder);

				DirectorySecurity sec = appDi.GetAccessControl();
				sec.SetOwner(WindowsIdentity.GetCurrent().User);
				Directory.SetAccessControl(AppController.ApplicationFolder, sec);
			}

			DirectoryInfo di = new DirectoryInfo(CacheDirectory);
			if (!di.Exists)
			{
				return result;
			}

			// Only subfolders are treated as entries, so Cache.XML and any other loose files in
			// the Cache folder are ignored.
			DirectoryInfo[] directories = di.GetDirectories();

			result = 0;

			foreach (DirectoryInfo d in directories)
			{
				if (ProcessAction(d))
				{
					result++;
				}
			}

			return result;
		}

		public static bool ProcessAction(DirectoryInfo actionDirectory)
		{
			CacheManifest manifest;

			try
			{
				using (TextReader reader = File.OpenText(Path.Combine(actionDirectory.FullName, "Manifest.xml")))
				{
					var serializer = new XmlSerializer(typeof(CacheManifest));
					manifest = (CacheManifest)serializer.Deserialize(reader);
				}

			}
			catch
			{
				LogManager.Log(LoggingLevel.LOG_ALWAYS, "Unable to deserialise Cached Update manifest: " + actionDirectory.Name);
				// A missing or unreadable manifest discards the whole entry, so it is never
				// retried.
				Directory.Delete(actionDirectory.FullName, true);
				return false;
			}

			// For zipped entries the cached file is not copied here. Only the .smi files in the
			// destination's folder are converted, and that extension match is case-sensitive.
			if (manifest.Zipped)
			{
				if (!String.IsNullOrEmpty(manifest.Conversion))
				{
					if (manifest.Conversion.Equals("utf8_to_ansi"))
					{
						foreach (string filename in Directory.GetFiles(Path.GetDirectoryName(manifest.DestinationFile)))
						{
							FileInfo fi = new FileInfo(filename);
							if (fi.Extension.Equals(".smi"))
							{
								if (!ActionDownload.Utf8FileToAnsi(fi.FullName))
								{
									LogManager.Log(LoggingLevel.LOG_ALWAYS, "Unable to convert cached SAMI file update, files may still be in use: " + actionDirectory.Name);
									// Returning false leaves the entry folder in place, so the
									// next pass retries it.
									return false;
								}
							}
						}
					}
				}
			}
			else
			{
				try
				{
					if (File.Exists(manifest.DestinationFile))
					{
						// Attributes such as read-only are cleared so that the overwriting copy
						// and the delete can succeed.
						File.SetAttributes(manifest.DestinationFile, FileAttributes.Normal);
					}

					File.SetAttributes(manifest.SourceFile, FileAttributes.Normal);
					File.Copy(manifest.SourceFile, manifest.DestinationFile, true);
					File.Delete(manifest.SourceFile);

					LogManager.Log(LoggingLevel.LOG_ALWAYS, "Cached file successfully moved into position: " + manifest.DestinationFile);
				}
				catch
				{
					LogManager.Log(LoggingLevel.LOG_ALWAYS, "Unable to move cached update, files may still be in use: " + actionDirectory.Name);
					return false;
				}

				if (manifest.Conversion.Equals("utf8_to_ansi")
					&& !ActionDownload.Utf8FileToAnsi(manifest.DestinationFile))
				{
					LogManager.Log(LoggingLevel.LOG_ALWAYS, "Unable to convert cached SAMI file update, files may still be in use: " + actionDirectory.Name);
					return false;
				}
			}

			// This runs only after an entry has been applied successfully.
			ResetMediaFileAttributes();

			try
			{
				Directory.Delete(actionDirectory.FullName, true);
			}
			catch
			{
				LogManager.Log(LoggingLevel.LOG_INFO, "Unable to remove cache folder entry: " + actionDirectory.FullName);
			}

			return true;
		}

		public static void CreateCacheEntry(ActionDownload action, string filename)
		{
			// The folder name is the URL's hash code as 8 uppercase hex digits. For example, 255
			// gives "000000FF" and -1 gives "FFFFFFFF". A URL that yields the same hash reuses the
			// folder and overwrites its file and manifest.
			string cacheDir = Path.Combine(CacheDirectory, action.AccessUrl.GetHashCode().ToString("X8"));

			try
			{
				if (!Directory.Exists(cacheDir))
				{
					Directory.CreateDirectory(cacheDir);
				}

				File.Copy(filename, Path.Combine(cacheDir, action.AccessUrl.GetHashCode().ToString("X8") + ".fil"), true);
			}
			catch
			{
				LogManager.Log(LoggingLevel.LOG_ALWAYS, "Unable to copy Update into the Update Cache: " + filename);
				// On a copy failure, no manifest is written and no restart is requested.
				return;
			}

			CreateCacheManifest(cacheDir, action);

			ShutdownServices.RestartRequired = true; // A restart is needed to apply the cached update
		}


		private static void CreateCacheManifest(string cachePath, ActionDownload action)
		{
			var manifest = new CacheManifest();
			manifest.Conversion = action.Conversion;
			// The destination is built from FilePath, so FilePath must be set before caching, as
			// ActionMedia.Run does.
			manifest.DestinationFile = Path.Combine(action.FilePath, action.Filename);
			manifest.SourceFile = Path.Combine(cachePath, action.AccessUrl.GetHashCode().ToString("X8") + ".fil");

			// Clearing the attributes lets CreateText overwrite a read-only manifest left by an
			// earlier entry.
			if (File.Exists(Path.Combine(cachePath, "Manifest.xml")))
			{
				File.SetAttributes(Path.Combine(cachePath, "Manifest.xml"), FileAttributes.Normal);
			}

			using (TextWriter writer = File.CreateText(Path.Combine(cachePath, "Manifest.xml")))
			{
				var serializer = new XmlSerializer(typeof(CacheManifest));
				serializer.Serialize(writer, manifest);
			}
		}

		private static void ResetMediaFileAttributes()
		{
			LogManager.Log(LoggingLevel.LOG_ALWAYS, "Resetting CAPTIV8 PF directory attributes");

			// This covers every file in the running assembly's folder, not the cache or
			// destination folder. A file whose attributes cannot be reset is logged and skipped.
			var files = Directory.EnumerateFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.*");

			foreach (string file in files)
			{
				try
				{
					File.SetAttributes(file, FileAttributes.Normal);
				}
				catch
				{
					LogManager.Log(LoggingLevel.LOG_ALWAYS, "Unable to reset attributes for file: " + file);
				}
			}
		}
	}
}
