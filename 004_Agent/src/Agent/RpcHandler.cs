using Tools.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

using CefSharp;

using BribeMex;

namespace Agent {
    /// <summary>
    /// Scanner and web calls are forwarded to the client when Program.InTS is set, otherwise they
    /// run locally.
    /// </summary>
    class RpcHandler {

        public Action<string, Response> Publish;
        public Action<string, byte[]> HostData;

        public RpcHandler() {
        }

        public List<Scanner> GetScanners() {
            var result = new List<Scanner>();
            if (Program.InTS) {
                result = Util.SendClientRequest<List<Scanner>>(new JsonRequest {
                    id = Guid.NewGuid().ToString(),
                    method = "GetScanners"
                });
            } else {
                result = Scanning.GetScanners();
            }
            return result;
        }

        public void StopScan(string deviceId) {
            if (Program.InTS) {
                Util.SendClientRequest<string>(new JsonRequest {
                    id = Guid.NewGuid().ToString(),
                    method = "StopScan",
                    args = new string[] { deviceId }
                });
            } else {
                Scanning.StopScan(deviceId);
            }
        }

        public object DeviceProps(string deviceId) {
            if (Program.InTS) {
                return Util.SendClientRequest<object>(new JsonRequest {
                    id = Guid.NewGuid().ToString(),
                    method = "DeviceProps",
                    args = new string[] { deviceId }
                });
            } else {
                return Scanning.DeviceProps(deviceId);
            }
        }

        public List<ImageResult> Scan(string cid, string deviceId, string barcodes, bool useB64) {
            return StartScan(cid, deviceId, BribeMex.Json.Encode(new ScanOptions {
                Barcodes = barcodes.Split(',').ToList(),
                UseBase64 = useB64
            }));
        }

        public List<ImageResult> StartScan(string cid, string deviceId, string options) {
            // Null or empty options mean default ScanOptions.
            var scanOptions = string.IsNullOrEmpty(options) ? new ScanOptions() : Json.Decode<ScanOptions>(options);
            Action<ImageResult> onImage = (ImageResult imageResult) => {
                var imageName = "Scan-" + imageResult.Key + ".jpg";
                var content = imageResult.Content;
                // Clears Content on the result object itself, so anything still holding
                // imageResult no longer carries the bytes; the local copy feeds HostData and the
                // data URL.
                imageResult.Content = null;
                // Program.Session must be set whenever Port is above 0, since LocalUrl is read
                // from it here.
                if (Program.Port > 0 && String.IsNullOrEmpty(imageResult.Url)) {
                    imageResult.Url = Program.Session.LocalUrl + "/" + imageName;
                }
                if (HostData != null && content != null) {
                    HostData(imageName, content);
                }
                if (Publish != null) {
                    var eventResult = new ImageResult {
                        Barcodes = imageResult.Barcodes,
                        Url = imageResult.Url,
                        Text = imageResult.Text,
                        StdDev = imageResult.StdDev,
                        FileID = imageResult.FileID,
                        Token = imageResult.Token
                    };
                    if (scanOptions.UseBase64 || scanOptions.DirectUpload) {
                        // Only a result with FileID 0 and bytes present is inlined; otherwise the
                        // event keeps the URL set above.
                        if (imageResult.FileID == 0 && content != null) {
                            eventResult.Url = "data:image/jpeg;base64," + Convert.ToBase64String(content);
                        }
                    }
                    // Both the publish key and the Id are the caller's cid, so every image of one
                    // scan shares it.
                    Publish(cid, new Response { Id = cid, Result = eventResult, Broadcast = "scan" });
                }
            };

            var scanResult = new List<ImageResult>();

            if (Program.InTS) {
                if (Program.Session != null) {
                    scanOptions.BaseUrl = Program.Session.BaseUrl;
                    scanOptions.OrgId = Program.Session.OrgId;
                }
                scanResult = Util.SendClientRequest<List<ImageResult>>(new JsonRequest {
                    id = Guid.NewGuid().ToString(),
                    method = "StartScan",
                    args = new string[] { cid, deviceId, BribeMex.Json.Encode(scanOptions) }
                }, (string d) => { onImage(Json.Decode<ImageResult>(d)); });
            } else {
                scanResult = Scanning.Scan(deviceId, scanOptions, onImage);
            }
            return scanResult;
        }

        public bool SetSession(string baseUrl, string token, string orgId, string userAgent, bool remember) {
            try {
                var session = Util.GetSessionConfig();
                // A stored session wins unless remember is set, and then true is returned without
                // checking the new credentials.
                if (session != null && !remember) {
                    return true;
                }
                session = new Session() {
                    BaseUrl = String.IsNullOrEmpty(baseUrl) ? "https://api.service.example" : baseUrl,
                    LocalUrl = Program.Port > 0 ? "http://127.0.0.1:" + Program.Port : null,
                    Token = token,
                    OrgId = orgId,
                    UserAgent = userAgent
                };
                var client = Util.ClientFromSession(session);
                // A rejected token throws here before any global is assigned, so the previous
                // session stays active. Only BribeMex.API.Exception is turned into false; other
                // exceptions reach the caller.
                var user = client.CurrentUser();
                Program.Ctrl.SetLogged(user.name, user.email);
                Program.Ctrl.SetDashboardMenuVisible(true);
                Program.Session = session;
                Program.Client = client;
                if (Program.InTS) {
                    // Start is idempotent, so repeated logins share one events thread.
                    TSEvents.Start();
                }
                Tools.Common.Util.BaseUrl = session.BaseUrl;
                Tools.Common.Util.OrgId = session.OrgId;
                Properties.Settings.Default["TELVEROHost"] = session.BaseUrl;
                if (remember) {
                    // The host is always saved, the session only when remember is set.
                    Properties.Settings.Default["Session"] = BribeMex.Json.Encode(session);
                }
                Properties.Settings.Default.Save();
                Util.RunWatchInterval();
                return true;
            } catch (BribeMex.API.Exception ex) {
                Util.Log("WARN", ex.ToString());
                return false;
            }
        }

        public void ImportCSV(string path) {
            new Importer(Program.Session, path).Start();
        }

        public Dictionary<string, ImportJob> ListImportJobs() {
            return Importer.GetJobs();
        }

        public void DeleteImportJob(string jobId) {
            Importer.DeleteJob(jobId);
        }

        public void SetUserConfig(string key, string value) {
            Properties.Settings.Default[key] = value;
            Properties.Settings.Default.Save();
            Util.NeedConfUpdate = true;
            if (key == "Config") {
                Util.UpdateWatcher();
            }
        }

        public Dictionary<string, string> GetUserConfig(string key) {
            var conf = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(key)) {
                // An unknown key throws, and so does a setting whose value is null.
                conf[key] = Properties.Settings.Default[key].ToString();
            } else {
                foreach (System.Configuration.SettingsPropertyValue val in Properties.Settings.Default.PropertyValues) {
                    conf[val.Name] = val.PropertyValue.ToString();
                }
            }
            return conf;
        }

        public List<Dictionary<string, string>> ListDir(string path) {
            if ("%HOME%".Equals(path)) {
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            var result = new List<Dictionary<string, string>>();
            // A null or empty path lists the drive roots as folders.
            if (String.IsNullOrEmpty(path)) {
                foreach (var drv in DriveInfo.GetDrives()) {
                    result.Add(new Dictionary<string, string> { { "name", drv.Name }, { "path", drv.RootDirectory.Name }, { "type", "folder" } });
                }
            } else {
                try {
                    foreach (var dir in Directory.GetDirectories(path)) {
                        try {
                            // do not list, error if no access
                            Directory.EnumerateFileSystemEntries(dir).Any(); // GetAccessControl: Windows only
                            result.Add(new Dictionary<string, string> { { "name", Path.GetFileName(dir) }, { "path", dir }, { "type", "folder" } });
                        } catch (System.Exception) { }
                    }
                    foreach (var f in Directory.GetFiles(path)) {
                        result.Add(new Dictionary<string, string> { { "name", Path.GetFileName(f) }, { "path", f }, { "type", "file" } });
                    }
                } catch (System.Exception) { }
            }
            return result;
        }

        public void UploadDocument(string docId, string path, string replace, string doNotDelete) {
            var contentType = BribeMex.Util.GetContentType(path);
            // Unsupported types throw before the file is read or deleted.
            if (contentType == null) {
                throw new System.Exception("Unsupported document type");
            }
            Tools.Common.Util.DebugLog(() => "Path: " + path + " -> replace: " + replace);
            var uploadFile = new UploadFile {
                DocId = docId,
                Replace = replace == "True",
                File = new FileData {
                    Name = Path.GetFileName(path),
                    Content = File.ReadAllBytes(path),
                    ContentType = contentType
                }
            };
            Program.Server.Enqueue(uploadFile);
            if (doNotDelete != "True") {
                // The bytes were read into memory before enqueueing, so the upload does not need
                // the file after this.
                File.Delete(path);
            }
        }

        #region widgets

        public void InitWidget() {
            InitCef();
        }

        void InitCef() {
            // Cef can be initialized once per process; later calls skip all of this.
            if (Cef.IsInitialized != true) {
                var cefSettings = new CefSharp.Wpf.CefSettings();
                cefSettings.CachePath = Path.Combine(Path.GetTempPath(), "dbxcefcache");
                // Avoids requests to download every CSS and JS library from internet: makes the widget look wrong
                cefSettings.CefCommandLineArgs.Add("disable-web-security", "true");
                // Stop error dialogs window
                cefSettings.CefCommandLineArgs.Add("noerrdialogs", "1");
                // To avoid VS logging spam http://www.magpcss.org/ceforum/viewtopic.php?f=6&t=14502
                cefSettings.CefCommandLineArgs.Add("disable-features", "ProcessorMetrics");

                BribeMex.Util.TryFn(() => {
                    var cfg = BribeMex.Util.LoadConfig(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cefconfig.txt"));
                    // The name must match a LogSeverity member or Enum.Parse throws. Logging is
                    // off by default.
                    cefSettings.LogSeverity = cfg.ContainsKey("LOG_LEVEL") ? (LogSeverity)Enum.Parse(typeof(LogSeverity), cfg["LOG_LEVEL"]) : LogSeverity.Disable;
                    // LogFile is chosen before CACHE_PATH is applied, so without LOG_PATH the log
                    // stays in the default cache folder even when CACHE_PATH moves the cache.
                    cefSettings.LogFile = cfg.ContainsKey("LOG_PATH") ? Path.GetFullPath(cfg["LOG_PATH"]) : Path.Combine(cefSettings.CachePath, "cefsharp.log");
                    if (cfg.ContainsKey("CACHE_PATH")) {
                        cefSettings.CachePath = Path.GetFullPath(cfg["CACHE_PATH"]);
                    }
                    if (cfg.ContainsKey("REMOTE_PORT")) {
                        cefSettings.RemoteDebuggingPort = Int32.Parse(cfg["REMOTE_PORT"]);
                    }
                    if (cfg.ContainsKey("ARGS")) {
                        // ARGS has the form "name:value;name:value". Entries without a colon are
                        // skipped, and "a:b:c" adds only a=b.
                        foreach (var v in cfg["ARGS"].Split(';')) {
                            if (v.Contains(":")) {
                                var e = v.Split(':');
                                cefSettings.CefCommandLineArgs.Add(e[0], e[1]);
                            }
                        }
                    }
                    Tools.Common.Util.DebugLog(() => "CefCachePath: " + cefSettings.CachePath + "\nCefLogPath: " + cefSettings.LogFile + "\nCefLogLevel: "
                            + cefSettings.LogSeverity + "\nRemoteLogPort: " + cefSettings.RemoteDebuggingPort);
                    if (!Directory.Exists(cefSettings.CachePath)) {
                        Directory.CreateDirectory(cefSettings.CachePath);
                        Tools.Common.Util.DebugLog(() => "Created: " + cefSettings.CachePath);
                    }
                });

                // This is set after the config block so the root cache follows a CACHE_PATH
                // override.
                cefSettings.RootCachePath = cefSettings.CachePath;

                if (!Cef.Initialize(cefSettings, true)) {
                    throw new System.Exception("Failed to initialize cefsharp");
                }
            }
        }

        public void OpenWidget(string config, string title, decimal width, decimal height, string id = null) {
            InitWidget();
            if (Program.Session != null) {
                new WidgetCaller().OpenNew(config, title, (Double)width, (Double)height, id);
            } else {
                Util.Log("WARN", "No active session");
            }
        }
        public void OpenWeb() {
            if (Program.InTS) {
                if (Program.Session != null) {
                    Util.SendClientRequest<string>(new JsonRequest {
                        id = Guid.NewGuid().ToString(),
                        method = "OpenWeb",
                        args = new string[] { Program.Session.OrgId, Program.Session.Token }
                    });
                }
            } else {
                Util.OpenWeb();
            }
        }
        #endregion

        public BribeMex.API.Document TestClient(decimal docId) {
            // Needs an active session whose OrgId parses as a long.
            var client = new BribeMex.Client(Program.Session.BaseUrl, Convert.ToInt64(Program.Session.OrgId), Program.Session.Token);
            return client.GetDocument((long)docId);

        }
    }
}
