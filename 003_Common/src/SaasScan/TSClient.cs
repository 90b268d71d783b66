/*
 * Acts as a Remote Desktop client virtual channel add-in. VirtualChannelEntry registers one
 * channel and its callbacks, and the init callback opens the channel on connect and manages the
 * tray icon and scanning process. The open callback reassembles framed byte chunks into JSON
 * requests, keeping partial framing state in static fields between calls. Each request runs on its
 * own thread in ProcessMessage, which dispatches by method name and writes replies as JSON files
 * under the command directory. When a Publisher exists, ProcessMessage mirrors those replies
 * through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BribeMex;
using Win32;
using Tools.Common;
using static Tools.Common.Util;
using System.Runtime.InteropServices;

namespace Scan
{
	public class TSClient
	{
		private static IntPtr InitHandle;
		/// <summary>
		/// Set by VirtualChannelOpen when the session connects.
		/// </summary>
		private static int OpenHandle = 0;
		private static WtsApi32.ChannelEntryPoints entryPoints;
		private const string ChannelName = "DBLX";
		/// <summary>
		/// Delegates are kept in static fields so the garbage collector cannot reclaim them while
		/// native code holds pointers to them.
		/// </summary>
		static WtsApi32.ChannelInitEventDelegate channelInitEventDelegate = new WtsApi32.ChannelInitEventDelegate(VirtualChannelInitEventProc);
		static WtsApi32.ChannelOpenEventDelegate channelOpenEventDelegate = new WtsApi32.ChannelOpenEventDelegate(VirtualChannelOpenEvent);
		/// <summary>
		/// Holds bytes received but not yet consumed; together with MsgType and MsgSize it carries
		/// a partial message from one DataReceived chunk to the next.
		/// </summary>
		private static List<Byte> CurrentMsg = new List<Byte>();
		static string MsgType = null;
		static int MsgSize = 0;
		static byte[] MsgResult = null;

		static TrayIcon.Tray Icon = null;

		/// <summary>
		/// Looks for the requested assembly's simple name plus .dll beside the executing assembly,
		/// returning null when the file is absent so resolution fails normally.
		/// </summary>
		static Assembly LoadFromSameFolder(object sender, ResolveEventArgs args)
		{ 
			String folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			String assemblyPath = Path.Combine(folderPath, new AssemblyName(args.Name).Name + ".dll");
			if (!File.Exists(assemblyPath)) return null;
			return Assembly.LoadFrom(assemblyPath);
		}

		/// <summary>
		/// Maps a request id to a path inside Scanning.CmdDir, throwing Error if the full path
		/// leaves that folder; an id of abc yields CmdDir\abc, while ..\x resolves outside and is
		/// rejected.
		/// </summary>
		private static string ResolveCommandPath(string id)
		{
			// The trailing separator makes the prefix check reject sibling folders whose names
			// merely start with the same text.
			var baseDir = Path.GetFullPath(Scanning.CmdDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var full = Path.GetFullPath(Path.Combine(baseDir, id));
			if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
				throw new Error("Invalid request id: " + id);
			return full;
		}
	

		/// <summary>
		/// Called by the Remote Desktop client to load the add-in; returns false when channel
		/// registration fails.
		/// </summary>
		public static bool VirtualChannelEntry(ref WtsApi32.ChannelEntryPoints entry)
		{
			try
			{
				// Requesting TLS 1.3 throws NotSupportedException where the runtime lacks it, so
				// the catch falls back to TLS 1.2 alone.
				ServicePointManager.SecurityProtocol
					= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			}
			catch(System.NotSupportedException)
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			}

			try
			{
				// Clears folders and .json files left in the command folder by earlier requests;
				// failures here are only logged and do not stop registration.
				AppDomain.CurrentDomain.AssemblyResolve += LoadFromSameFolder;
				Directory.SetCurrentDirectory(Path.GetDirectoryName(Tools.Common.Util.ExePath));
				if (Directory.Exists(Scanning.CmdDir))
				{
					foreach (string s in Directory.GetDirectories(Scanning.CmdDir))
						Directory.Delete(s, true);
					foreach (string file in Directory.GetFiles(Scanning.CmdDir, "*.json"))
						File.Delete(file);
				}
			}
			catch (Exception ex)
			{
				Log(ex);
			}

			try
			{
				WtsApi32.ChannelDef[] channelDefs = new WtsApi32.ChannelDef[1];
				channelDefs[0] = new WtsApi32.ChannelDef();
				// The entry points are stored because the init callback later needs
				// VirtualChannelOpen from them.
				entryPoints = entry;
				channelDefs[0].name = ChannelName;
				// Registers a single channel definition; later session events arrive in
				// VirtualChannelInitEventProc.
				var rc = entryPoints.VirtualChannelInit.Invoke(ref InitHandle, channelDefs, 1, 1, channelInitEventDelegate);
				if (rc != WtsApi32.ChannelReturnCodes.Ok)
				{
					Log("INFO", "VirtualChannelInit: error " + rc.ToString());
					return false;
				}
			}
			catch (Exception ex)
			{
				Log(ex);
				return false;
			}

			return true;
		}

		public static void VirtualChannelInitEventProc(IntPtr initHandle, WtsApi32.ChannelEvents Event, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] data, int dataLength)
		{
			switch (Event)
			{
				case WtsApi32.ChannelEvents.Connected:
					// Opens the channel by name, storing its handle in OpenHandle and routing its
					// data to VirtualChannelOpenEvent.
					var rc = entryPoints.VirtualChannelOpen.Invoke(initHandle, ref OpenHandle, ChannelName, channelOpenEventDelegate);
					if (rc != WtsApi32.ChannelReturnCodes.Ok)
						Log("WARN", "VirtualChannelOpen: error " + rc.ToString());
					break;

				case WtsApi32.ChannelEvents.V1Connected:
					Log("WARN", "V1Connected");
					break;

				case WtsApi32.ChannelEvents.Disconnected:
					break;

				case WtsApi32.ChannelEvents.Terminated:
					// On termination a deferred installer update is started and the tray icon
					// released; the delegates and entry points are kept reachable up to this point
					// before a forced collection.
					TryFunc(() => InstallerUpdate.StartDeferred(NewVersionPath));
					if (Icon != null)
					{
						Icon.Dispose();
						Icon = null;
					}
					GC.KeepAlive(channelInitEventDelegate);
					GC.KeepAlive(channelOpenEventDelegate);
					GC.KeepAlive(entryPoints);
					GC.Collect();
					GC.WaitForPendingFinalizers();
					break;


				case WtsApi32.ChannelEvents.Initialized:
					// The null check keeps the tray icon and twain process from being started
					// twice if Initialized repeats.
					if (Icon == null)
					{
						try
						{
							Icon = new TrayIcon.Tray();
							Icon.Display();
							Scanning.StartTwainProcess();
						}
						catch (Exception ex)
						{
							Log(ex);
						}
					}
					break;
			}
		}

		public static void VirtualChannelOpenEvent(Int32 openHandle, WtsApi32.ChannelEvents Event, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] data, Int32 dataLength, UInt32 totalLength, WtsApi32.ChannelFlags dataFlags)
		{

			try
			{
				// Each message is a one-byte type, a four-byte Int32 length in BitConverter byte
				// order, then the payload; a type byte followed by length 12 makes the loop wait
				// until 12 more bytes arrive.
				if (Event == WtsApi32.ChannelEvents.DataReceived)
				{
					if (data == null || data.Length == 0)
						return;
					CurrentMsg.AddRange(data);
					do {
						if (MsgType == null && CurrentMsg.Count >= 5)
						{
							MsgType = Encoding.UTF8.GetString(CurrentMsg.Take(1).ToArray());
							MsgSize = BitConverter.ToInt32(CurrentMsg.Skip(1).Take(4).ToArray(), 0);
							// A zero length discards the whole buffer, including any bytes after
							// the header, and ends work on this chunk.
							if (MsgSize == 0)
							{
								CurrentMsg.Clear();
								MsgType = null;
								return;
							}
							// The header bytes are removed so the buffer now starts at the
							// payload.
							CurrentMsg = CurrentMsg.Skip(5).ToList();
						}

						// With too few bytes the loop breaks and keeps its state for the next
						// chunk; otherwise one payload is taken and any leftover bytes are parsed
						// as the next header.
						if (MsgSize > 0 &&  CurrentMsg.Count >= MsgSize)
						{
							MsgResult = CurrentMsg.Take(MsgSize).ToArray();
							CurrentMsg = CurrentMsg.Skip(MsgSize).ToList();

							// Only JSON request payloads are handled; other types are consumed and
							// dropped.
							if (MsgType == Transport.TYPE_JSON_REQ)
							{
								var msg = Encoding.UTF8.GetString(MsgResult);
								if (msg.Length > 0)
								{
									DebugLog(() => "TsClientRequest: " + msg);
									ProcessMessage(msg);
								}
							}

							MsgResult = null;
							MsgSize = 0;
							MsgType = null;
						}
						else
						{
							break;
						}
					}
					while(CurrentMsg.Count > 0);
				}
			}
			catch (Exception ex)
			{
				Log(ex);
			}
		}

		public static void ProcessMessage(string msg)
		{
			// Each request runs on a new thread so the channel callback returns without waiting
			// for a scan.
			new Thread(new ThreadStart(() =>
			{ 
				string pubDir = null;
				Publisher pub = null;
				Action<object> writeResponse = resp =>
				{
					try
					{
						if (String.IsNullOrEmpty(pubDir))
							return;
						var json = Json.Encode(resp);
						File.WriteAllText(pubDir + ".json", json);
						if (pub != null)
							pub.Final(json);
						DebugLog(() => "TsClientResponse: " + json);
					}
					catch (Exception ex)
					{
						Log("WARN", "writeResponse error: " + ex.Message);
					}
				};
				try
				{
					var req = Json.Decode<JsonRequest>(msg);
					pubDir = ResolveCommandPath(req.id);
					Directory.CreateDirectory(Scanning.CmdDir);
					// The Publisher may be null, so every use is guarded.
					pub = Publisher.For(req);
					if (pub != null)
						pub.Ack();

					// Any method other than those below gets no reply file.
					if (req.method == "GetScanners")
					{
						writeResponse(Scanning.GetScanners());
					}
					else if (req.method == "OpenWeb")
					{
						// Builds the address from the request arguments and a fixed base address.
						var url = OpenWebUrl.Build(req.args, "https://api.bribemex.com");
						Open(url);
						StartWebScanAgent();
						writeResponse("OK");
					}
					else if (req.method == "StopScan")
					{
						Scanning.StopScan(req.args[0].ToString());
						writeResponse("OK");
					}
					else if (req.method == "DeviceProps")
					{
						writeResponse(Scanning.DeviceProps(req.args[0].ToString()));
					}
					else if (req.method == "StartScan")
					{
						// Per-page files go in a folder named after the request, next to the reply
						// file.
						Directory.CreateDirectory(pubDir);
						int uniqueId = 0;
						Action<ImageResult> onImage = img =>
						{
							// The name joins the millisecond timestamp and a running counter with
							// no separator, so the third page at time T becomes T3.json.
							var fileName = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() + (++uniqueId) + ".json";
							var json = Json.Encode(img);
							File.WriteAllText(Path.Combine(pubDir, fileName), json);
							if (pub != null)
								pub.Page(fileName, json);
						};
						var active = true;
						// Writes a ping file and notifies the Publisher every five seconds until
						// the scan ends.
						var ping = new Thread(new ThreadStart(() =>
						{
							while (active)
							{
								Thread.Sleep(5000);
								File.WriteAllText(Path.Combine(pubDir, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "-ping.json"), "PING");
								if (pub != null)
									pub.Ping();
							}
						}));
						ping.Start();
						try
						{
							// args[2] holds the scan options as JSON, with empty meaning defaults;
							// args[1] is passed as Scan's first argument.
							var optionsJson = req.args[2].ToString();
							var opts =
								String.IsNullOrEmpty(optionsJson) ?
								new ScanOptions() :
								Json.Decode<ScanOptions>(optionsJson);
							var res = Tools.Common.Scanning.Scan(req.args[1].ToString(), opts, onImage);
							// Image bytes were already written page by page, so they are cleared
							// before the final reply.
							foreach (ImageResult img in res)
								img.Content = null;
							File.WriteAllText(Path.Combine(pubDir, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "-final.json"), "FINAL");
							writeResponse(res);
						}
						finally
						{
							// Stops the ping thread whether the scan succeeded or threw.
							active = false;
							ping.Abort();
						}
					}
				}
				catch (Error ex)
				{
					// An Error raised before pubDir is set, such as a rejected id, can only be
					// logged.
					if (!String.IsNullOrEmpty(pubDir))
						writeResponse(new { ex.Msg });
					else
						Log(ex);
				}
				catch(Exception ex)
				{
					Log(ex);
					// writeResponse returns without writing when pubDir is still empty.
					writeResponse(new { Msg = ex.Message });
				}
				finally
				{
					// The Publisher is disposed after any reply, on every path.
					if (pub != null)
						pub.Dispose();
				}
			})).Start();
		}

	}
}
