using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using BribeMex;
using Tools.Common;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Agent
{
    class Server
    {
        Thread WebThread;
        Thread UploadThread;
        /// <summary>
        /// Starts as a path relative to the working directory. RunScanCacheWorker switches it to a
        /// folder under the temp path when that folder can be created.
        /// </summary>
        String ScanCachePath = "scancache";
        /// <summary>
        /// Already absolute, so the Path.Combine in RunUploadWorker returns it unchanged.
        /// </summary>
        String UploadQueuePath = Path.Combine(Path.GetTempPath(), "dbxuploadqueue");
        Thread ScanCacheThread;
        BlockingCollection<UploadFile> UploadQueue = new BlockingCollection<UploadFile>();
        /// <summary>
        /// Seeded with the current UTC ticks, so sequence numbers keep rising after a restart and
        /// new queue files normally sort after older ones.
        /// </summary>
        long _uploadSeq = DateTime.UtcNow.Ticks;
        protected RpcHandler Handler;
        /// <summary>
        /// Holds one wake-up event per connection id that has an open "events" stream. Publish only
        /// buffers data for ids found here.
        /// </summary>
        ConcurrentDictionary<string, ManualResetEvent> Subscribers = new ConcurrentDictionary<string, ManualResetEvent>();
        /// <summary>
        /// Holds the responses waiting for each connection's event stream. The events loop drains
        /// them under a lock on this dictionary.
        /// </summary>
        ConcurrentDictionary<string, List<Response>> PublishData = new ConcurrentDictionary<string, List<Response>>();
        /// <summary>
        /// Maps cached file extensions to content types, ignoring letter case. Any other extension
        /// is served as application/octet-stream.
        /// </summary>
        Dictionary<string, string> mimeTypeMappings = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) {
            { ".bmp", "image/bmp" }
        };

        public void Start()
        {
            new Thread(() => {
                // download tesseract
                BribeMex.Util.InstallDep("tessdata/eng.traineddata", "tess.zip", ".\\");
            }).Start();

            Handler = new RpcHandler();
            // With Port 0, only the upload worker, the command listener, the optional publish
            // listener and session restore run. HostData and Publish stay unset on the handler.
            if (Program.Port > 0)
            {
                Handler.HostData = AddPath;
                Handler.Publish = Publish;

                ScanCacheThread = new Thread(RunScanCacheWorker);
                ScanCacheThread.Start();

                WebThread = new Thread(RunWeb);
                WebThread.SetApartmentState(ApartmentState.STA);
                WebThread.Start();
                Scanning.StartTwainProcess();
            }

            UploadThread = new Thread(RunUploadWorker);
            UploadThread.Start();
            RunCommandListener();
            if (Program.InTS)
                new Thread(RunPublishListener).Start();
            var session = Util.GetSessionConfig();
            if (session != null)
            {
                BribeMex.Util.TryFn(() => {
                    Handler.SetSession(
                        session.BaseUrl,
                        session.Token,
                        session.OrgId,
                        session.UserAgent,
                        true
                    );
                }, null, true);
            }
        }

        /// <summary>
        /// Aborts the web, upload and scan-cache threads when they exist. Program's handler calls
        /// this on a terminating exception.
        /// </summary>
        public void Stop()
        {
            if (WebThread != null)
                WebThread.Abort();

            if (UploadThread != null)
                UploadThread.Abort();

            if (ScanCacheThread != null)
                ScanCacheThread.Abort();
        }

        public void OpenWidget(string config, string title, decimal width, decimal height, string id = null)
        {
            Handler.OpenWidget(config, title, width, height, id);
        }

        /// <summary>
        /// Buffers a response for one connection and wakes its events loop. The response is dropped
        /// when that connection has no open stream.
        /// </summary>
        protected void Publish(string cid, Response resp)
        {
            if (Subscribers.TryGetValue(cid, out var subscriber))
            {
                lock (PublishData) {
                    if (!PublishData.ContainsKey(cid))
                        PublishData[cid] = new List<Response>();

                    PublishData[cid].Add(resp);
                }

                subscriber.Set();
            }
        }

        /// <summary>
        /// Sends to every subscriber in the snapshot taken under the lock. A stream opened
        /// afterwards does not get this response.
        /// </summary>
        public void Publish(Response resp)
        {
            KeyValuePair<string, ManualResetEvent>[] subscribers;
            lock (Subscribers)
                subscribers = Subscribers.ToArray();
            foreach (KeyValuePair<string, ManualResetEvent> entry in subscribers)
            {
                var cid = entry.Key;
                lock (PublishData) {
                    if (!PublishData.ContainsKey(cid))
                        PublishData[cid] = new List<Response>();

                    PublishData[cid].Add(resp);
                }

                entry.Value.Set();
            }
        }

        /// <summary>
        /// Wraps the data as a Response whose Broadcast names the channel. For example,
        /// PublishConsoleProgress(50) sends Broadcast "console" with Result { progress = 50 }.
        /// </summary>
        public void Publish(string broadcast, object data)
        {
            Publish(new Response
            {
                Result = data,
                Broadcast = broadcast
            });
        }

        public void PublishConsoleMessage(string message)
        {
            Publish("console", new { message });
        }

        public void PublishConsoleProgress(int progress)
        {
            Publish("console", new { progress });
        }

        public void PublishConsoleNotify(String type, string message)
        {
            Publish("console", new { type, message });
        }

        public void PublishConsolePing(string ping)
        {
            Publish("console", new { ping });
        }

        /// <summary>
        /// Started only when Program.InTS is set. Every second it forwards each JSON file's text to
        /// all widgets on "native-events" and then deletes the file.
        /// </summary>
        public void RunPublishListener()
        {
            string publishPath = Path.Combine(Util.CommandTSPath, "publish");
            Directory.CreateDirectory(publishPath);

            while (true)
            {
                string[] jsonFiles = Directory.GetFiles(publishPath, "*.json");
                if (jsonFiles.Length > 0)
                {
                    foreach (var jsonFile in jsonFiles)
                    {
                        WidgetCaller.BroadcastToAll("native-events", File.ReadAllText(jsonFile));
                        File.Delete(jsonFile);
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Watches Util.CommandPath for new "request-*.json" files. Each request goes to
        /// WidgetCaller.Rpc, and the result is written beside it as the matching "response-*.json".
        /// The method returns right after enabling the watcher.
        /// </summary>
        public void RunCommandListener()
        {
            WidgetCaller wc = new WidgetCaller();
            Action<object, FileSystemEventArgs> createdEvent = (object source, FileSystemEventArgs e) =>
            {
                // Up to 10 attempts 100 ms apart cover other errors, such as a file still being
                // written. An Error wrapped in the exception is answered at once without retrying.
                int retryCount = 10;
                while (true)
                {
                    try
                    {
                        if (File.Exists(e.FullPath))
                        {
                            string request = File.ReadAllText(e.FullPath);
                            File.WriteAllText(e.FullPath.Replace("request-", "response-"), wc.Rpc(request));

                            // Names end in "-<number>". After handling request number 5000, every
                            // request numbered 5000 or less is deleted, this one included. A
                            // response numbered N is deleted once a request numbered N + 60000 or
                            // higher is handled.
                            long timestart = long.Parse(Path.GetFileNameWithoutExtension(e.FullPath).Split('-').Last());
                            foreach (var item in Directory.GetFiles(Path.GetDirectoryName(e.FullPath), "*.json"))
                            {
                                string itemName = Path.GetFileNameWithoutExtension(item);
                                long seq = long.Parse(itemName.Split('-').Last());
                                if ((itemName.StartsWith("request-") && seq <= timestart) || (itemName.StartsWith("response-") && (seq + 60000) <= timestart))
                                    File.Delete(item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex.InnerException != null && ex.InnerException.GetType() == typeof(Error))
                        {
                            File.WriteAllText(e.FullPath.Replace("request-", "response-"), Json.Encode(new
                            {
                                Error = ((Error)ex.InnerException).Msg
                            }));
                        }
                        else
                        {
                            if ((--retryCount) > 0)
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            File.WriteAllText(e.FullPath.Replace("request-", "response-"), Json.Encode(new
                            {
                                Error = "Agent Error"
                            }));
                            Util.Log(ex);
                        }
                    }
                    break;
                }
            };
            Directory.CreateDirectory(Util.CommandPath);
            FileSystemWatcher fileWatcher = new FileSystemWatcher();
            fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            fileWatcher.IncludeSubdirectories = false;
            fileWatcher.Filter = "request-*.json";
            // Only Created events are handled, so a request file rewritten in place is not run
            // again.
            fileWatcher.Created += new FileSystemEventHandler(createdEvent.Invoke);
            fileWatcher.Path = Util.CommandPath;
            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Retries every second until the listener starts, then returns. Requests are then accepted
        /// through BeginGetContext callbacks, and each one runs on its own STA thread.
        /// </summary>
        protected void RunWeb()
        {
            while(true)
            {
                try
                {
                    HttpListener httpListener = new HttpListener();
                    string prefix = "http://127.0.0.1:" + Program.Port.ToString() + "/";
                    Util.AddAddress(prefix);
                    httpListener.Prefixes.Add(prefix);
                    httpListener.Start();

                    AsyncCallback onContext = null;
                    onContext = new AsyncCallback(ar =>
                    {
                        // let s spin up a new thread to handle this request
                        var requestThread = new Thread(() =>
                        {
                            try
                            {
                                var context = httpListener.EndGetContext(ar);
                                // Issues the next accept before processing, so a long-running
                                // request such as an events stream does not hold up new
                                // connections.
                                httpListener.BeginGetContext(onContext, null);

                                try
                                {
                                    Process(context); // process in the thread.
                                }
                                catch
                                {
                                    // Sets 500 and closes the stream, then rethrows so the outer
                                    // catch logs the exception.
                                    context.Response.StatusCode = 500;
                                    context.Response.OutputStream.Close();
                                    throw;
                                }
                            }
                            catch (Exception ex)
                            {
                                Util.Log(ex);
                            }
                        });
                        requestThread.SetApartmentState(ApartmentState.STA);   // apartment state needed for copy paste on a Model window
                        requestThread.Start();
                    });
                    httpListener.BeginGetContext(onContext, null);
                    return;
                }
                catch (Exception ex)
                {
                    Util.Log("WARN", "RunWeb Error: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Deletes the old relative scancache folder, then uses a folder under temp, falling back
        /// to the relative folder if that fails. Every hour it deletes files last written more than
        /// 60 minutes ago.
        /// </summary>
        protected void RunScanCacheWorker()
        {
            // drop scan cache at startup
            BribeMex.Util.TryFn(() => {
                if (Directory.Exists(ScanCachePath))
                    Directory.Delete(ScanCachePath, true);
            }, null);
            try {
                var tempPath = Path.Combine(Path.GetTempPath(), ScanCachePath);
                Directory.CreateDirectory(tempPath);
                ScanCachePath = tempPath;
            }
            catch
            {
                BribeMex.Util.TryFn(() => Directory.CreateDirectory(ScanCachePath), null);
            }
            while (true)
            {
                BribeMex.Util.TryFn(() => {
                    foreach (var file in Directory.GetFiles(ScanCachePath))
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        if (fileInfo.LastWriteTime < DateTime.Now.AddMinutes(-60))
                            fileInfo.Delete();
                    }
                }, "ScanCacheDelete");
                Thread.Sleep(1000 * 60 * 60);
            }
        }

        /// <summary>
        /// Handles queued uploads one at a time, forever. An upload that throws is tried up to 3
        /// times, sleeping 1 s and then 2 s between tries. A null result without an exception is
        /// not retried.
        /// </summary>
        protected void RunUploadWorker()
        {
            try
            {
                var tempPath = Path.Combine(Path.GetTempPath(), UploadQueuePath);
                if (!Directory.Exists(tempPath))
                    Directory.CreateDirectory(tempPath);

                UploadQueuePath = tempPath;
            }
            catch
            {
                BribeMex.Util.TryFn(() => Directory.CreateDirectory(UploadQueuePath), null);
            }

            // Size of the current batch, used for progress. It resets when Take leaves the queue
            // empty.
            var queueSize = 0;

            while (true)
            {
                try
                {
                    UploadFile uploadFile = UploadQueue.Take();
                    if (UploadQueue.Count == 0)
                        queueSize = 0;

                    BribeMex.API.Error lastError = null;

                    // procces next file
                    if (uploadFile != null)
                    {
                        int retryCount = 0;
                        while (true)
                        {
                            try
                            {
                                var startTime = DateTime.UtcNow;
                                var response = Util.UploadFile(Program.Client, uploadFile);
                                Tools.Common.Util.DebugLog(() => "Uploaded " + uploadFile.File.Name + " in " + (DateTime.UtcNow - startTime).TotalMilliseconds + " ms");
                                // On success the queue file and any "<BroadcastId>.json" backup
                                // are removed. The result and console progress go only to the
                                // uploading connection, if it has one.
                                if (response != null)
                                {
                                    // success, remove file
                                    var fullpath = QueueFilePath(uploadFile);
                                    if (File.Exists(fullpath)) { File.Delete(fullpath); }
                                    var backupPath = Path.Combine(UploadQueuePath, uploadFile.BroadcastId + ".json");
                                    if (File.Exists(backupPath)) { File.Delete(backupPath); }

                                    // skip if there isn't an cid
                                    if (!string.IsNullOrEmpty(uploadFile.ConnectionId))
                                    {
                                        Publish(
                                            uploadFile.ConnectionId,
                                            new Response
                                            {
                                                Broadcast = uploadFile.BroadcastId,
                                                Result = response
                                            }
                                        );

                                        // With 4 items left after Take, queueSize becomes 5 and
                                        // progress is (5-4)/5 = 20%. The next upload gives 40%,
                                        // and once Take empties the queue the value resets to 0,
                                        // which reports 100%.
                                        if (UploadQueue.Count > queueSize)
                                            queueSize = UploadQueue.Count + 1;

                                        PublishConsoleProgress(queueSize == 0 ? 100 : (int)(((float)(queueSize - UploadQueue.Count) / (float)queueSize) * 100));
                                    }
                                }
                                else if(Util.LastEx != null)
                                {
                                    lastError = Util.LastEx.Error;
                                    if (!string.IsNullOrEmpty(uploadFile.ConnectionId))
                                    {
                                        Publish(
                                            uploadFile.ConnectionId,
                                            new Response
                                            {
                                                Broadcast = uploadFile.BroadcastId,
                                                Error = Util.LastEx.Error
                                            }
                                        );
                                    }
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                if ((++retryCount) < 3)
                                {
                                    Thread.Sleep(retryCount * 1000);
                                    continue;
                                }
                                Util.Log(ex);
                                break;
                            }
                        }
                    }

                    // refill up with persisted backups if we're done with the queue, but don't refill if get get 401s
                    if (UploadQueue.Count == 0 && (lastError == null || lastError.message != "Unauthorized"))
                    {
                        foreach (var file in Directory.GetFiles(UploadQueuePath, "*.json").OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal))
                        {
                            UploadQueue.Add(Json.Decode<UploadFile>(File.ReadAllText(file)));
                        }
                    }
                }
                catch(Exception ex)
                {
                    Util.Log("WARN", "UploadWorker: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Handles one HTTP request, choosing the branch by the path without its leading slash. The
        /// output stream is closed at the end of every branch.
        /// </summary>
        protected void Process(HttpListenerContext context)
        {
            var url = context.Request.Url.AbsolutePath;
            var response = context.Response;
            var request = context.Request;
            var method = context.Request.HttpMethod;
            url = url.Substring(1); //strp the first slash

            // A web page (it sends an Origin) may call from the web app's origin only; before that is known, only to log in (SetSession).
            var origin = request.Headers["Origin"];
            var webApp = Program.Session != null ? Program.Session.BaseUrl : Properties.Settings.Default.TELVEROHost;
            var loggingIn = string.IsNullOrEmpty(webApp) && (method.Equals("OPTIONS") || url.Equals("rpc"));
            // GetLeftPart(UriPartial.Authority) keeps scheme, host and port, so the web app's path
            // does not affect the comparison. Requests without an Origin are always allowed.
            var allowed = origin == null || (!string.IsNullOrEmpty(webApp) && origin.Equals(new Uri(webApp).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase));
            // Requests without an Origin get "*". Allowed or logging-in requests get their own
            // Origin echoed back.
            if (allowed || loggingIn)
                response.AddHeader("Access-Control-Allow-Origin", origin ?? "*");
            if (!allowed && !loggingIn)
            {
                response.StatusCode = 403;
            }
            else if (method.Equals("OPTIONS"))
            {
                // CORS stuff. Always returns 200 OK
                response.AddHeader("Access-Control-Allow-Methods", "*");
                response.AddHeader("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");
                response.AddHeader("Access-Control-Allow-Private-Network", "true");
                response.AddHeader("Access-Control-Max-Age", "1728000");
                response.AddHeader("Content-Type", "text/plain; charset=utf-8");
                response.ContentLength64 = 0;
            }
            else
            {
                if (url.Equals("events"))
                {
                    response.StatusCode = 200;
                    response.ContentType = "text/event-stream";
                    response.ContentEncoding = Encoding.UTF8;

                    // Event ids start at 1 for each stream and rise by one per message. Only one
                    // stream may exist per cid, so a second one gets 500.
                    int lastEventId = 1;
                    string cid = context.Request.QueryString.Get("cid");
                    if (Subscribers.ContainsKey(cid))
                    {
                        context.Response.StatusCode = 500;
                    } else {
                        lock (Subscribers)
                        {
                            Subscribers[cid] = new ManualResetEvent(false);
                        }
                        // Each pass writes the buffered responses, or a single "PING" when none
                        // are waiting, then waits up to 30 seconds for Publish to signal. A failed
                        // write, for example when the client is gone, removes the subscriber and
                        // ends the stream.
                        while (true)
                        {
                            List<Response> data;
                            if (PublishData.ContainsKey(cid) && PublishData[cid].Count > 0)
                            {
                                lock (PublishData)
                                {
                                    data = new List<Response>(PublishData[cid]);
                                    PublishData[cid].Clear();
                                }
                            }
                            else
                            {
                                data = new List<Response>();
                                data.Add(new Response
                                {
                                    Broadcast = "PING"
                                });
                            }
                            try
                            {
                                data.ForEach(item =>
                                {
                                    // Sends an "id:<n>" line and a "data: <json>" line followed by
                                    // a blank line, the server-sent events message format.
                                    string msg = string.Format("id:{0}\ndata: {1}\n\n", lastEventId, Json.Encode(item));
                                    byte[] buffer = Encoding.UTF8.GetBytes(msg);
                                    response.OutputStream.Write(buffer, 0, buffer.Length);
                                    response.OutputStream.Flush();
                                    lastEventId++;
                                });
                            }
                            catch (Exception)
                            {
                                lock (Subscribers)
                                {
                                    Subscribers.TryRemove(cid, out _);
                                }
                                break;
                            }
                            Subscribers[cid].WaitOne(30000);
                            Subscribers[cid].Reset();
                        }
                    }
                }
                else if (url.Equals("rpc"))
                {
                    if (!context.Request.HttpMethod.Equals("POST"))
                    {
                        context.Response.StatusCode = 405;
                    }
                    else
                    {
                        string content;
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(request.InputStream, request.ContentEncoding))
                        {
                            content = sr.ReadToEnd();
                        }

                        // Finds the method by name among the handler's public methods and passes
                        // the args by position. A count or type mismatch makes Invoke throw, which
                        // becomes a 500.
                        var payload = Json.Decode<JsonRequest>(content);
                        // Get all public static methods 
                        MethodInfo rpcMethod = Handler.GetType().GetMethod(payload.method);
                        // A disallowed origin may call only SetSession, which is how a browser
                        // logs in before the web app is known.
                        if (!allowed && payload.method != "SetSession")
                        {
                            response.StatusCode = 403;
                        }
                        else if (rpcMethod != null)
                        {
                            try
                            {
                                var resp = new Response
                                {
                                    Id = payload.id,
                                    Result = rpcMethod.Invoke(Handler, payload.args)
                                };

                                // Writes a body only when the caller sent an id and the method
                                // returned non-null. Otherwise it answers 202 with no body.
                                if (payload.id != null && resp.Result != null)
                                {
                                    var responseString = Json.Encode(resp);
                                    byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                                    response.StatusCode = 200;
                                    response.ContentType = "application/json";
                                    response.ContentLength64 = buffer.Length;
                                    response.AddHeader("Date", DateTime.Now.ToString("r"));
                                    response.OutputStream.Write(buffer, 0, buffer.Length);
                                    response.OutputStream.Flush();
                                }
                                else
                                {
                                    response.StatusCode = 202; // (accepted) don't need to wait on result, just reply
                                }
                            }
                            catch (Exception ex)
                            {
                                // Invoke by reflection wraps the method's exceptions, so an Error
                                // found inside becomes a 400 with its message as JSON.
                                if (ex.InnerException != null && ex.InnerException.GetType() == typeof(Tools.Common.Error))
                                {
                                    var error = (Tools.Common.Error)ex.InnerException;
                                    var responseString = Json.Encode(new
                                    {
                                        message = error.Msg
                                    });
                                    byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                                    context.Response.StatusCode = 400;
                                    response.ContentType = "application/json";
                                    response.ContentLength64 = buffer.Length;
                                    response.OutputStream.Write(buffer, 0, buffer.Length);
                                }
                                else
                                {
                                    Util.Log(ex.InnerException != null ? ex.InnerException : ex);
                                    context.Response.StatusCode = 500;
                                }
                            }
                        }
                    }
                }
                else if (url.Equals("upload"))
                {
                    if (!context.Request.HttpMethod.Equals("POST"))
                    {
                        context.Response.StatusCode = 405;
                    }
                    else
                    {
                        // Parses the multipart body into a FileData and gives the upload a new
                        // BroadcastId, then persists and queues it. The id is returned as plain
                        // text so the caller can match the later events message carrying the same
                        // Broadcast.
                        try
                        {
                            var uploadFile = new UploadFile
                            {
                                ConnectionId = context.Request.QueryString.Get("cid"),
                                DocId = context.Request.QueryString.Get("docid"),
                                Scanner = context.Request.QueryString.Get("scanner"),
                                File = Util.GetFile(context.Request.ContentEncoding, Util.GetBoundary(context.Request.ContentType), context.Request.InputStream),
                                BroadcastId = Guid.NewGuid().ToString("N")
                            };

                            Enqueue(uploadFile);

                            byte[] buffer = Encoding.ASCII.GetBytes(uploadFile.BroadcastId);
                            response.StatusCode = 200;
                            response.ContentType = "text/plain";
                            response.ContentLength64 = buffer.Length;
                            response.AddHeader("Date", DateTime.Now.ToString("r"));
                            response.OutputStream.Write(buffer, 0, buffer.Length);
                            response.OutputStream.Flush();
                        }
                        catch (Exception ex)
                        {
                            // Exceptions whose message contains this text still return 500 but are
                            // not logged.
                            if (!ex.Message.Contains("Non-negative number required.")) {
                                Util.Log(ex);
                            }
                            context.Response.StatusCode = 500;
                        }
                    }
                }
                else if (Util.ResolveInside(ScanCachePath, url) is string cached && File.Exists(cached))
                {
                    try
                    {
                        byte[] buffer = File.ReadAllBytes(cached);
                        response.StatusCode = 200;

                        response.ContentType = mimeTypeMappings.TryGetValue(Path.GetExtension(url), out string mimeType) ? mimeType : "application/octet-stream";
                        response.ContentLength64 = buffer.Length;
                        response.AddHeader("Cache-Control", "max-age=86400");
                        response.OutputStream.Write(buffer, 0, buffer.Length);
                    }
                    catch (Exception ex)
                    {
                        Util.Log(ex);
                        response.StatusCode = 500;
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Writes scan data under the given key into the scan cache. From there the HTTP handler
        /// serves it and the cache worker deletes it after an hour.
        /// </summary>
        protected void AddPath(string key, byte[] value)
        {
            File.WriteAllBytes(Path.Combine(ScanCachePath, key), value);
        }

        /// <summary>
        /// Fills in a BroadcastId and a sequence number when they are missing, and Interlocked
        /// keeps numbers unique across request threads. The queue file is written before the
        /// in-memory add, so the worker always has a file to delete after success.
        /// </summary>
        public void Enqueue(UploadFile uploadFile)
        {
            if (string.IsNullOrEmpty(uploadFile.BroadcastId))
                uploadFile.BroadcastId = Guid.NewGuid().ToString("N");
            if (uploadFile.Seq == 0)
                uploadFile.Seq = Interlocked.Increment(ref _uploadSeq);

            if (!Directory.Exists(UploadQueuePath)) Directory.CreateDirectory(UploadQueuePath);
            File.WriteAllText(QueueFilePath(uploadFile), Json.Encode(uploadFile));
            UploadQueue.Add(uploadFile);
        }

        private String QueueFilePath(UploadFile uploadFile)
        {
            // For example, Seq 638000000000000000 and id abc give "0638000000000000000-abc.json".
            // The 19-digit padding makes ordinal name order match Seq order.
            return Path.Combine(UploadQueuePath, uploadFile.Seq.ToString("D19") + "-" + uploadFile.BroadcastId + ".json");
        }
    }
}
