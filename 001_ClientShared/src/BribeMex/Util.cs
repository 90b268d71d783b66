/*
 * Helpers for a desktop client: file type lookup, starting or installing a local agent program,
 * downloading and unpacking dependency archives, file logging, and exception-catching wrappers.
 * Talking to the agent happens either by JSON RPC on a loopback HTTP port or by starting its
 * executable with a Base64 payload argument. Many network and file steps run inside TryFn, which
 * logs a failure and returns the default value instead of throwing. ResellerCode and LogPath are
 * process-wide settings read by later calls, so they take effect only for calls made after they
 * are set. Command-line and config-file parsing into string dictionaries close the file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Security.Cryptography;

namespace BribeMex
{
    public static class Util
    {
        /// <summary>
        /// Keys are lower case with a leading dot, matching what GetContentType builds, so
        /// extensions like .jpeg or .tiff that are not listed get null.
        /// </summary>
        public static Dictionary<string, string> SupportedTypes = new Dictionary<string, string>()
        {
            {".pdf", "application/pdf"},
            {".png", "image/png"},
            {".jpg", "image/jpeg"},
            {".tif", "image/tiff"}
        };

        /// <summary>
        /// Example: "Scan.PDF" gives "application/pdf", and an unlisted extension gives null. A
        /// null path throws inside TryFn, which logs it and returns null.
        /// </summary>
        public static string GetContentType(string path)
        {
            return Util.TryFn(() =>
            {
                var ext = System.IO.Path.GetExtension(path).ToLower();
                if (Util.SupportedTypes.ContainsKey(ext)) return Util.SupportedTypes[ext];
                
                return null;
            }, null);
        }

        /// <summary>
        /// Looks for the agent executable by reseller code in the current directory. If it is
        /// missing, the method downloads the installer manifest to the temp folder and starts that
        /// instead. Otherwise it starts the agent only when no process of that name is running. A
        /// failed download throws to the caller, as this method does not use TryFn.
        /// </summary>
        public static void RunAgent()
        {
            var exe = ResellerCode + "Agent.exe";

            if (!File.Exists(exe))
            {
                var app = Path.Combine(Path.GetTempPath(), ResellerCode + "Agent.application");
                Util.DownloadFile("https://public.bribemex.example/agent" +  (Util.IsBeta() ? "-beta" : "") + "/" + ResellerCode + "Agent.application", app, 5);
                Process.Start(app);
                return;
            }

            if (!Util.IsAgentRunning())
            {
                Process.Start(exe);
            }
        }

        public static bool IsAgentRunning()
        {
            // Uses the process name without the .exe extension, which is the form
            // GetProcessesByName matches.
            return Process.GetProcessesByName(ResellerCode + "Agent").Length > 0;
        }

        public static void InstallDependencies()
        {
            // Both archives unpack into the current directory, and the marker files are checked by
            // relative path, so these steps resolve against whatever SetWorkingDir last set.
            Util.InstallDep("libcef.dll", "cef.zip", @".\");
            Util.InstallDep("tessdata/eng.traineddata", "tess.zip", @".\");
        }

        public static void SetWorkingDir(string path)
        {
            Directory.SetCurrentDirectory(path);
        }

        public static bool IsBeta()
        {
            // Returns false, so the download URLs built from it never gain the -beta suffix.
            return false;
        }

        /// <summary>
        /// Does nothing when the dep file already exists. Otherwise the zip is downloaded under its
        /// own name, unpacked with overwrite and then deleted. Any failure is logged by TryFn and
        /// leaves dep missing, so the next call tries again.
        /// </summary>
        public static void InstallDep(string dep, string zip, string dir = @".\")
        {
            Util.TryFn(() =>
            {
                if (!File.Exists(dep))
                {
                    Util.DownloadFile("https://public.bribemex.example/lib" + (Util.IsBeta() ? "-beta" : "") + "/" + zip, zip, 5);
                    if (File.Exists(zip))
                    {
                        Util.ExtractToDirectory(zip, dir, true);
                        File.Delete(zip);
                    }
                }
            });
        }

        /// <summary>
        /// When null or empty, Log drops every line instead of writing a file.
        /// </summary>
        private static string LogPath = null;
        private static string ResellerCode = "TELVERO";

        public static void SetLogPath(string path)
        {
            LogPath = path;
        }

        public static void SetResellerCode(string code)
        {
            ResellerCode = code;
        }

        public static void Log(string type, string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            // Example: Log("warn", "x") writes the local time as yyyy-MM-dd HH:mm:ss, then WARN,
            // then x, ending with CRLF. Empty text is dropped before the path is even checked.
            string log_text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + type.ToUpper() + " " + text;
            if (!string.IsNullOrEmpty(LogPath))
            {
                File.AppendAllText(LogPath, log_text + "\r\n");
            }
        }

        public static void Log(System.Exception e)
        {
            // A null exception is ignored; otherwise the full ToString, including the stack trace,
            // is logged at ERROR.
            if (e == null) return;

            Util.Log("ERROR", e.ToString());
        }

        public static void TryFn(Action fn, string message = null, bool inThread = false, string level = "ERROR")
        {
            // Wraps the action as a function that returns null, so both overloads share one
            // catch-and-log path.
            Util.TryFn(() =>
            {
                fn();
                return (object)null;
            }, message, inThread, level);
        }

        /// <summary>
        /// Runs fn and returns its result, or default(T) after logging if it throws. With a
        /// message, the log line is that message plus the exception message. Without one, a level
        /// other than ERROR logs only the exception message, while ERROR logs the full exception
        /// text.
        /// </summary>
        public static T TryFn<T>(Func<T> fn, string message = null, bool inThread = false, string level = "ERROR")
        {
            T ret = default(T);

            if (inThread)
            {
                // With inThread, fn runs on the thread pool and default(T) comes back at once, so
                // the caller never sees fn's result.
                Task.Run(() => { Util.TryFn<T>(fn, message, false); });
                return ret;
            }

            try
            {
                return fn();
            }
            catch (System.Exception e)
            {
                Util.TryFn(() =>
                {
                    if (!string.IsNullOrEmpty(message))
                    {
                        Util.Log(level, message + ": " + e.Message);
                    }
                    else if (level != "ERROR")
                    {
                        Util.Log(level, e.Message);
                    }
                    else
                    {
                        Util.Log(e);
                    }
                });
            }

            return ret;
        }

        public static void DownloadFile(string url, string filename, int timeoutMins = 5)
        {
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
            // Minutes become milliseconds, so 5 gives 300000. Timeout bounds getting the response,
            // not the stream copy that follows.
            req.Timeout = (timeoutMins * 60 * 1000);
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            using (FileStream fileStream = File.Create(filename))
            {
                // File.Create truncates any existing file of that name before the body is copied
                // in.
                response.GetResponseStream().CopyTo(fileStream);
            }
        }

        public static string ReadFromUrl(string url, int timeoutMins = 5)
        {
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
            req.Timeout = (timeoutMins * 60 * 1000);

            using (Stream responseBody = ((HttpWebResponse)req.GetResponse()).GetResponseStream())
            {
                // The body is always read as UTF-8, whatever charset the response declares.
                return new StreamReader(responseBody, Encoding.UTF8).ReadToEnd();
            }
        }

        public static void ExtractToDirectory(string zipPath, string dest, bool overwrite)
        {
            // Without overwrite, the framework extraction is used, which throws if a target file
            // exists. With overwrite, each entry's folder is created as needed, and directory
            // entries are skipped because their Name is empty.
            using (FileStream fileStream = File.OpenRead(zipPath))
            {
                using (ZipArchive archive = new ZipArchive(fileStream))
                {
                    if (!overwrite)
                    {
                        archive.ExtractToDirectory(dest);
                    }
                    else
                    {
                        foreach (ZipArchiveEntry file in archive.Entries)
                        {
                            string completeFileName = Path.Combine(dest, file.FullName);
                            string directory = Path.GetDirectoryName(completeFileName);

                            if (!Directory.Exists(directory))
                                Directory.CreateDirectory(directory);

                            if (file.Name != "")
                                file.ExtractToFile(completeFileName, true);
                        }
                    }
                }
            }
        }

        public static void SetAuthToken(string orgUrl, string token, long orgId)
        {
            // The org id travels as text twice, alone and inside a label; for example, 42 gives
            // "42" and "Client OrgId 42". The reply is discarded, and failures are only logged by
            // AgentRPC.
            Util.AgentRPC("SetSession", new object[] { orgUrl, token, orgId.ToString(), "Client OrgId " + orgId.ToString(), false }, 60000);
        }

        public static void SetAuthToken(string exePath, string orgUrl, string token, long orgId)
        {
            // Sends the same SetSession request by starting the given executable with a Base64
            // payload argument instead of over HTTP. A failure to start throws, since there is no
            // TryFn here.
            JsonRequest req = new JsonRequest()
            {
                method = "SetSession",
                args = new object[] { orgUrl, token, orgId.ToString(), "Client OrgId " + orgId.ToString(), false }
            };

            Process.Start(exePath, "--payload=\"" + req.ToPayloadString() + "\"");
        }

        /// <summary>
        /// Loopback address and port that AgentRPC posts to, at the /rpc path.
        /// </summary>
        static string AgentUrl = "http://127.0.0.1:14588";

        public static void OpenWidget(string config, string title = null, double width = 1200, double height = 800, string widgetId = null)
        {
            // Runs on a background task, so this returns at once, and any result or error only
            // reaches the log.
            Util.TryFn(() =>
            {
                Util.AgentRPC("OpenWidget", new object[] { config, title, width, height, widgetId }, 60000);
            }, null, true);
        }

        public static void OpenWidget(string exePath, string config, string title = null, double width = 1200, double height = 800, string widgetId = null)
        {
            // Same widget request, delivered by starting the executable with a payload argument,
            // also on a background task with errors only logged.
            Util.TryFn(() =>
            {
                JsonRequest req = new JsonRequest()
                {
                    method = "OpenWidget",
                    args = new object[] { config, title, width, height, widgetId }
                };

                Process.Start(exePath, "--payload=\"" + req.ToPayloadString() + "\"");
            }, null, true);
        }

        public static string HashMD5(string input)
        {
            // Produces an upper-case hex digest of the UTF-8 bytes, two digits per byte, so the
            // result is always 32 characters.
            using (MD5 md5Hash = MD5.Create())
            {
                byte[] data = md5Hash.ComputeHash(UTF8Encoding.UTF8.GetBytes(input));

                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append(data[i].ToString("X2"));
                }

                return sb.ToString();
            }
        }

        public static object AgentRPC(string method, object args, int timeout = 60000)
        {
            // Posts {method, args} as JSON and decodes the reply as a JsonResponse. It returns the
            // error object when one is set, otherwise result. An empty body or any exception gives
            // null, with the exception logged by TryFn.
            return Util.TryFn(() => 
            {
                HttpWebRequest request = WebRequest.Create(Util.AgentUrl + "/rpc") as HttpWebRequest;
                request.Timeout = timeout;

                if (request != null)
                {
                    request.Method = "POST";
                    // Sends the body right away instead of first waiting for a 100 Continue reply.
                    request.ServicePoint.Expect100Continue = false;
                    request.ContentType = "application/json";

                    using (var stream = new StreamWriter(request.GetRequestStream()))
                    {
                        stream.Write(Json.Encode(new { method = method, args = args }));
                    }
                }


                string responseString;
                using (var reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                    responseString = reader.ReadToEnd();
                if (string.IsNullOrEmpty(responseString)) return null;
                var jsonRes = Json.Decode<JsonResponse>(responseString);

                if (jsonRes.error != null) return jsonRes.error;
                return jsonRes.result;
            });
        }

        // Process command-line arguments
        public static Dictionary<string, string> ArgsToDictionary(string[] args)
        {
            // One argument can hold several -key or --key=value matches. A key without a value
            // maps to an empty string, and a repeated key joins its values with |. For example,
            // --tag=a --tag=b -v gives tag = "a|b" and v = "".
            var vars = new Dictionary<string, string>();

            foreach (string s in args)
            {
                foreach (Match match in Regex.Matches(s, @"--?(\w+)(?:=(.+))?"))
                {
                    var key = match.Groups[1].Value;
                    var val = match.Groups.Count > 1 ? match.Groups[2].Value : null;
                    vars[key] = vars.ContainsKey(key) ? vars[key] + "|" + val : val;
                }
            }

            return vars;
        }

        // Check if required args exist
        public static bool ReqArgs(Dictionary<string, string> vars, string[] keys)
        {
            // Checks every key instead of stopping at the first gap, printing one console line per
            // missing option. An empty keys array returns true.
            bool verified = true;

            foreach (var key in keys)
            {
                if (!vars.ContainsKey(key))
                {
                    Console.WriteLine("Missing option '" + key + "'");
                    verified = false;
                }
            }

            return verified;
        }

        // Process conf file
        public static Dictionary<string, string> LoadConfig(string filePath)
        {
            // A missing file gives an empty dictionary. Blank lines, lines starting with #, lines
            // without = and lines with an empty key are skipped. The split is at the first =, so
            // "url=a=b" maps url to "a=b", and a later duplicate key wins.
            var vars = new Dictionary<string, string>();

            if (!File.Exists(filePath)) return vars;

            foreach (string line in File.ReadAllLines(filePath))
            {
                var text = line.Trim();
                if (string.IsNullOrWhiteSpace(text) || text.StartsWith("#")) continue;

                int equals = text.IndexOf('=');
                if (equals == -1) continue;

                string key = text.Substring(0, equals).Trim();
                string value = text.Substring(equals + 1).Trim();
                if (string.IsNullOrEmpty(key)) continue;

                vars[key] = value;
            }

            return vars;
        }
    }
}
