/*
 * Provides helpers for a desktop agent. It logs errors, pulls one uploaded file out of a multipart
 * request body and answers deployment and startup questions. It watches folders and turns the
 * files in them into documents through `Program.Client`, and it exchanges requests with a host
 * over a shared drive and an event stream. Watched files reach `UploadWatchPath` from
 * `FileSystemWatcher` events or from a polling thread. That method claims the path in
 * `WatchCache`, reads the file, optionally splits it by barcodes, creates documents and queues the
 * uploads on `Program.Server`. It then writes `.url` shortcuts that record a link or an error with
 * its attempt count, which later passes read back to decide on retries. The static caches and
 * `WatchCache` are shared by every thread and filled on first use, with `_lockObject` guarding
 * their fills. `SendClientRequest` sends a request, follows it through `WaitOnEvents` and falls
 * back to polling files under `CommandTSPath`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using Agent.Properties;

using BribeMex;
using DocType = BribeMex.API.DocType;
using ListRequest = BribeMex.API.ListRequest;
using Value = BribeMex.API.Value;

using Tools.Common;

using Exception = System.Exception;
using File = System.IO.File;

namespace Agent
{
	public static class Util
	{
		/// <summary>
		/// API exceptions are logged through their own `ToString`, while other exceptions log their
		/// message, stack trace and one level of inner exception. A null exception logs nothing.
		/// </summary>
		public static void Log(System.Exception e)
		{
			if (e != null)
			{
				Log("ERROR", e is BribeMex.API.Exception ? e.ToString() :
					e.Message + "\r\n" +
					e.StackTrace + (e.InnerException != null ?
					"\r\nInnerException: " + e.InnerException.Message + "\r\n" + e.InnerException.StackTrace
						: ""));
			}
		}


        public static bool DebugMode = false;

		public static bool NeedConfUpdate = true;

		/// <summary>
		/// Holds the most recent API exception from a failed `UploadFile`, so a caller that gets
		/// null back can inspect the cause.
		/// </summary>
		public static BribeMex.API.Exception LastEx = null;

		/// <summary>
		/// Single lock shared by `WatchCache`, the one-time barcode format load and the cache fills
		/// below.
		/// </summary>
		private static readonly object _lockObject = new object();

		public static void Log(string type, string text)
		{
			Tools.Common.Util.Log(type, text);
		}


		/// <summary>
		/// Takes the second ';'-separated segment of the Content-Type value and keeps the part
		/// after '=', prefixed with "--" as it appears in the body. For example,
		/// "multipart/form-data; boundary=abc" gives "--abc". A value without ';' or '=' makes the
		/// indexing throw.
		/// </summary>
		public static string GetBoundary(string ctype)
		{
			return "--" + ctype.Split(';')[1].Split('=')[1];
		}


		/// <summary>
		/// Extracts the first part of a multipart body. It scans for the boundary, walks four
		/// header lines to pick up the file name and content type, then copies bytes up to the next
		/// boundary. One 1024-byte buffer is reused throughout; `ReadOn` slides the bytes still
		/// needed to its front before each new read, and `len` always counts the valid bytes in it.
		/// </summary>
		public static FileData GetFile(Encoding enc, string boundary, Stream input)
		{
			Byte[] boundaryBytes = enc.GetBytes(boundary);
			Int32 boundaryLen = boundaryBytes.Length;

			using (MemoryStream output = new MemoryStream())
			{
				Byte[] buffer = new Byte[1024];
				Int32 len = input.Read(buffer, 0, 1024);
				Int32 startPos = -1;

				// Find start boundary
				while (true)
				{
					if (len == 0)
					{
						throw new Exception("Start Boundaray Not Found");
					}

					startPos = IndexOf(buffer, len, boundaryBytes);
					if (startPos >= 0)
					{
						break;
					}
					else
					{
						// Keeps the last `boundaryLen` bytes so that a boundary split across two
						// reads is found on the next pass. With len 1024 and `boundaryLen` 40,
						// bytes 984..1023 move to the front and up to 984 new bytes follow.
						len = ReadOn(input, buffer, len - Math.Min(len, boundaryLen), len);
					}
				}

				// Lines are split on this single byte, so a header line keeps its trailing '\r',
				// which the Content-Type pattern below relies on.
				Byte newLine = enc.GetBytes("\n")[0];

				FileData fileData = new FileData();

				// Skip four lines (Boundary, Content-Disposition, Content-Type, and a blank)
				for (Int32 i = 0; i < 4; i++)
				{
					while (true)
					{
						if (len == 0)
						{
							throw new Exception("Preamble not Found.");
						}

						// On the first pass `startPos` sits on the boundary itself, so the
						// boundary line counts as the first of the four lines skipped.
						Int32 lineStart = startPos;

						startPos = Array.IndexOf(buffer, newLine, startPos, len - startPos);
						Byte[] headerBuff = new Byte[1024];

						// Copies the line into a fresh zeroed buffer. The decoded string carries
						// trailing NUL characters, but `StartsWith` and the patterns only look at
						// its leading text.
						Array.Copy(buffer, lineStart, headerBuff, 0, (startPos >= 0 ? startPos : len) - lineStart);
						var header = Encoding.UTF8.GetString(headerBuff);

						if (header.StartsWith("Content-Disposition:"))
						{
							var filenameMatch = Regex.Match(header, "filename=\"([^\"]+)\"");
							if (filenameMatch.Success)
							{
								fileData.Name = filenameMatch.Groups[1].Value;
							}
						}
						else if (header.StartsWith("Content-Type:"))
						{
							// The pattern needs the '\r' before the line end, so a header ended by
							// a bare "\n" leaves `ContentType` unset.
							var typeMatch = Regex.Match(header, "Content-Type: ([^\r]+)\r");
							if (typeMatch.Success)
							{
								fileData.ContentType = typeMatch.Groups[1].Value;
							}
						}

						if (startPos >= 0)
						{
							// Steps past the "\n" so `startPos` points at the first byte of the
							// next line.
							startPos++;
							break;
						}
						else
						{
							// the line goes on in the next read: keep what came of it
							len = ReadOn(input, buffer, lineStart, len);
							// After `ReadOn` the unfinished line begins at index 0, so the next
							// pass searches from there and `lineStart` becomes 0.
							startPos = 0;
						}
					}
				}

				// Moves the content start to index 0 so the boundary offsets found below count
				// from the first content byte.
				Array.Copy(buffer, startPos, buffer, 0, len - startPos);
				len = len - startPos;

				while (true)
				{
					Int32 endPos = IndexOf(buffer, len, boundaryBytes);

					if (endPos >= 0)
					{
						// Subtracting 2 drops the CRLF that precedes the closing boundary; when
						// the boundary sits at index 0, nothing is written.
						if (endPos > 0) output.Write(buffer, 0, endPos - 2);
						break;
					}
					else if (len <= boundaryLen + 2)
					{
						// too little to tell from the line break and end boundary: read on
						len = ReadOn(input, buffer, 0, len);
						// No more input while still short of a boundary means the body ended
						// without its closing delimiter.
						if (len == 0) throw new Exception("End Boundaray Not Found");
					}
					else
					{
						// keep back the line break before a boundary that may begin here
						output.Write(buffer, 0, len - boundaryLen - 2);
						// Keeps `boundaryLen`+2 bytes back. With len 1024 and `boundaryLen` 40,
						// 982 bytes are written and 42 move to the front.
						len = ReadOn(input, buffer, len - boundaryLen - 2, len);
					}
				}

				// `ToArray` copies the bytes out before the `using` block disposes the stream.
				fileData.Content = output.ToArray();
				return fileData;
			}
		}


		/// <summary>Moves buffer[from..len) to the start of the buffer and reads on behind it: the new length, 0 at the end of the input.</summary>
		static Int32 ReadOn(Stream input, Byte[] buffer, Int32 from, Int32 len)
		{
			// The kept tail always comes first. A read of 0 returns 0 even when kept bytes remain,
			// and every caller takes 0 as the end of the input.
			Int32 kept = len - from;
			Array.Copy(buffer, from, buffer, 0, kept);
			Int32 read = input.Read(buffer, kept, buffer.Length - kept);
			return read > 0 ? read + kept : 0;
		}


		/// <summary>
		/// Plain byte-by-byte search within the first `len` bytes, returning the start of the first
		/// match or -1. When `len` is shorter than the pattern, the loop never runs.
		/// </summary>
		public static Int32 IndexOf(Byte[] buffer, Int32 len, Byte[] boundaryBytes)
		{
			for (Int32 i = 0; i <= len - boundaryBytes.Length; i++)
			{
				Boolean match = true;
				for (Int32 j = 0; j < boundaryBytes.Length && match; j++)
				{
					match = buffer[i + j] == boundaryBytes[j];
				}

				if (match)
				{
					return i;
				}
			}

			return -1;
		}


		/// <summary>
		/// Returns null unless the process was activated through a ClickOnce deployment. Otherwise
		/// it parses the deployment manifest and reads the `publisher` attribute of the root's
		/// first `description` child, matching names without their namespace. `First()` throws if
		/// either is missing.
		/// </summary>
		public static string GetPublisher()
		{
			if (AppDomain.CurrentDomain.ActivationContext == null) return null;
			XDocument doc;
			using (MemoryStream stream = new MemoryStream(DeploymentManifestBytes()))
			using (XmlTextReader reader = new XmlTextReader(stream))
			{
				doc = XDocument.Load(reader);
			}

			XAttribute publisherAttr = doc.Root.Elements().Where(e => e.Name.LocalName == "description").First()
				.Attributes().Where(a => a.Name.LocalName == "publisher").First();
			return publisherAttr.Value;
		}


		// Apart from GetPublisher, so that a runtime without ClickOnce (Mono) can still compile GetPublisher.
		static byte[] DeploymentManifestBytes()
		{
			return AppDomain.CurrentDomain.ActivationContext.DeploymentManifestBytes;
		}


		public static string GetApplicationName()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			// `GetCustomAttribute` yields null when the assembly has no title attribute, and
			// reading `Title` then throws.
			var appNameAttr = (AssemblyTitleAttribute)assembly.GetCustomAttribute(typeof(AssemblyTitleAttribute));
			return appNameAttr.Title;
		}


		public static string GetAssemblyName()
		{
			// Bare file name of the running assembly; for example, "C:\app\X.exe" gives "X".
			return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
		}

		public static string StartUpPath()
		{
			// A batch file named after the assembly inside the per-user Startup folder under
			// %AppData%.
			return Path.Combine(
				Environment.GetEnvironmentVariable("AppData"),
				"Microsoft", "Windows", "Start Menu", "Programs", "Startup", GetAssemblyName() + ".bat");
		}


		public static void OpenDashboard()
		{
			// A session file in the current directory is read only when no session is in memory
			// yet. The dashboard widget is then opened at 1200x800 either way.
			if (Program.Session == null && File.Exists("session.json"))
			{
				Program.Session = Json.Decode<Session>(File.ReadAllText("session.json"));
			}

			Program.Server.OpenWidget(Json.Encode(new { widget = "dashboard" }), "Dashboard", 1200, 800, "myDashboard");
		}


		public static string GetFullAppName()
		{
			string publisher = GetPublisher();
			// Gives "Publisher Title", or just the title when `GetPublisher` returns null.
			return (publisher == null ? "" : publisher + " ") + GetApplicationName();
		}


		public static string GetAppVersion()
		{
			return Tools.Common.Util.GetVersion() + (BribeMex.Util.IsBeta() ? "-beta" : "");
		}

		/// <summary>
		/// Pages through doc types, starting from an empty cursor and following each returned
		/// cursor until it comes back empty. Any API error throws away the pages gathered so far
		/// and returns null, so callers must check for null.
		/// </summary>
		public static List<DocType> GetDocTypes(Client client)
		{
			var docTypes = new List<DocType>();

			string cursor = "";
			do
			{
				try
				{
					var result = client.GetDocTypes(new ListRequest{cursor = cursor});
					docTypes.AddRange(result.result);
					cursor = result.cursor;
				}
				catch (BribeMex.API.Exception e)
				{
					Util.Log(e);
					return null;
				}

			} while (!string.IsNullOrEmpty(cursor));

			return docTypes;
		}


		/// <summary>
		/// Returns the created file, or null after an API error, which is kept in `LastEx` and
		/// logged. Only API exceptions are caught, so a `DocId` that `Convert.ToInt64` can't parse
		/// still throws.
		/// </summary>
		public static BribeMex.API.File UploadFile(Client client, UploadFile uploadFile)
		{
			try
			{
				return client.UploadFile(uploadFile.File.Name, uploadFile.File.ContentType,
					uploadFile.File.Content, Convert.ToInt64(uploadFile.DocId), uploadFile.Scanner,
					uploadFile.Pages, uploadFile.Replace);
			}
			catch (BribeMex.API.Exception e)
			{
				LastEx = e;
				Util.Log(e);
			}

			return null;
		}


		public static Client ClientFromSession(Session session)
		{
			// The session stores the org id as text; `Convert.ToInt64` turns it into the numeric
			// id the client constructor takes.
			return new Client(session.BaseUrl, Convert.ToInt64(session.OrgId), session.Token)
				{ UserAgent = session.UserAgent };
		}


		public static string ReadAllText(string path)
		{
			// `FileShare.ReadWrite` allows reading a file another process still holds open for
			// writing.
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.Default))
			{
				return sr.ReadToEnd();
			}
		}

		/// <summary>
		/// Writes `proxy.bat` to the current directory and runs it hidden. The script stops any
		/// running nginx, starts nginx from the nginx folder and then checks every 3 seconds
		/// whether this agent's process id still exists. Once the agent is gone, it stops nginx
		/// until no process with that name remains, so the proxy lives only as long as the agent.
		/// </summary>
		public static void StartProxyServer()
		{
			var script = @"@ECHO OFF
CD nginx
:CHECK
tasklist | find /i ""nginx"" > nul 2>&1
IF ERRORLEVEL 1 (
  GOTO START
) ELSE (
  nginx.exe -c nginx.conf -s stop
  timeout /t 3 /nobreak > NUL
  GOTO CHECK
)
:START
start """" /B nginx.exe -c nginx.conf
timeout /t 5 /nobreak > NUL
:LOOP
tasklist /fi ""PID eq {0}"" | find ""{0}"" > nul 2>&1
IF ERRORLEVEL 1 (
  GOTO CONTINUE
) ELSE (
  timeout /t 3 /nobreak > NUL
  GOTO LOOP
)

:CONTINUE
tasklist | find /i ""nginx"" > nul 2>&1
IF ERRORLEVEL 1 (
  GOTO DONE
) ELSE (
  nginx.exe -c nginx.conf -s stop
  timeout /t 3 /nobreak > NUL
  GOTO CONTINUE
)
:DONE
";
			// The script has no other braces, so `string.Format` only fills the `{0}` placeholders
			// with the current process id.
			script = string.Format(script, Process.GetCurrentProcess().Id);
			System.IO.File.WriteAllText("proxy.bat", script);
            // `UseShellExecute` must be false for output redirection and for `CreateNoWindow` to
            // apply.
            Process.Start(new ProcessStartInfo("proxy.bat")
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			});
		}


		public static void OpenWeb()
		{
			// Prefers the logged-in session's base URL and falls back to the configured host
			// setting when no session exists.
			var url = Program.Session != null
				? Program.Session.BaseUrl
				: Settings.Default.TELVEROHost;
			Tools.Common.Util.Open(url);
		}

		/// <summary>
		/// Acts only when the application reference exists in the Start Menu. When network
		/// deployed, it writes a startup batch file that runs the reference once and deletes itself
		/// if the reference is gone; an existing batch file is left as it is. When not network
		/// deployed, it removes that batch file.
		/// </summary>
		public static void InstallStartUp()
		{
			var appRefPath = Environment.ExpandEnvironmentVariables(
				@"%appdata%\Microsoft\Windows\Start Menu\Programs\BribeMex\AlviVio.appref-ms"
			);
			if (File.Exists(appRefPath))
			{
				var startUpPath = Environment.ExpandEnvironmentVariables(
					 @"%appdata%\Microsoft\Windows\Start Menu\Programs\Startup\AlviVio.bat"
				);
				if (ApplicationDeployment.IsNetworkDeployed)
				{
					if (!File.Exists(startUpPath) && File.Exists(appRefPath)
						&& Directory.Exists(Path.GetDirectoryName(startUpPath)))
					{
						// `%~f0` expands to the batch file's own full path; the deletion runs in a
						// separate `cmd` so the script can remove itself while running.
						var content = $@"@echo off
IF EXIST ""{appRefPath}"" (
""{appRefPath}""
) ELSE (start /b """" cmd /c del ""%~f0""&exit /b)";
						File.WriteAllText(startUpPath, content);
					}
				}
				else
				{
					if (File.Exists(startUpPath))
					{
						File.Delete(startUpPath);
					}
				}
			}
		}


		/// <summary>
		/// Replaces all watchers. The old ones stop raising events and are dropped, then one
		/// recursive watcher is made per configured folder that exists right now. Missing folders
		/// are skipped until the next call.
		/// </summary>
		public static void UpdateWatcher()
		{
			foreach (var w in Program.Watchers)
			{
				w.EnableRaisingEvents = false;
			}
			Program.Watchers.Clear();

			var c = GetConfig();
			foreach (var watchConfig in c.WatchConfigs)
			{
				if (string.IsNullOrEmpty(watchConfig.path) || !Directory.Exists(watchConfig.path))
				{
					continue;
				}

                var fsWatcher = new FileSystemWatcher();
				// Only `Changed` is handled. With the `FileName` and `Size` filters it fires as a
				// file's size changes while being written, and each event passes the path to
				// `UploadWatchPath`.
				fsWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size;
				fsWatcher.IncludeSubdirectories = true;
				fsWatcher.Filter = "*.*";
				fsWatcher.Changed += ProcessWatchDir;
				fsWatcher.Path = watchConfig.path;
				fsWatcher.EnableRaisingEvents = true;

				Program.Watchers.Add(fsWatcher);
			}
		}
		
		
		/// <summary>
		/// Set before the thread starts, so a later call returns at once instead of starting a
		/// second polling loop.
		/// </summary>
		public static bool WatchIntervalRunning = false;
		public static void RunWatchInterval()
		{
			if (WatchIntervalRunning) return;
			WatchIntervalRunning = true;
			// Loops without end, rereading the config on each pass, so changes to watched folders
			// apply within 60 seconds.
			Thread watchThread = new Thread(delegate ()
			{
				while (true)
				{
					var c = GetConfig();

					if (c.WatchConfigs?.Count > 0)
					{
						c.WatchConfigs.ForEach(conf =>
						{
							if (string.IsNullOrEmpty(conf.path) || !Directory.Exists(conf.path))
							{
								return;
							}

							// Every file, old or new, is offered on each pass; a `.url` shortcut
							// beside a file decides in `UploadWatchPath` whether it is skipped or
							// retried.
							foreach (var f in Directory.EnumerateFiles(conf.path, "*.*", SearchOption.AllDirectories))
							{
								UploadWatchPath(f, conf);
							}
						});
					}

					Thread.Sleep(60000);
				}
			});
			watchThread.Start();
		}


		/// <summary>
		/// No config is passed, so `UploadWatchPath` finds it from the path's ancestor folders.
		/// </summary>
		public static void ProcessWatchDir(object source, FileSystemEventArgs e)
		{
			UploadWatchPath(e.FullPath);
		}


		/// <summary>
		/// Decode errors are swallowed and leave the empty default. A missing `WatchConfigs` list
		/// is replaced by an empty one so callers can enumerate it directly.
		/// </summary>
		public static Config GetConfig()
		{
			var config = new Config();

			try
			{
				config = Json.Decode<Config>(Settings.Default.Config ?? "{}");
			}
			catch
			{

			}

			if (config.WatchConfigs == null)
			{
				config.WatchConfigs = new List<WatchConfig>();
			}

			return config;
		}


		/// <summary>
		/// Maps a relative subfolder path to the remote folder id made for it by `GetFolderByPath`.
		/// </summary>
		public static ConcurrentDictionary<string, long> PathCache = new ConcurrentDictionary<string, long>();
		/// <summary>
		/// Maps "folder:" plus a folder code to its id; only unique matches are stored.
		/// </summary>
		public static ConcurrentDictionary<string, long> CodeCache = new ConcurrentDictionary<string, long>();
		/// <summary>
		/// Loaded once by `GetStoreByVals` and reused for every later lookup.
		/// </summary>
		public static List<BribeMex.API.Store> Stores = null;
		/// <summary>
		/// Compiled barcode patterns mapped to the doc type that owns them, filled once by
		/// `LoadBarcodeFormats`.
		/// </summary>
		public static Dictionary<Regex, BribeMex.API.DocType> BarcodeFormatMap = new Dictionary<Regex, BribeMex.API.DocType>();
		/// <summary>
		/// Paths currently being processed; an entry is added under the lock and removed at
		/// `exitWatch`, so overlapping events and polling passes for one path don't run together.
		/// </summary>
		public static Dictionary<string, bool> WatchCache = new Dictionary<string, bool>();
		/// <summary>
		/// Turns one watched file into one or more documents. A `.url` shortcut beside the file
		/// records the outcome: a link on success, or an error message with an attempt count. Later
		/// calls skip files with a success shortcut and retry files with an error shortcut once
		/// their backoff has passed. Returns at once when no client is logged in.
		/// </summary>
		public static void UploadWatchPath(string path, WatchConfig watchConfig = null)
		{
			if (Program.Client == null)
			{
				return;
			}

			if (watchConfig == null)
			{
				var c = GetConfig();
				var watchMap = new Dictionary<string, WatchConfig>();
				foreach (var wc in c.WatchConfigs)
				{
					// Keys are trimmed of a trailing separator so they compare equal to the parent
					// prefixes built below.
					watchMap[wc.path.TrimEnd(Path.DirectorySeparatorChar)] = wc;
				}

				// Walks up the ancestors, deepest first. For C:\w\a\f.pdf it tries C:\w\a and then
				// C:\w, so the nearest configured folder wins. No match throws before `WatchCache`
				// is touched.
				var rparts = path.Split(Path.DirectorySeparatorChar).ToList();
				while (rparts.Count > 0)
				{
					rparts.RemoveAt(rparts.Count - 1);
					var top = String.Join(Path.DirectorySeparatorChar.ToString(), rparts);
					if (watchMap.ContainsKey(top))
					{
						watchConfig = watchMap[top];
						break;
					}
				}

				if (watchConfig == null)
				{
					throw new Exception($"Path {path} no watch config found");
				}
			}

			var myWatchPath = watchConfig.path;


			if (!string.IsNullOrEmpty(watchConfig.filter))
			{
				// The filter pattern is matched against the full path, not just the file name.
				if (!Regex.IsMatch(path, watchConfig.filter))
				{
					return;
				}
			}

			lock (_lockObject)
			{
				// Another thread already owns this path, so this call returns without removing
				// that thread's entry.
				if (WatchCache.ContainsKey(path))
				{
					return;
				}
				WatchCache[path] = true;
			}


			if (!string.IsNullOrEmpty(myWatchPath))
			{
				DocType docType;
				var document = new BribeMex.API.Document();
				var ext = Path.GetExtension(path).ToLower();
				// The shortcut shares the file's base name; for example, scan.pdf pairs with
				// scan.url.
				var shortcutPath = path.Substring(0, path.Length - ext.Length) + ".url";
				var shortcutExists = false;
				int attempt = 1;
				int maxAttempts = watchConfig.maxAttempts ?? 20;

				if (ext != ".url" && File.Exists(shortcutPath))
				{
					// In append mode the shortcut's link holds "doc=<id>". That document is loaded
					// and the new file is added to it, while a shortcut without an id ends
					// processing.
					if (watchConfig.appendSameFile)
					{
						var linkMatch = Regex.Match(File.ReadAllText(shortcutPath), @"doc=(\d+)");
						if (linkMatch.Success)
						{
							try
							{
								document = Program.Client.GetDocument(Convert.ToInt64(linkMatch.Groups[1].Value));
								shortcutExists = true;
							}
							catch (System.Exception e)
							{
								Util.Log(e);
								goto exitWatch;
							}
						}
						else
						{
							goto exitWatch;
						}
					}
					else
					{
						// Otherwise an existing shortcut marks an earlier outcome. Only an error
						// shortcut, whose URL carries a `msg` query, can lead to a retry.
						var retry = false;
						foreach (var line in File.ReadAllLines(shortcutPath))
						{
							if (line.StartsWith("URL="))
							{
								var uri = new Uri(line.Substring(4));
								var message = HttpUtility.ParseQueryString(uri.Query).Get("msg");
								if (!string.IsNullOrEmpty(message))
								{
									var attemptsLine = message.Split('\n').FirstOrDefault(m => m.StartsWith("Attempts: "));
									// The count comes from the "Attempts: N" line that the
									// shortcut writer put into the error message; a missing line
									// counts as 1.
									attempt = attemptsLine != null ? int.Parse(attemptsLine.Substring("Attempts: ".Length)) : 1;
									var backOffMax = 3600; // 1 hour
									// Waits 2^attempt seconds after the shortcut was last written,
									// up to an hour. Attempt 3 waits 8 s, and attempt 12 would be
									// 4096 s, capped to 3600.
									var backoff = Math.Min(backOffMax, 1 * Math.Pow(2, attempt));
									var shortcutTime = new FileInfo(shortcutPath).LastWriteTimeUtc;
									var backoffDate = shortcutTime.AddSeconds(backoff);
									// Retries while under the limit and after the backoff. The
									// error shortcut is deleted so a new outcome can be written,
									// and the count goes up for the next message; a success
									// shortcut never sets `retry`.
									if (attempt < maxAttempts && backoffDate < DateTime.UtcNow)
									{
										attempt++;
										File.Delete(shortcutPath);
										retry = true;
										break;
									}
								}
							}
						}

						if (!retry)
						{
							goto exitWatch;
						}
					}
				}

				// The `.url` files this method writes are themselves never uploaded.
				if (ext == ".url")
				{
					goto exitWatch;
				}

				{
					// Writes an Internet shortcut. When an error is passed, the URL gets
					// "/error?msg=" with the encoded message, which the retry logic above parses
					// back. Once the attempt count reaches the maximum and `alertMaxAttempts` is
					// set, an email alert is requested; a failure there is only printed.
					Action<string, string, string> shortcut = (url, error, targetPath) =>
					{
						if (!string.IsNullOrEmpty(error) && watchConfig.alertMaxAttempts && attempt >= maxAttempts)
						{
							try
							{
								Program.Client.Request<string>("POST", "rpc/EmailAlert", new {
									subject = "Folder Watcher Max Attempts",
									body = (error.Contains(path) ? "" : "File: " + path) + "\n" + error });
							}
							catch (System.Exception e)
							{
								Console.WriteLine("FailedEmailAlert: " + e.Message);
							}
						}

						if (!string.IsNullOrEmpty(error))
						{
							url += "/error?msg=" + HttpUtility.UrlEncode(error);
						}
						System.IO.File.WriteAllText(targetPath, string.Format("[InternetShortcut]\r\nURL={0}\r\nIconIndex=0\r\nIconFile=C:\\Windows\\System32\\shell32.dll", url));
					};

					// Allows five reads in all before the error is reported.
					int retryCount = 5;
					byte[] fileBytes = null;
					string ft = null;
					int pageCount = 0;
					// With `deleteOnSync`, tries up to ten times, one second apart. The forced
					// collection runs finalizers that may still hold the file open. After the
					// tenth failure the file is left in place without an error.
					Action deleteFile = () =>
					{
						if (watchConfig.deleteOnSync)
						{
							int deleteAttempt = 0;
							while (true)
							{
								try
								{
									// Hack to force file handle release
									GC.Collect();
									GC.WaitForPendingFinalizers();
									File.Delete(path);
								}
								catch
								{
									// Might be still in use
									if (++deleteAttempt < 10)
									{
										Thread.Sleep(1000);
										continue;
									}
								}
								break;
							}
						}
					};

					// Uploads are queued on `Program.Server` rather than sent here; this method
					// only creates the documents.
					Action<long, string, string, byte[], int> enqueueUpload = (docId, fileName, contentType, fileContent, pages) =>
					{
						var uploadFile = new UploadFile
						{
							DocId = docId.ToString(),
							Pages = pages,
							File = new FileData { Name = fileName, ContentType = contentType, Content = fileContent }
						};
						Program.Server.Enqueue(uploadFile);
					};


					Program.Server.PublishConsoleMessage("Uploading " + path);


					while (true)
					{
						try
						{
							fileBytes = File.ReadAllBytes(path);

							if (watchConfig.decodeBarcode || watchConfig.decodeBarcodes)
							{
								// Decoding runs when either flag is set, but `decodeAll` follows
								// `decodeBarcode` alone.
								var decodePages = Tools.Common.Barcode.Decode(path, decodeAll: watchConfig.decodeBarcode);
								// A first page without a barcode is an error. With an error folder
								// configured, the loop is left so that a document is still created
								// there with the message as its note. Otherwise an error shortcut
								// is written, unless one already exists, and processing ends.
								if (decodePages.Count > 0 && decodePages[0].Barcodes.Length == 0)
								{
									if (!File.Exists(shortcutPath))
									{
										var err = "Missing barcode on first page\nAttempts: " + attempt.ToString();
										if (watchConfig.errorFolder > 0)
										{
                                            document.folder = (long)watchConfig.errorFolder;
                                            document.note = err;
											break;
                                        }
										else
										{
											shortcut(Program.Session.BaseUrl, err, shortcutPath);
										}
                                    }
									goto exitWatch;
								}
								// Groups pages under the barcode that begins their section; pages
								// before any recognised barcode gather under the empty key.
								var barcodePageMap = new Dictionary<string, List<Page>>();
								var currBarcode = "";
								Util.LoadBarcodeFormats();
								var barcodeDocs = new Dictionary<string, BribeMex.API.DocType>();
								var barcodeValues = new Dictionary<string, Dictionary<string, string>>();
								var barcodeCheck = new List<string>();
								foreach (var page in decodePages)
								{
									Dictionary<string, string> vals = null;
									foreach (var barcode in page.Barcodes)
									{
										// Barcode strings are split on ':' and only the second
										// segment is used. "X:ABC:1" gives "ABC", and a string
										// with no ':' throws.
										var text = barcode.Split(':')[1];
										barcodeCheck.Add(text);
										foreach (var barcodeFormat in BarcodeFormatMap)
										{
											var m = barcodeFormat.Key.Match(text);

											if (m.Success)
											{
												currBarcode = text;

												vals = new Dictionary<string, string>();
												// Each named group becomes a field value, and a name
												// joined with "__" fills several fields. For
												// example, group "a__b" sets both a and b. Group "0"
												// is the whole match and is skipped, while other
												// numbered groups appear under their number.
												foreach (var groupName in barcodeFormat.Key.GetGroupNames())
												{
													if (groupName != "0")
													{
														foreach (var fieldId in groupName.Split(new string[] { "__" }, StringSplitOptions.None))
														{
															vals[fieldId] = m.Groups[groupName].Value;
														}
													}
												}

												barcodeDocs[text] = barcodeFormat.Value;
												barcodeValues[text] = vals;
												// The first pattern that matches wins, in the
												// dictionary's enumeration order.
												break;
											}
										}

										// Only the first recognised barcode on a page starts a
										// section.
										if (vals != null)
										{
											break;
										}
									}

									if (vals != null)
									{
										if (!barcodePageMap.ContainsKey(currBarcode))
										{
											barcodePageMap[currBarcode] = new List<Page>();
										}
										// Moves the pages gathered under the empty key into the
										// first recognised group. For pages 1 (unrecognised), 2
										// (barcode X) and 3 (none), the result is X holding 1, 2
										// and 3.
										if (barcodePageMap.ContainsKey(""))
										{
											barcodePageMap[currBarcode].AddRange(barcodePageMap[""]);
											barcodePageMap.Remove("");
										}
									}
									else if (!barcodePageMap.ContainsKey(currBarcode))
									{
										barcodePageMap[currBarcode] = new List<Page>();
									}
									barcodePageMap[currBarcode].Add(page);
								}

								// A single group makes one document from the whole file, typed and
								// filled from its barcode. If that group has no matched doc type,
								// the barcodes are reported as badly formatted.
								if (barcodePageMap.Count == 1)
								{
									var barcode = barcodePageMap.Keys.First();
									if (!barcodeDocs.ContainsKey(barcode))
									{
										// Document or barcode improperly formatted
										if (!File.Exists(shortcutPath))
										{
											if (!string.IsNullOrEmpty(barcode))
											{
												barcodeCheck.Add(barcode);
											}

											var err = "Improperly formatted barcode: " + string.Join(", ", barcodeCheck) + "\nAttempts: " + attempt.ToString();
                                            if (watchConfig.errorFolder > 0)
                                            {
                                                document.folder = (long)watchConfig.errorFolder;
                                                document.note = err;
                                                break;
                                            }
                                            else
                                            {
                                                shortcut(Program.Session.BaseUrl, err, shortcutPath);
                                            }
                                        }
                                        goto exitWatch;
									}

									docType = barcodeDocs[barcode];
									var vals = barcodeValues[barcode];

									// Setup document from barcode
									document.type = docType.id;
									if (docType.folder_code != null)
									{
										// Gives 0 when the code matches no single folder; a 0 is
										// later filled from the config defaults.
										document.folder = GetFolderByCode(docType.folder_code);
									}

									if (vals?.Count > 0)
									{
										// `GetStoreByVals` removes a `storeCode` entry from
										// `vals`, so it is never written as a field below.
										document.store = GetStoreByVals(vals);
									}

									// Only values whose key is a field id of the doc type are set
									// on the document.
									document.UpdateValues(
										vals.Where(kv => docType.fields.FirstOrDefault(f => f.id == kv.Key) != null)
											.Select(v => new Value { field = v.Key, value = v.Value }).ToList());
									document.auto_fill = true;
								}
								else if (barcodePageMap.Count > 1)
								{
									// Create multiple documents for files with multiple barcodes
									bool multiSuccess = true;

									foreach (var kv in barcodePageMap)
									{
										try
										{
											document = new BribeMex.API.Document();

											var barcode = kv.Key;
											document.name = Path.GetFileNameWithoutExtension(path) + " " + barcode;
											var barcodeShortcutPath = shortcutPath.Replace(".url", "-" + barcode + ".url");

											if (!barcodeDocs.ContainsKey(barcode))
											{
												string err = null;
                                                if (!File.Exists(barcodeShortcutPath))
                                                {
                                                    err = "Improperly formatted barcode: " + barcode + "\nAttempts: " + attempt.ToString();
                                                    shortcut(Program.Session.BaseUrl, err, barcodeShortcutPath);
                                                }
                                                if (!File.Exists(shortcutPath))
                                                {
                                                    err = "Some pages couldn't be uploaded\nAttempts: " + attempt.ToString();
                                                    shortcut(Program.Session.BaseUrl, err, shortcutPath);
                                                }
                                                // With an error folder, an unrecognised group is
                                                // still created there, and its note is the last
                                                // message written, or null if both shortcuts already
                                                // existed.
                                                if (watchConfig.errorFolder > 0)
                                                {
                                                    document.folder = (long)watchConfig.errorFolder;
                                                    document.note = err;
                                                }
                                                else
                                                {
                                                    multiSuccess = false;
                                                    continue;
                                                }
                                            }
											else
											{
												docType = barcodeDocs[barcode];
												var vals = barcodeValues[barcode];

												document.type = docType.id;
												if (docType.folder_code != null)
												{
													document.folder = GetFolderByCode(docType.folder_code);
												}

												if (vals?.Count > 0)
												{
													document.store = GetStoreByVals(vals);
												}

												document.UpdateValues(
													vals.Where(vk => docType.fields.FirstOrDefault(f => f.id == vk.Key) != null)
														.Select(v => new Value { field = v.Key, value = v.Value }).ToList());
                                                document.auto_fill = true;
                                            }
											document = Program.Client.CreateDocument(document);

											int j = 0;
											foreach (var page in kv.Value)
											{
												// Each page becomes its own JPEG file named
												// barcode-1, barcode-2 and so on, with a page count
												// of 0.
												enqueueUpload(document.id, barcode + '-' + (++j), "image/jpeg", page.Content, 0);
											}

											var barcodeLink = Program.Session.BaseUrl + "/documents?doc=" + document.id;
											if (watchConfig.createShortcut && !File.Exists(barcodeShortcutPath))
											{
												shortcut(barcodeLink, null, barcodeShortcutPath);
											}
											if (watchConfig.openOnSync)
											{
												Tools.Common.Util.Open(barcodeLink);
											}
										}
										catch (System.Exception e)
										{
                                            multiSuccess = false;
											Util.Log(e);
											if (!File.Exists(shortcutPath))
											{
                                                var err = "Failed to upload: " + path + "\nError: " + e.ToString() + "\nAttempts: " + attempt.ToString();
                                                shortcut(Program.Session.BaseUrl, err, shortcutPath);
                                            }
                                        }
									}
									if (multiSuccess)
									{
										deleteFile();
                                    }
									goto exitWatch;
								}
							}

							if (ext == ".pdf")
							{
								// The page count is kept for the upload whether or not text
								// extraction is enabled.
								var extracted = TextExtract.FromPdf(path, !watchConfig.extractPdfText);
								pageCount = extracted.Pages;
								if (watchConfig.extractPdfText)
								{
									ft = extracted.Text;
								}
							}
						}
						catch (System.IO.FileNotFoundException)
						{
                            // The file vanished after the event arrived, so processing ends
                            // without a shortcut.
                            goto exitWatch;
                        }
						catch (System.Exception e)
						{
							// A file still locked by its writer ends this call quietly; a later
							// change event or polling pass picks it up again.
							if (e.Message.Contains("being used by another process")) goto exitWatch;
							// Counts 4, 3, 2 and 1 retry after a one-second pause; reaching 0 logs
							// the error and writes an error shortcut.
							if (--retryCount > 0)
							{
								Thread.Sleep(1000);
							}
							else
							{
								Util.Log(e);
								if (!File.Exists(shortcutPath))
								{
									var err = "Failed to upload: " + path + "\nError: " + e.ToString() + "\nAttempts: " + attempt.ToString();
									shortcut(Program.Session.BaseUrl, err, shortcutPath);
								}
								goto exitWatch;
							}
							continue;
						}
						// Reached after a successful read, or when an error-folder `break` above
						// has set the folder and note.
						break;
					}

					try
					{
						var docName = Path.GetFileNameWithoutExtension(path);
						// Directory of the file relative to the watch root. With root C:\w, the
						// file C:\w\a\b\f.pdf gives "a\b", and a file directly in the root gives
						// "".
						var subPath = Path.GetDirectoryName(path.Replace(myWatchPath + Path.DirectorySeparatorChar, "").TrimStart(Path.DirectorySeparatorChar));

						// Config defaults fill only the values that the barcode or an existing
						// document left at 0.
						if (document.type == 0)
						{
							document.type = watchConfig.setForm.GetValueOrDefault();
						}

						if (document.store == 0)
						{
							document.store = watchConfig.setStore.GetValueOrDefault();
						}

						if (document.folder == 0)
						{
							// With `syncDir`, the file's subfolders are mirrored as remote
							// folders, created on demand by `GetFolderByPath`.
							document.folder = watchConfig.syncDir && !string.IsNullOrEmpty(subPath)
								? GetFolderByPath(subPath) : 0;
						}

						if (ft != null)
						{
							document.ft = ft;
						}


						// An id of 0 means a new document, which is created before its file is
						// queued; an id is set only for a document loaded from an append-mode
						// shortcut.
						if (document.id == 0)
						{
							document.name = docName + ext;
							document = Program.Client.CreateDocument(document);
							enqueueUpload(document.id, docName + ext, MimeMapping.GetMimeMapping(document.name), fileBytes, pageCount);
						}
						else
						{
							if (watchConfig.appendSameFile)
							{
								enqueueUpload(document.id, docName + ext, MimeMapping.GetMimeMapping(docName + ext), fileBytes, pageCount);
							}
							else if (shortcutExists)
							{
								document.Save();
							}
						}

						var link = Program.Session.BaseUrl + "/documents?doc=" + document.id;

						// The source is deleted once the upload is queued, not after the queued
						// upload finishes.
						deleteFile();

						// A success shortcut has no `msg`, so later passes skip this file instead
						// of retrying it.
						if (watchConfig.createShortcut && !File.Exists(shortcutPath))
						{
							shortcut(link, null, shortcutPath);
						}

						if (watchConfig.openOnSync)
						{
							Tools.Common.Util.Open(link);
						}
					}
					catch (System.Exception e)
					{
						Util.Log(e);
						if (!File.Exists(shortcutPath))
						{
                            var err = "Failed to upload: " + path + "\nError: " + e.ToString() + "\nAttempts: " + attempt.ToString();
							shortcut(Program.Session.BaseUrl, err, shortcutPath);
                        }
                    }
				}
			}


			// Every path that claimed `WatchCache` ends here, so the entry is freed for later
			// events; exceptions thrown outside the inner `try` blocks skip this release.
			exitWatch:

			lock (_lockObject)
			{
				WatchCache.Remove(path);
			}
		}


		/// <summary>
		/// Serves the argument pipe on a separate thread. Each connection sends one request, read
		/// to the end of the stream, then the pipe is disconnected for the next client and the text
		/// is passed to `Rpc`. "--EXIT--", or `ArgsPipe` becoming null, ends the loop; other errors
		/// are logged and serving goes on.
		/// </summary>
		public static void ProcessCommands()
		{
			var wc = new WidgetCaller();
			new Thread(() =>
			{
				while (Program.ArgsPipe != null)
				{
                    try
                    {
						var pipeServer = Program.ArgsPipe;
						pipeServer.WaitForConnection();
						var sr = new StreamReader(pipeServer);
						var req = sr.ReadToEnd();
						pipeServer.Disconnect();
						if (req == "--EXIT--")
						{
							break;
						}
						wc.Rpc(req);
					}
                    catch (Exception e)
                    {
						Log(e);
                    }
				}
			}).Start();
		}


		/// <summary>
		/// Loads the patterns only while the map is empty, fetching up to 999 doc types and
		/// compiling every barcode format. Invalid patterns are logged and skipped. If no doc type
		/// has barcodes, the map stays empty and the request repeats on the next call.
		/// </summary>
		public static void LoadBarcodeFormats()
		{
			lock (_lockObject)
			{
				if (BarcodeFormatMap.Count == 0)
				{
					var result = Program.Client.GetDocTypes(new ListRequest { limit = 999 });
					foreach (var dt in result.result)
					{
						if (dt.barcodes?.Count > 0)
						{
							foreach (var b in dt.barcodes)
							{
								try
								{
									BarcodeFormatMap[(new Regex(b.format))] = dt;
								}
								catch (Exception e)
								{
									Util.Log(e);
								}
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Looks up folders with the filter "code:s:&lt;code&gt;" and caches the id only for
		/// exactly one match. Otherwise it returns 0 and caches nothing, so the lookup runs again
		/// next time.
		/// </summary>
		public static long GetFolderByCode(string code)
		{
			var key = "folder:" + code;
			if (!CodeCache.ContainsKey(key))
			{
				lock (_lockObject)
				{
					var result = Program.Client.GetFolders(new ListRequest { filter = "code:s:" + code});
					if (result.result.Count == 1)
					{
						CodeCache[key] = result.result[0].id;
					}
				}
			}

			if (!CodeCache.ContainsKey(key))
			{
				return 0;
			}

			return CodeCache[key];
		}


		/// <summary>
		/// Returns the first store with any rule whose value equals the field's value or matches it
		/// as a pattern. For example, values {region: "North"} against a rule region "^N" pick that
		/// store. Failing that, it looks for an exact `storeCode` match, removing `storeCode` from
		/// the caller's dictionary whenever present; no match gives 0.
		/// </summary>
		public static long GetStoreByVals(Dictionary<string, string> values)
		{
			if (Stores == null)
			{
				lock (_lockObject)
				{
					Stores = Program.Client.GetStores(new ListRequest()).result;
				}
			}

			foreach (var store in Stores)
			{
				if (store.vars?.Count > 0)
				{
					foreach (var rule in store.vars)
					{
						if (values.ContainsKey(rule.Key))
						{
							if (values[rule.Key] == rule.Value ||
								Regex.IsMatch(values[rule.Key], rule.Value))
							{
								return store.id;
							}
						}
					}
				}
			}

			if (values.ContainsKey("storeCode"))
			{
				var store = Stores.FirstOrDefault(s => s.code == values["storeCode"]);
				values.Remove("storeCode");
				if (store != null)
				{
					return store.id;
				}
			}

			return 0;
		}


		/// <summary>
		/// `GetOrCreateFolder` makes the remote folder when it is missing; the id is cached per
		/// exact path string.
		/// </summary>
		public static long GetFolderByPath(string path)
		{
			if (!PathCache.ContainsKey(path))
			{
				lock (_lockObject)
				{
					PathCache[path] = Program.Client.GetOrCreateFolder(path).id;
				}
			}

			return PathCache[path];
		}


		/// <summary>
		/// Gives an empty config when the setting is unset or can't be decoded, logging the decode
		/// error.
		/// </summary>
		public static WatchConfig GetWatchConfig()
		{
			string json = Settings.Default.WatchConfig;
			if (!string.IsNullOrEmpty(json))
			{
				try
				{
					return Json.Decode<WatchConfig>(json);
				}
				catch (Exception e)
				{
					Log(e);
				}
			}

			return new WatchConfig();
		}


		/// <summary>
		/// Gives null when the setting is unset or can't be decoded, so callers must handle a
		/// missing session.
		/// </summary>
		public static Session GetSessionConfig()
		{
			string json = Settings.Default.Session;
			if (!string.IsNullOrEmpty(json))
			{
				try
				{
					return Json.Decode<Session>(json);
				}
				catch (Exception e)
				{
					Log(e);
				}
			}

			return null;
		}


		public static string CommandPath = @"C:\dbxcmd";

	    /// <summary>
	    /// The client machine's C: drive as seen from inside a remote desktop session through drive
	    /// redirection; responses and page files for `SendClientRequest` are exchanged here.
	    /// </summary>
	    public static string CommandTSPath = @"\\tsclient\C\dbxcmd";

        /// <summary>
        /// Result of a transport-session SSE wait:
        /// NoAck = no event arrived in time, file fallback is used;
        /// Completed = the final response arrived;
        /// Lost = events stopped or went wrong after the wait began.
        /// </summary>
        private enum SseOutcome { NoAck, Completed, Lost }

        /// <summary>
        /// Blocks until done, because the worker thread is joined right after it starts. It returns
        /// `default(T)` when the send fails or no response arrives in time, and throws the `Error`
        /// that `DecodeResponse` builds from an error payload. Pages reach `onData` from events
        /// first and from disk files otherwise.
        /// </summary>
        public static T SendClientRequest<T>(JsonRequest request, Action<string> onData = null)
		{
			T response = default;
			Error err = null;
			var reqId = request.id;
			var startTime = DateTime.Now;
            var requestStart = startTime;
			Thread thread = new Thread(() =>
			{
				string resp = null;
				var respPath = Path.Combine(CommandTSPath, request.id + ".json");
				var pubPath = Path.Combine(CommandTSPath, reqId);
				// Without `onData` the response file is read as soon as it appears; with `onData`
				// it is read only after a final marker.
				bool hasFinal = onData == null;
				var route = "disk";
				var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

				// Prefer the live session: the host pushes pages and the final response as SSE events.
				// Push is best-effort; anything it misses is pulled from disk below.
				request.pub = TSEvents.PubInfoForRequest();
				// Registering before `Send` means events that arrive right after sending are
				// already queued.
				BlockingCollection<TSEventMessage> events = request.pub != null ? TSEvents.Register(reqId) : null;
				try
				{
					if (!TSServer.Send(request))
					{
						// Leaves the thread before the decode and file cleanup below, so the
						// caller gets `default(T)`.
						return;
					}

					if (events != null)
					{
						var outcome = WaitOnEvents(events, pubPath, respPath, onData, handled, ref resp, ref hasFinal);
						if (outcome == SseOutcome.Completed)
						{
							route = "sse";
						}
						else
						{
							// The route label only feeds the debug log line at the end.
							route = outcome == SseOutcome.NoAck ? "disk" : "sse+disk";

							if (outcome == SseOutcome.NoAck)
							{
								TSEvents.MarkNoAck();
							}

							Tools.Common.Util.DebugLog(() => "TsFallback: " + request.method + " " + outcome + " after " + (int)(DateTime.Now - requestStart).TotalMilliseconds + " ms");

							// Restart the 10 second timeout for the disk fallback wait.
							startTime = DateTime.Now;
						}
					}

					// Polls every 500 ms. The 10 second limit restarts whenever page files are
					// handled, so a long stream of pages does not time out.
					while (resp == null && (DateTime.Now - startTime).TotalSeconds < 10)
					{
						Thread.Sleep(500);
						try
						{
							// Process pages first so results that arrived somehow out of order are handled
							if (onData != null && Directory.Exists(pubPath))
							{
								// Files are taken oldest first. Ping files and files already
								// delivered over the event stream are deleted without being passed
								// on.
								var pubFiles = Directory.GetFiles(pubPath, "*.json").OrderBy(f => new FileInfo(f).CreationTimeUtc).ToArray();
								if (pubFiles.Length > 0)
								{
									foreach (var pubFile in pubFiles)
									{
										if (pubFile.Contains("-final.json"))
										{
											hasFinal = true;
										}
										else if (!pubFile.Contains("-ping.json") && !handled.Contains(Path.GetFileName(pubFile)))
										{
											var readStart = DateTime.Now;
											var pubData = File.ReadAllText(pubFile);
											Tools.Common.Util.DebugLog(() => "TsScanPage: disk " + Path.GetFileName(pubFile) + " " + (pubData.Length / 1024) + " KB, read " + (int)(DateTime.Now - readStart).TotalMilliseconds + " ms, " + (int)(DateTime.Now - requestStart).TotalMilliseconds + " ms since request");
											onData(pubData);
										}
										File.Delete(pubFile);
										startTime = DateTime.Now;
									}
									// Skips the response check for this round, so waiting pages
									// are drained before the final response is read.
									continue;
								}
							}

							if (!hasFinal)
							{
								continue;
							}

							if (File.Exists(respPath))
							{
								resp = File.ReadAllText(respPath);
							}
						}
						catch (Exception e)
						{
							Log(e);
						}
					}
				}
				finally
				{
					if (events != null)
					{
						TSEvents.Unregister(reqId);
					}
				}

				if (resp != null)
				{
					err = DecodeResponse(resp, ref response);
				}

                Tools.Common.Util.DebugLog(() => "TsRequestDone: " + request.method + " " + route + " " + (resp == null ? "no response" : "response") + " after " + (int)(DateTime.Now - requestStart).TotalMilliseconds + " ms");

                // Removes the response file and the page folder whether or not a response arrived.
                try
				{
					if (System.IO.File.Exists(respPath))
					{
						System.IO.File.Delete(respPath);
					}

					if (Directory.Exists(pubPath))
					{
						Directory.Delete(pubPath, true);
					}
				}
				catch (Exception e)
				{
					Log(e);
				}
			});

			thread.Start();
			thread.Join();

			if (err != null)
			{
				throw err;
			}

			return response;
		}


		/// <summary>
		/// Waits up to 1.5s for the host to acknowledge the request over the SSE session; no event
		/// means NoAck, any other first event means Lost. Streaming events are then processed until
		/// the final response arrives, the stream breaks or skips a sequence number, or a 10 second
		/// pause has no events.
		/// </summary>
		private static SseOutcome WaitOnEvents(
			BlockingCollection<TSEventMessage> events,
			string pubPath,
			string respPath,
			Action<string> onData,
			HashSet<string> handled,
			ref string resp,
			ref bool hasFinal)
		{
			// No event within the ack window returns `NoAck`, and `MarkNoAck` is recorded by the
			// caller; the caller then polls the disk instead.
			if (!events.TryTake(out var ackMsg, TSEvents.AckWaitMs))
			{
				return SseOutcome.NoAck;
			}

			if (ackMsg.kind != TSEventMessage.KindAck)
			{
				return SseOutcome.Lost;
			}

			TSEvents.MarkAck();

            var requestStart = DateTime.Now;
			int lastSeq = 0;
			// Each event gets up to 10 seconds; silence that long returns `Lost` and hands the
			// rest to the disk poll.
			while (events.TryTake(out var msg, 10000))
			{
				if (msg.kind == TSEventMessage.KindDisconnected)
				{
					return SseOutcome.Lost;
				}

				// Sequence numbers must run 1, 2, 3 and so on after the ack. For example, lastSeq
				// 2 followed by seq 4 returns `Lost`, and the missing page is then picked up from
				// disk.
				if (msg.seq != lastSeq + 1)
				{
					int expected = lastSeq + 1;
					Tools.Common.Util.DebugLog(() => "TsSeqGap: expected " + expected + " got " + msg.seq);
					return SseOutcome.Lost;
				}
				lastSeq = msg.seq;

				if (msg.kind == TSEventMessage.KindPage)
				{
					if (onData != null)
					{
						// A stub event carries only a file name. Its content is read from the page
						// folder, and `ResolveInside` rejects names that would point outside that
						// folder.
						var pageData = msg.stub
							? ReadFileOrNull(ResolveInside(pubPath, msg.file ?? ""))
							: msg.data;
						if (pageData == null)
						{
							return SseOutcome.Lost;
						}
						if (!string.IsNullOrEmpty(msg.file))
						{
							// Recording the name keeps the disk scan from delivering the same page
							// a second time.
							handled.Add(msg.file);
						}
                        Tools.Common.Util.DebugLog(() => "TsScanPage: sse " + msg.file + " " + (pageData.Length / 1024) + " KB" + (msg.stub ? " (stub, read from drive)" : "") + ", " + (int)(DateTime.Now - requestStart).TotalMilliseconds + " ms since ack");
						onData(pageData);
					}
				}
				else if (msg.kind == TSEventMessage.KindFinal)
				{
					// A stub final reads the response file; the real response text is required for
					// `Completed`.
					resp = msg.stub ? ReadFileOrNull(respPath) : msg.data;
					if (resp == null)
					{
						return SseOutcome.Lost;
					}
					hasFinal = true;
					return SseOutcome.Completed;
				}
			}

			return SseOutcome.Lost;
		}


		/// <summary>Full path of a file name under a folder; null when it would lie outside that folder.</summary>
		internal static string ResolveInside(string baseDir, string name)
		{
			try
			{
				// The root keeps a trailing separator, so C:\a\pub accepts C:\a\pub\x but not
				// C:\a\pub2\x. The comparison ignores case, as Windows paths do.
				var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				var full = Path.GetFullPath(Path.Combine(baseDir, name));
				return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
			}
			catch (Exception e)
			{
				Log(e);
				return null;
			}
		}


		/// <summary>Reads a file; null when it is missing or cannot be read.</summary>
		private static string ReadFileOrNull(string path)
		{
			try
			{
				return File.Exists(path) ? File.ReadAllText(path) : null;
			}
			catch (Exception e)
			{
				Log(e);
				return null;
			}
		}


		/// <summary>
		/// First tries to decode the text as `T`. If that fails, it tries a string dictionary and
		/// turns a "Msg" entry into an `Error` for the caller to throw. Otherwise it logs and
		/// returns null, leaving the response at its default.
		/// </summary>
		private static Error DecodeResponse<T>(string resp, ref T response)
		{
			try
			{
				response = Json.Decode<T>(resp);
			}
			catch (Exception e)
			{
				try
				{
					var err = Json.Decode<Dictionary<string, string>>(resp);
					if (err != null && err.ContainsKey("Msg"))
					{
						return new Error(err["Msg"]);
					}
				}
				catch (Exception e1)
				{
					Log(e1);
				}

				Log(e);
			}

			return null;
		}


		public static void AddAddress(string address)
		{
			// The address is embedded unquoted in the `netsh` arguments, so one containing
			// whitespace or a quote is ignored without any action.
			if (address != null && address.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '"' }) >= 0)
			{
				return;
			}

			// Reserves the URL so that a process without administrator rights can listen on it for
			// HTTP; the reservation is granted to "Everyone".
			var cmd = string.Format(@"http add urlacl url={0}", address) + @" user=""Everyone"" listen=yes";

			var proc = Process.Start(new ProcessStartInfo("netsh", cmd)
			{
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = true
			});

			// Blocks until `netsh` exits, so the reservation exists before the caller starts
			// listening.
			proc.WaitForExit();
		}
	}
}
