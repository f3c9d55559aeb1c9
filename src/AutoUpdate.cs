using System;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;

namespace GarmeTor
{
	public class AutoUpdate
	{
		// Holds some info about the state of a file, used to compare a local and remote file
		public class FileProps
		{
			public DateTimeOffset modified;
			public long length;

			public override string ToString()
			{
				return string.Format("({0} bytes: {1})", length, modified.ToString("s"));
			}

			/// <summary>
			/// A null remote never counts as newer. Otherwise any size difference, or a
			/// modification time gap of more than 5 seconds in either direction, marks this file
			/// out of date; local 12:00:00 against remote 12:00:04 is still current.
			/// </summary>
			public bool IsOutOfDate(AutoUpdate.FileProps r)
			{
				if (r == null)
					return false;

				if (length != r.length)
					return true;

				TimeSpan diff = this.modified - r.modified;

				if (diff.Duration().TotalSeconds > 5)
					return true;

				return false;
			}

		}

		// Returns info on a local file
		public static FileProps QueryLocalFile(string path)
		{
			FileInfo localFile = new FileInfo(path);

			// A missing file yields null, which callers treat as needing a download.
			if (localFile.Exists)
			{
				return new FileProps()
					{
						modified = localFile.LastWriteTimeUtc,
						length = localFile.Length
					};
			}

			return null;
		}

		// Returns info about a remote file at the given absolute URL, or null if the server reports it as not found
		public async static Task<FileProps> QueryRemoteFileAsync(string url)
		{
			// ensure HTTPS works..
			if ((System.Net.ServicePointManager.SecurityProtocol & System.Net.SecurityProtocolType.Tls12) == 0)
				System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

			using (HttpClient client = new HttpClient())
			{
				using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, new Uri(url)))
				{
					using (HttpResponseMessage response = await client.SendAsync(request))
					{
						// Only 404 maps to null; every other status is left to
						// GetContentOrDieAsync.
						if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
						{
							return null;
						}

						using (HttpContent content = await response.GetContentOrDieAsync() )
						{
							var lastModified = content.Headers.LastModified;
							var contentLength = content.Headers.ContentLength;

							// Both headers are required because IsOutOfDate compares size and
							// time.
							if (!lastModified.HasValue || !contentLength.HasValue)
								throw new Exception("Unable to query info for remote file");

							return new FileProps()
							{
								modified = lastModified.Value,
								length = contentLength.Value
							};
						}
					}
				}
			}
		}

		// Returns the file with the latest modification time from the set of files at the given path matching the given searchPattern
		public static string FindLatest(string path, string searchPattern)
		{
			DirectoryInfo dir = new DirectoryInfo(path);
			
			// Picks the newest by write time. Downloads are stamped with the remote time, so this
			// finds the most recent remote version. Null when nothing matches.
			FileInfo fi = dir.GetFiles(searchPattern).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
			
			if (fi != null)
				return fi.FullName;

			return null;
		}

		// Returns the path to the newest executable available next to the running one, matching the <name>_*.exe pattern
		public static string FindLatest()
		{
			string curLocation = Assembly.GetEntryAssembly().Location;
			// For app.exe the pattern is "app_*.exe".
			return FindLatest(Path.GetDirectoryName(curLocation), Path.GetFileNameWithoutExtension(curLocation) + "_*.exe");
		}


		// Downloads and saves a remote file to the given local path, keeping the remote modification time
		public static async Task DownloadRemoteFileAsync(string url, string localPath )
		{
			// ensure HTTPS works..
			if ((System.Net.ServicePointManager.SecurityProtocol & System.Net.SecurityProtocolType.Tls12) == 0)
				System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

			// if I save directly from remote to local file, the process will lock up the downloaded file and the next time I want to check it's mtime it will throw unauthorized access errors..
			string localPathTemp = localPath + "." + DateTime.UtcNow.ToString("s").Replace("-", "").Replace(":", "") + ".tmp";

			DateTimeOffset lastModified;

			using (HttpClient client = new HttpClient())
			{
				using (HttpResponseMessage response = await client.GetAsync(url))
				{
					using (HttpContent content = await response.GetContentOrDieAsync())
					{
						using (Stream contentStream = await content.ReadAsStreamAsync(), fileStream = new FileStream(localPathTemp, FileMode.Create, FileAccess.Write, FileShare.Read))
						{
							// LastModified.Value throws when the response has no Last-Modified
							// header, before any bytes are copied.
							lastModified = content.Headers.LastModified.Value;
							await contentStream.CopyToAsync(fileStream);
						}
					}
				}
			}

			// The time is set only after the streams are closed, since writing would change it
			// again. This lets IsOutOfDate match the remote within 5 seconds.
			File.SetLastWriteTimeUtc(localPathTemp, lastModified.UtcDateTime);

			// File.Move throws if localPath already exists, and the temp file is then left behind.
			File.Move(localPathTemp, localPath);
		}

		// Restarts the app with the specified executable, which you want to have early-exited so that the old app's files aren't locked up anymore
		// Passes on the current command-line arguments, waits for the child process and returns its exit code.
		// Set 'suppressUpdate' to true to re-launch without auto-updating (pass '--no-update' on the command line)
		public static int RespawnWithNewProcess(string exePath, bool suppressUpdate)
		{
			string args = "";

			string[] cmds = Environment.GetCommandLineArgs();

			// arg[0] is path to app, not an arg..
			for (int i = 1; i < cmds.Length; i++)
			{
				string cmd = cmds[i];

				// need to quote strings with space in them..
				if (cmd.Contains(" "))
				{
					args += " \"";
					args += cmd;
					args += "\"";
				}
				else
				{
					args += " ";
					args += cmd;
				}
			}

			if (suppressUpdate)
				args += " --no-update";

			// Trim drops the leading space added before the first argument.
			args = args.Trim();

			using (Process nextInstance = Process.Start(new ProcessStartInfo(exePath, args)
			{
				UseShellExecute = false
			}))
			{
				// The current process keeps running, with its executable still locked, until the
				// child exits. The child's exit code becomes ours.
				nextInstance.WaitForExit();

				return nextInstance.ExitCode;
			}
		}

		// This pulls down the latest version of the .exe, saving it and returning the path to the newly-saved .exe
		// if downloaded is false, this means we already had the latest version
		public static string DownloadLatestSelfExeIfNewer(string remoteUrlToCheck, out bool downloaded)
		{
			return AutoUpdate.DownloadLatestExeIfNewer(remoteUrlToCheck, Assembly.GetEntryAssembly().Location, out downloaded);
		}

		// if localExePathToTest doesn't match the current app, you can use this to self update other apps/dlls
		public static string DownloadLatestExeIfNewer(string remoteUrlToCheck, string localExePathToTest, out bool downloaded)
		{
			// Returns "" when the remote is missing or the given file is current. Returns an
			// already downloaded matching file with downloaded false, or else a newly downloaded
			// path. .Result and .Wait block and wrap failures in AggregateException.
			downloaded = false;

			AutoUpdate.FileProps remoteProps = QueryRemoteFileAsync(remoteUrlToCheck).Result;
			AutoUpdate.FileProps localProps = QueryLocalFile(localExePathToTest);

			// if remote file is not available or the local file is current, return nothing
			if (remoteProps == null || (localProps != null && !localProps.IsOutOfDate(remoteProps)))
			{
				return "";
			}

			FileUtils.CreateFolder(Path.GetDirectoryName(localExePathToTest));

			// if the current executable hasn't been updated yet, find the newest executable matching <name>_*.exe:
			string newestUpdatedFilePath = AutoUpdate.FindLatest(Path.GetDirectoryName(localExePathToTest), Path.GetFileNameWithoutExtension(localExePathToTest) + "_*.exe");

			if (!string.IsNullOrEmpty(newestUpdatedFilePath))
			{
				localProps = QueryLocalFile(newestUpdatedFilePath);

				if (localProps != null && !localProps.IsOutOfDate(remoteProps))
					return newestUpdatedFilePath;
			}

			// pull down latest file..
			string updatedFileName = Path.Combine(Path.GetDirectoryName(localExePathToTest), Path.GetFileNameWithoutExtension(localExePathToTest) + "_" + remoteProps.modified.UtcDateTime.ToString("s").Replace("-", "").Replace(":", "") + ".exe");

			AutoUpdate.DownloadRemoteFileAsync(remoteUrlToCheck, updatedFileName).Wait();

			downloaded = true;

			return updatedFileName;
		}

	}
}
