/*
 * Wraps an HTTP JSON API behind typed calls. Every API call goes through Request, which builds the
 * URL under "/api/", adds org and authorization headers, sends an optional JSON body and decodes
 * the reply into the requested type. It retries network failures and 500/502 replies with short
 * growing pauses, and raises API.Exception for other error replies. UploadFile is a three-step
 * flow: it asks the API for an upload target, PUTs the bytes there with PutFile, then registers
 * the file. GetOrCreateFolder walks a path one segment at a time, creating missing folders.
 */
using BribeMex.API;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace BribeMex {
	public class Client {
		public static bool IsTLS12;
		/// <summary>
		/// Runs once per process before first use. It asks for TLS 1.2 plus 1.3 and falls back to
		/// 1.2 alone if the runtime rejects that combination; IsTLS12 ends up true on both paths.
		/// </summary>
		static Client() {
			try {
				ServicePointManager.SecurityProtocol =
				   SecurityProtocolType.Tls12 |
				   SecurityProtocolType.Tls13;
			} catch (NotSupportedException) {
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			}
			IsTLS12 = true;
		}

		public string APIUrl = "https://api.bribemex.example";
		public long OrgId;
		public string Token;
		public string UserAgent = "TELVERO .NetClient v1.0";
		/// <summary>
		/// Extra tries after the first attempt, so 3 allows up to 4 requests per call.
		/// </summary>
		public int MaxRetry = 3;

		public Client(string apiUrl, long orgId, string token) {
			this.APIUrl = apiUrl;
			this.OrgId = orgId;
			this.Token = token;
		}

		/// <summary>
		/// Keeps the default APIUrl and leaves OrgId at 0, so no org header is sent until OrgId is
		/// set.
		/// </summary>
		public Client(string clientId, string token) {
			this.Token = token;
			this.UserAgent = clientId;
		}
		public Client() {
		}

		/// <summary>
		/// Sends the request and returns the decoded body, or default(T) for an empty body. Network
		/// errors with no response and 500/502 replies share one failure counter. Attempt n sleeps
		/// n times 50 to 99 ms, so the third retry waits 150 to 297 ms. When retries run out, a
		/// network error rethrows the WebException, while an HTTP error throws the API.Exception
		/// built from its body.
		/// </summary>
		public T Request<T>(string method, string path, dynamic data = null) {
			var failedAttempts = 0;
			Random random = new Random();
			API.Exception error = null;
			while (true) {

				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(this.APIUrl + "/api/" + path);
				httpWebRequest.ContentType = "application/json";
				httpWebRequest.Method = method;
				// The org header is sent only for positive ids.
				if (OrgId > 0) {
					httpWebRequest.Headers.Add("X-Org-ID: " + this.OrgId);
				}
				if (!string.IsNullOrEmpty(Token)) {
					httpWebRequest.Headers.Add("Authorization: " + Token);
				}
				if (!string.IsNullOrEmpty(UserAgent)) {
					httpWebRequest.UserAgent = UserAgent;
				}
				// The JSON body must be written before GetResponse is called.
				if (data != null) {
					using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream())) {
						streamWriter.Write(Json.Encode((object)data));
					}
				}

				error = null;
				try {
					using (WebResponse httpResponse = httpWebRequest.GetResponse()) {
						using (var streamReader = new StreamReader(httpResponse.GetResponseStream())) {
							var result = streamReader.ReadToEnd();
							if (string.IsNullOrEmpty(result)) {
								return default(T);
							}
							var obj = result.Length > 0 ? Json.Decode<T>(result) : Activator.CreateInstance(typeof(T));
							// API.Base results are given the HTTP status and a reference to this
							// client.
							if (obj is API.Base) {
								API.Base b = (API.Base)obj;
								b.SetStatusCode(((HttpWebResponse)httpResponse).StatusCode);
								b.SetClient(this);
							}
							return (T)obj;
						}
					}
				} catch (WebException webEx) {
					// No response means nothing reached the server's HTTP layer, so there is no
					// body to parse.
					if (webEx.Response == null) {	// lowlevel network error -  dns name, connection closed/reset/etc
						if(++failedAttempts <= this.MaxRetry) {
							Thread.Sleep(failedAttempts * random.Next(50, 100));
							continue;
						}
						throw;
					}
					using (var webResponse = webEx.Response) {
						if (webResponse == null) {
							throw webEx;
						}
						HttpWebResponse httpResponse = (HttpWebResponse)webResponse;
						using (var stream = webResponse.GetResponseStream()) {
							using (var streamReader = new StreamReader(stream)) {
								string text = streamReader.ReadToEnd();
								try {
									// If the body is not a JSON error object, the raw text becomes
									// the message under type "unknown".
									error = new API.Exception(httpResponse.StatusCode, Json.Decode<API.Error>(text));
								}
								catch (System.Exception) {
									error = new API.Exception(httpResponse.StatusCode, new Error() { type = "unknown", message = text });
								}
							}
						}
						failedAttempts++;
						if (httpResponse.StatusCode == HttpStatusCode.InternalServerError || httpResponse.StatusCode == HttpStatusCode.BadGateway) {
							if (failedAttempts <= this.MaxRetry) {
								Thread.Sleep(failedAttempts * random.Next(50, 100));
								continue;
							}
						}
					}
					// Reached for error statuses other than 500/502, or once retries run out; the
					// stored error is thrown below.
					break;
				}
			}
			if (error != null) {
				throw error;
			}
			return default(T);
		}

		/// <summary>
		/// Returns true or throws. A successful call overwrites Token and OrgId, so later requests
		/// use the new 24-hour token and org header.
		/// </summary>
		public bool InitResellerToken(string resellerCode, string orgCode, string userCode, string password) {

			var auth = this.Request<AuthReseller>("POST", "resellerauth", new {
				code = resellerCode,
				org = orgCode,
				user = userCode,
				password,
				device = this.UserAgent,
				hours = 24
			});
			this.Token = auth.token;
			this.OrgId = auth.org;

			return true;
		}

		/// <summary>
		/// Uploads raw bytes to an external URL, with no API headers. It retries up to 5 times on
		/// no response, 408, 429, 500, 502, 503 or 504. Retry n sleeps 2^n × 500 ms plus 0 to 499
		/// ms, so retry 1 waits 1000 to 1499 ms and retry 5 waits 16000 to 16499 ms. After that,
		/// the server's body becomes the error message.
		/// </summary>
		public void PutFile(string url, string contentType, byte[] content) {
			var retriesMax = 5;
			var retriesAttempt = 0;
			Random random = new Random();
			while (true) {
				WebRequest request = WebRequest.Create(url);
				request.ContentType = contentType;
				request.ContentLength = content.Length;
				request.Method = "PUT";
				// Thirty minutes, in milliseconds.
				request.Timeout = 30 * 60 * 1000;
				// Azure blob storage needs the blob type header on a PUT.
				if (url.Contains("blob.core.windows.net")) {
					request.Headers.Add("x-ms-blob-type", "BlockBlob");
				}
				try {
					using (var requestStream = request.GetRequestStream()) {
						requestStream.Write(content, 0, content.Length);
					}
					using (request.GetResponse()) {
					}
				} catch (WebException ex)
				{
					var response = ex.Response as HttpWebResponse;
					if (response == null || response.StatusCode == HttpStatusCode.RequestTimeout || response.StatusCode == (HttpStatusCode)429 || response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.BadGateway || response.StatusCode  == HttpStatusCode.ServiceUnavailable || response.StatusCode == HttpStatusCode.GatewayTimeout) {
						if (++retriesAttempt<=retriesMax) {
							response?.Close();
							Thread.Sleep((int)(Math.Pow(2, retriesAttempt) * 500) + random.Next(0, 500));
							continue;
						}
					}
					API.Error err = new API.Error() { type = "upload_failed", message = ex.Message };
					if (response != null) {
						using (var streamReader = new StreamReader(response.GetResponseStream())) {
							err.message = streamReader.ReadToEnd();
						}
						throw new API.Exception(response.StatusCode, err);
					} else {
						// With no HTTP response there is no status code, so RequestTimeout is
						// reported.
						throw new API.Exception(HttpStatusCode.RequestTimeout, err);
					}
				}
				break;
			}
			
		}

		/// <summary>
		/// The first POST returns the upload url and a path. The second POST registers the file
		/// under that path with the metadata given here.
		/// </summary>
		public API.File UploadFile(string name, string contentType, byte[] content, long docId = 0, string scanner = null, int pages = 0, bool replace = false) {
			API.File upFile = this.Request<API.File>("POST", "files", new { contentType});

			if (pages == 0 && contentType == "application/pdf")
			{
				try {
					// Counts "/Type /Page" entries. A following "s" is excluded, which skips
					// "/Pages" tree nodes. If counting fails, pages stays 0.
					System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("/Type\\s*/Page[^s]");
					pages = regex.Matches(System.Text.Encoding.UTF8.GetString(content)).Count;
				}
				catch (System.Exception) { }
			}
			var startTime = DateTime.UtcNow;
			this.PutFile(upFile.url, contentType, content);
			// Upload speed is derived from the byte count and the wall-clock time the PUT took.
			TELVEROUtil.Telemetry.Track(this.OrgId, "upload_speed", TELVEROUtil.Telemetry.UploadSpeed(content.Length, startTime, DateTime.UtcNow));
			return this.Request<API.File>("POST", "files", new API.File() {
				name = name,
				content_type = contentType,
				document = docId,
				scanner = scanner,
				path = upFile.path,
				pages = pages,
				replace = replace
			});

		}
		public API.User CurrentUser() {
			return this.Request<User>("GET", "me", null);
		}
		public API.Document GetDocument(long id) {
			return this.Request<Document>("GET", "documents/" + id, null);
		}
		public void DeleteDocument(long id) {
			this.Request<Document>("DELETE", "documents/" + id, null);
		}
		public API.Document CreateDocument(Document doc) {
			return this.Request<Document>("POST", "documents", doc);
		}
		public API.List<Document> GetDocuments(ListRequest req = null) {
			// With a null req the path ends in a bare "?", because concatenating null adds
			// nothing.
			return this.Request<List<Document>>("GET", "documents?"+req?.ToQuery(), null);
		}

		public API.List<DocType> GetDocTypes(ListRequest req = null) {
			return this.Request<List<DocType>>("GET", "docTypes?" + req?.ToQuery(), null);
		}
		public API.List<Store> GetStores(ListRequest req = null) {
			return this.Request<List<Store>>("GET", "stores?" + req?.ToQuery(), null);
		}
		public API.List<Folder> GetFolders(ListRequest req = null) {
			return this.Request<List<Folder>>("GET", "folders?" + req?.ToQuery(), null);
		}
		public API.List<Role> GetRoles(ListRequest req = null) {
			return this.Request<List<Role>>("GET", "roles?" + req?.ToQuery(), null);
		}

		/// <summary>
		/// Example "A/B": it looks for "A" under parent 0, creating it if absent, then looks for
		/// "B" under A's id. A code, when given, applies only to the last segment and is matched by
		/// code instead of name.
		/// </summary>
		public API.Folder GetOrCreateFolder(string path, string code = null) {
			string[] parts = path.Split(new char[] { Path.DirectorySeparatorChar, '/' });
			API.Folder currentFolder = null;
			for (int i = 0; i < parts.Length; i++) {
				string part = parts[i];
				string filter = ((!string.IsNullOrEmpty(code)) && (i == parts.Length - 1) ? "code:s:" + code : "name:i:" + part) + "|parent:n:" + (currentFolder == null ? 0 : currentFolder.id);
				var folders = this.Request<List<Folder>>("GET", "folders?" + new ListRequest { filter = filter }.ToQuery(), null);
				// If several folders match, the first one returned is used.
				if (folders.result.Count == 0) {
					currentFolder = this.Request<Folder>("POST", "folders", new { name = part, code = i == parts.Length - 1 ? code : null, parent = currentFolder!=null?currentFolder.id:0 });
				} else {
					currentFolder = folders.result[0];
				}

			}
			return currentFolder;
		}
	}
}
