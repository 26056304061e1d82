/*
 * Downloads one media file, tags it when it is an .OPT file, moves it from the temporary folder
 * into the media folder, and then sends a confirmation. When the move fails, the temporary copy is
 * handed to MediaCacheManager as a cache entry and the run still counts as a success, so the file
 * can be put in place later. The cache copy is taken before the temporary directory is removed, so
 * those two steps must keep their order.
 */
using System;
using System.IO;
using Priridex.FileHandling;
using Priridex.Logging;
using Priridex.MediaCaching;
using Priridex.Settings;

namespace Priridex.Actions
{
	/// <summary>
	/// Download encrypted media programs
	/// </summary>
	public class ActionMedia : ActionDownload
	{
		public ActionMedia()
		{
			// An empty value means no ID has been set yet, and TagOptFile then falls back to the
			// configured encryption ID.
			Encryption = String.Empty;
		}

		public bool Run()
		{
			LogManager.Log(LoggingLevel.LOG_WARNING, "Processing download of media file '" + Filename + "'");

			bool result = this.DownloadFile(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);

			if (result)
			{
				result = OptCheck();
				if (result)
				{
					if (String.IsNullOrEmpty(FilePath))
					{
						// When the caller gave no destination, the media location setting is used
						// under the application folder.
						this.FilePath = Path.Combine(AppController.ApplicationFolder, SettingsManager.Settings.GetString(ConfigProperties.MediaLocation)) + "\\";
					}

					result = MoveFile(3, 1);
					if (!result)
					{
						// This copies from the temporary folder, so it must run before
						// RemoveTempDirectory below.
						MediaCacheManager.CreateCacheEntry(this, TempPath + Filename);
						result = true; // Better luck next time!
					}
				}
			}

			// This runs on every path, whether the download succeeded or failed.
			RemoveTempDirectory();

			if (result)
			{
				result = this.SendConfirmation(SettingsManager.Settings.GetInt(ConfigProperties.MaxCommsRetries), 1);
			}

			if (result)
			{
				LogManager.Log(LoggingLevel.LOG_WARNING, "Successfully downloaded media file '" + Filename + "'");
			}
			else
			{
				LogManager.Log(LoggingLevel.LOG_ERROR, "Download failed for media file '" + Filename + "'");
			}

			// A cancellation turns an otherwise successful run into a failure.
			return (result && !Cancelled);
		}

		public bool OptCheck()
		{
			bool result = true;

			FileInfo fi = new FileInfo(Path.Combine(TempPath, Filename));

			// The comparison ignores case, so ".opt" and ".OPT" both get tagged.
			if (fi.Extension.Equals(".OPT", StringComparison.InvariantCultureIgnoreCase))
			{
				result = TagOptFile(fi.FullName);
				if (!result)
				{
					LogManager.Log(LoggingLevel.LOG_ERROR, "Could not tag OPT file");
					// Deleting the untagged file keeps it from being moved or cached.
					if (fi.Exists)
						fi.Delete();
				}
			}

			return (result && !Cancelled);
		}

		private bool TagOptFile(String optFile)
		{
			bool result = false;
			if (!Cancelled)
			{
				if (String.IsNullOrEmpty(Encryption))
				{
					Encryption = SettingsManager.Settings.GetString(ConfigProperties.EncryptionID);
				}

				result = OptFileHandler.TagFile(optFile, Encryption);
				// When the caller supplied an ID that differs from the configured one, that ID is
				// saved and becomes the configured default.
				if (!Encryption.Equals(SettingsManager.Settings.GetString(ConfigProperties.EncryptionID)) || Encryption == null)
				{
					SettingsManager.Settings.SetProperty(ConfigProperties.EncryptionID, Encryption);
					LogManager.Log(LoggingLevel.LOG_WARNING, "File '" + optFile + "' changed ecryption ID");
				}
			}
			return (result && !Cancelled);
		}

		public string Encryption { get; set; }
	}
}
