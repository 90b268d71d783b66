using BribeMex;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using API = BribeMex.API;
using DocType = BribeMex.API.DocType;
using Folder = BribeMex.API.Folder;
using ListRequest = BribeMex.API.ListRequest;
using Value = BribeMex.API.Value;
using Exception = System.Exception;

namespace ZalveTec {
  /// <summary>
  /// Most public methods return null on success and error text on failure, instead of throwing.
  /// </summary>
  public class TELVERO {
    public string ServerPath { get; set; }
    public bool AutoUpdateServer { get; set; }
    public string Reseller { get; set; }
    public string OrgCode { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public string Token { get; set; }
    public string StoreCode { get; set; }
    public string FormCode { get; set; }
    public string Fields { get; set; }
    public string Headers { get; set; }
    public string Columns { get; set; }
    public string Path { get; set; }
    public bool Replace { get; set; }
    public string Search { get; set; }
    public string DocId { get; set; }
    public long FolderId { get; set; }
    public DataTable Folders { get; set; }
    public string OrgId { get; set; }
    public bool DoNotDelete { get; set; }
    public bool AsyncUpload { get; set; }
    public string APIUrl { get; set; }
    public string WindowTitle { get; set; }
    public bool HaveDocumentsChanged { get; private set; }

    Client Client = new Client();

    /// <summary>
    /// The last-write time of this assembly in the "s" format, so it changes whenever the file is
    /// replaced.
    /// </summary>
    public string GetVersion() {
      return new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime.ToString("s");
    }

    /// <summary>
    /// These caches last for the life of the instance and are never cleared.
    /// </summary>
    private Dictionary<string, long> Stores = new Dictionary<string, long>();
    private Dictionary<string, long> FolderMap = new Dictionary<string, long>();
    private Dictionary<string, DocType> Forms = new Dictionary<string, DocType>();

    /// <summary>
    /// Needs Token. OrgId, if given, must be numeric text, and it is parsed before the try.
    /// </summary>
    public string Init() {
      if (string.IsNullOrEmpty(Token))
        return "Need Token";

      if (!string.IsNullOrEmpty(OrgId)) {
        Client.OrgId = long.Parse(OrgId);
      }

      if (!string.IsNullOrEmpty(APIUrl))
        Client.APIUrl = APIUrl;

      Client.Token = Token;

      try {
        // With no OrgId, the current user's org is used, which costs one API call.
        if (Client.OrgId == 0) {
          var user = Client.CurrentUser();
          Client.OrgId = user.org.id;
        }
        // WaitOne has no timeout. Init returns only after DBTServer prints ProcessedPayload or
        // closes its output. When the start itself fails, RunServer's text comes back at once and
        // there is nothing to wait for.
        var wait = new AutoResetEvent(false);
        string error = null;
        var result = RunServer(new JsonRequest() { method = "SetSession", args = new object[] { Client.APIUrl, Client.Token, Client.OrgId.ToString(), Client.UserAgent, false } }, (err) => {
          error = err;
          wait.Set();
        });
        if (result == null) {
          wait.WaitOne();
          result = error;
        }
        return result;
      } catch (API.Exception ex) {
        return Json.Encode(ex.Error);
      } catch(Exception ex) {
        return ex.Message;
      }
    }

    public string ShowDashboard() {
      try {
        OpenWidget(
          widget: new { view = "dashboard", search = true },
          title: string.IsNullOrEmpty(WindowTitle) ? "Document Management" : WindowTitle,
          width: 1200,
          height: 800,
          widgetId: "myDashboard"
        );
        return null;
      }
      catch (Exception ex) {
        return ex.Message;
      }
    }

    /// <summary>
    /// Example: a form with id 5, a store with id 7 and Search "abc" give "type_id:5 and store_id:7
    /// and (abc)". The parentheses keep Search's own operators apart from the tags. Returns null
    /// when Search is empty.
    /// </summary>
    private string SearchQuery() {
      if (!string.IsNullOrEmpty(Search)) {
        var tags = new List<string>();
        if (!string.IsNullOrEmpty(FormCode)) {
          tags.Add("type_id:" + GetFormByCode().id.ToString());
        }
        if (!string.IsNullOrEmpty(StoreCode)) {
          tags.Add("store_id:" + GetStoreIdByCode().ToString());
        }
        tags.Add("(" + Search + ")");
        return string.Join(" and ", tags);
      }
      else
        return null;
    }

    public string ShowDocuments() {
      try {
        string filterValue = null;
        string search = SearchQuery();
        string searchLabel = Search;
        if (string.IsNullOrEmpty(search)) {
          // Every value in Fields is filtered as an integer: "custId=12345" becomes
          // "custId:i:12345".
          filterValue = "type:n:" + GetFormByCode().id.ToString() + "|store:n:" + GetStoreIdByCode().ToString() + "|active:b:true|" + Fields.Replace("=", ":i:");
          // The title uses the whole Fields text when it has several pairs, otherwise the single
          // value, such as "12345".
          searchLabel = Fields.Contains("|") ? Fields : Fields.Split('=').LastOrDefault();
        }

        var headers = new List<object>();
        // Headers looks like "name=Name|acct=Account;group". A ";group" after a label marks a
        // grouped column. An item without '=' throws, and the message is returned.
        if (string.IsNullOrEmpty(Headers)) {
          headers.Add(new { key = "name", label = "Name" });
          headers.Add(new { key = "docdate", label = "Document Date" });
        }
        else
          headers.AddRange(Headers.Split('|').Select(h => {
            var parts = h.Split('=');
            var keyParts = parts[1].Split(';');
            return new {
              key = parts[0],
              label = keyParts[0],
              group = keyParts.Contains("group")
            };
          }).ToList());

        OpenWidget(
          widget: new { view = "documents", options = new { filter = filterValue, query = search, fields = Fields, viewType = "table", grouped = !string.IsNullOrEmpty(search), headers = headers } },
          title: string.IsNullOrEmpty(WindowTitle) ? searchLabel + " Documents" : WindowTitle,
          width: 800,
          height: 600,
          widgetId: "documents"
        );
        return null;
      }
      catch (Exception ex) {
        return ex.Message;
      }
    }

    public string OpenWeb() {
      var req = new JsonRequest();
      req.method = "OpenWeb";
      return RunServer(req);
    }

    /// <summary>
    /// widgetId is built from StoreCode, FormCode and Fields, so each combination gets its own id.
    /// Errors return the full exception text.
    /// </summary>
    public string AddDocument() {
      try {
        var docType = GetFormByCode();

        OpenWidget(
          widget: new { view = "add", options = new { storeId = GetStoreIdByCode(), storeSearch = false, docTypeId = docType.id, searchOnMatch = false, partySearch = false, fields = GetFields(), folderId = GetFolderIdByCode(docType.folder_code) } },
          title: string.IsNullOrEmpty(WindowTitle) ? "Add Document to " + StoreCode + " / " + FormCode + " / " + Fields : WindowTitle,
          width: 1200,
          height: 800,
          widgetId: "upload-" + StoreCode + FormCode + Fields
        );
        return null;
      }
      catch (Exception ex) {
        return ex.ToString();
      }
    }
    /// <summary>
    /// Path must exist and have a .pdf, .png, .jpg or .tif extension. With Replace set, an existing
    /// document found by name and by the indexed fields given gets its file replaced; otherwise a
    /// new document is created.
    /// </summary>
    public string UploadDocument() {
      if (string.IsNullOrEmpty(Path))
        return "Need Path";
      if (!File.Exists(Path))
        return "File not found: \"" + Path + "\"";

      try {
        var contentType = Util.GetContentType(Path);
        if (contentType == null)
          throw new Exception("Unsupported file type");

        var name = System.IO.Path.GetFileName(Path);
        var docType = GetFormByCode();
        var fields = GetFields();

        API.Document doc = null;
        bool docCreated = false;
        if (Replace) {
          var filters = new List<string>() { "name:s:" + name };
          // Only indexed fields that appear in Fields take part in the match, and each is compared
          // as an integer.
          docType.fields.ForEach(f => {
            if (f.indexed && fields.ContainsKey(f.id))
              filters.Add(f.id + ":i:" + fields[f.id]);
          });

          var list = Client.GetDocuments(new ListRequest() { filter = string.Join("|", filters), limit = 1 });
          if (list.result.Count > 0)
            doc = list.result[0];
        }

        if (doc == null) {
          doc = Client.CreateDocument(new API.Document() {
            name = name,
            store = GetStoreIdByCode(),
            type = docType.id,
            folder = FolderId > 0 ? FolderId : GetFolderIdByCode(docType.folder_code),
            values = fields.Select(kvp => new Value() { field = kvp.Key, value = kvp.Value }).ToList(),
            auto_fill = true
          });
          docCreated = true;
        }

        try {
          // DBTServer receives the flags as the strings "True" and "False". RunServer returns null
          // as soon as the process starts, so failures after that are not seen here, and the file
          // is not deleted here.
          if (AsyncUpload) {
            var req = new JsonRequest();
            req.method = "UploadDocument";
            req.args = new object[] { doc.id.ToString(), Path, Replace.ToString(), DoNotDelete.ToString() };
            var error = RunServer(req);
            if (error != null)
              throw new Exception(error);
          }
          else {
            if (Replace)
              doc.Replace(doc.name, contentType, File.ReadAllBytes(Path));
            else
              doc.AddPage(doc.name, contentType, File.ReadAllBytes(Path));

            // The file is deleted only after the upload succeeds, and never when DoNotDelete is
            // set.
            if (!DoNotDelete)
              File.Delete(Path);
          }
        }
        catch (Exception ex) {
          // Only a document this call created is deleted. A document found through Replace is
          // kept.
          if (docCreated)
            Client.DeleteDocument(doc.id);
          throw ex;
        }

        return null;
      }
      catch (Exception ex) {
        return ex.ToString();
      }
    }

    /// <summary>
    /// Returns a JSON array, "[]", or "Error: " followed by the exception text. Fields with empty
    /// values are skipped. Integer values are filtered with ":i:" and all others with ":s:", so
    /// "custId=12345|custName=Jo" gives "|custId:i:12345|custName:s:Jo". At most 1000 documents are
    /// returned.
    /// </summary>
    public string GetDocuments() {
      try {
        string filterValue = null;
        string search = SearchQuery();
        if (string.IsNullOrEmpty(search))
          filterValue =
            "type:n:" + GetFormByCode().id.ToString() +
            "|store:n:" + GetStoreIdByCode().ToString() +
            "|active:b:true" +
            string.Concat(GetFields().Where(kvp => !string.IsNullOrEmpty(kvp.Value)).Select(kvp => {
              int i;
              return "|" + kvp.Key + (int.TryParse(kvp.Value, out i) ? ":i:" : ":s:") + kvp.Value;
            }));

        var result = Client.GetDocuments(new ListRequest() { filter = filterValue, query = search, limit = 1000 });
        if (result.result.Count == 0)
          return "[]";

        return Json.Encode(
          result.result.Select(doc => {
            // Field names are lower-cased, so two names that differ only in case throw. The doc*
            // keys then overwrite any field of the same name.
            var dict = doc.values.ToDictionary(kvp => kvp.field.ToLower(), kvp => kvp.value);
            dict["docname"] = doc.name;
            dict["doccreated"] = doc.created.ToString("s");
            dict["docid"] = doc.id.ToString();
            // Reverse lookups use only the codes this instance has already resolved; an unknown id
            // gives null.
            dict["storecode"] = Stores.Where(kvp => kvp.Value == doc.store).FirstOrDefault().Key;
            dict["formcode"] = Forms.Where(kvp => kvp.Value.id == doc.type).FirstOrDefault().Key;
            // Columns such as "custid|docname" keep only those keys, in that order, with "" for
            // any that are missing.
            if (!string.IsNullOrEmpty(Columns))
              return Columns.Split('|').ToDictionary(
                column => column,
                column => dict.TryGetValue(column, out string value) ? value : ""
              );
            else
              return dict;
          }).ToList()
        );
      }
      catch (Exception ex) {
        return "Error: " + ex.ToString();
      }
    }

    public string GetRoles() {
      try {
        var result = Client.GetRoles();
        if (result.result.Count == 0)
          return "[]";

        return BribeMex.Json.Encode(result.result.Select(r => r.name).ToList());
      }
      catch (Exception ex) {
        return "Error: " + ex.ToString();
      }
    }

    /// <summary>
    /// Follows the cursor until it is empty or a page comes back empty. Errors propagate to the
    /// caller.
    /// </summary>
    public void LoadFolders() {
      var result = Client.GetFolders();
      var folders = new List<Folder>(result.result);
      while (!string.IsNullOrEmpty(result.cursor)) {
        result = Client.GetFolders(new ListRequest() { cursor = result.cursor });
        folders.AddRange(result.result);
        if (result?.result?.Count == 0)
          break;
      }

      var foldersTable = new DataTable();
      foldersTable.Columns.Add("id", typeof(long));
      foldersTable.Columns.Add("name", typeof(string));
      foldersTable.Columns.Add("parent", typeof(long));
      foreach (var folder in folders) {
        foldersTable.Rows.Add(folder.id, folder.name, folder.parent);
      }

      Folders = foldersTable;
    }

    public string ShowDocument() {
      if (string.IsNullOrEmpty(DocId))
        return "Need DocId";

      try {
        OpenWidget(
          widget: new { view = "document", options = new { docId = DocId } },
          title: string.IsNullOrEmpty(WindowTitle) ? "View Document" : WindowTitle,
          width: 1200,
          height: 800,
          widgetId: "doc-" + DocId
        );
        return null;
      }
      catch (Exception ex) {
        return ex.ToString();
      }
    }

    //// local helper functions

    private string RunServer(JsonRequest req, Action<string> onComplete = null) {

      // make sure server path is set
      if (AutoUpdateServer && ServerPath == null) {
        // Layout under c:\dbtagt: bin holds the installed server, version.txt its version, dbt.zip
        // a pending package, cversion.txt that package's version, and lastCheck.txt the time of
        // the last check.
        string path = null;
        try {
          path = System.IO.Path.Combine("c:\\", "dbtagt");
          var binPath = System.IO.Path.Combine(path, "bin");
          var zipVersionPath = System.IO.Path.Combine(path, "cversion.txt");
          var versionPath = System.IO.Path.Combine(path, "version.txt");
          var zipPath = System.IO.Path.Combine(path, "dbt.zip");
          var versionUrl = "https://public.bribemex.com/lib" + (Util.IsBeta() ? "-beta" : "") + "/scanagent.txt";
          var zipUrl = "https://public.bribemex.com/agent" + (Util.IsBeta() ? "-beta" : "") + "/dbt.zip";
          // bin is replaced as a whole. version.txt is deleted before the move because File.Move
          // fails when the target exists. When cversion.txt is missing, the remote version is
          // fetched instead.
          var extractZip = new Action(() => {
            if (Directory.Exists(binPath))
              Directory.Delete(binPath, true);
            ZipFile.ExtractToDirectory(zipPath, binPath);
            File.Delete(versionPath);
            File.Delete(zipPath);
            if (!File.Exists(zipVersionPath))
              Util.DownloadFile(versionUrl, versionPath);
            else
              File.Move(zipVersionPath, versionPath);
          });

          // The first install downloads synchronously, so this call waits for it.
          if (!Directory.Exists(binPath)) {
            Directory.CreateDirectory(path);
            Util.DownloadFile(zipUrl, zipPath);
            Util.DownloadFile(versionUrl, zipVersionPath);
            extractZip();
          }
          else {
            var lastCheckPath = System.IO.Path.Combine(path, "lastCheck.txt");
            // The time is written and read in the current culture.
            var lastCheck = File.Exists(lastCheckPath) ? DateTime.Parse(File.ReadAllText(lastCheckPath)) : DateTime.MinValue;
            // At most once an hour a background check runs. This call does not wait for it and
            // keeps using the installed bin.
            if ((DateTime.Now - lastCheck).TotalHours > 1) {
              Task.Run(() => {
                try {
                  File.WriteAllText(lastCheckPath, DateTime.Now.ToString());
                  var localVersion = File.Exists(versionPath) ? File.ReadAllText(versionPath).Trim() : "";
                  var remoteVersion = Util.ReadFromUrl(versionUrl).Trim();
                  if (localVersion != remoteVersion) {
                    // The download is skipped when the pending zip already has the remote version.
                    if (!File.Exists(zipVersionPath) || File.ReadAllText(zipVersionPath) != remoteVersion) {
                      File.Delete(zipPath);
                      Util.DownloadFile(zipUrl, zipPath + ".part"); // whole before extractZip can see it
                      // cversion.txt is written before dbt.zip appears, so a zip that extractZip
                      // finds already has its version file beside it.
                      File.WriteAllText(zipVersionPath, remoteVersion);
                      File.Move(zipPath + ".part", zipPath);
                    }
                  }
                }
                catch (Exception ex) {
                  Util.Log(ex);
                }
              });
            }
          }
          ServerPath = System.IO.Path.Combine(binPath, "agent", "DBTServer.exe");

          var processName = System.IO.Path.GetFileNameWithoutExtension(ServerPath);
          // A pending zip is applied only while no DBTServer process runs, so bin is not replaced
          // under a running server.
          if (Process.GetProcessesByName(processName).Length == 0 && File.Exists(zipPath)) {
            extractZip();
          }
        }
        catch (Exception ex) {
          // After any failure the install folder is removed in the background, so the next run
          // downloads fresh. This run uses the agent folder beside this assembly instead.
          if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            Task.Run(() => { try { Directory.Delete(path, true); } catch { } });

          Util.Log(ex);
          ServerPath = System.IO.Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, "agent", "DBTServer.exe");
        }
      }
      if (string.IsNullOrEmpty(ServerPath))
        ServerPath = System.IO.Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, "agent", "DBTServer.exe");

      try {
        // A null return means only that the process started. With onComplete, the callback runs
        // once: with null on "ProcessedPayload", or with error text if the output ends first.
        if (onComplete == null)
          Process.Start(ServerPath, "--payload=\"" + req.ToPayloadString() + "\"");
        else {
          var process = new Process() {
            StartInfo = new ProcessStartInfo {
              UseShellExecute = false,
              RedirectStandardOutput = true,
              FileName = ServerPath,
              Arguments = "--payload=\"" + req.ToPayloadString() + "\""
            }
          };
          var completed = false; // by the payload taken, or by the end of the server's output without it
          process.OutputDataReceived += (sender, args) => {
            if (!completed && (args.Data == "ProcessedPayload" || args.Data == null)) {
              completed = true;
              onComplete(args.Data == null ? "DBTServer ended before it took the request\r\n" + ServerPath : null);
            }
          };
          // The handler is attached before Start, and reading begins only after Start.
          process.Start();
          process.BeginOutputReadLine();
        }
        return null;
      }
      catch (Exception ex) {
        return ex.ToString() + "\r\n" + ServerPath;
      }
    }

    /// <summary>
    /// The widget goes as a JSON string. A start failure is thrown so that the callers' catch
    /// returns it.
    /// </summary>
    private void OpenWidget(object widget, string title, double width, double height, string widgetId) {
      var req = new JsonRequest();
      req.method = "OpenWidget";
      req.args = new object[] { Json.Encode(widget), title, width, height, widgetId };
      var error = RunServer(req);
      if (error != null)
        throw new Exception(error);
    }

    /// <summary>
    /// The exact code is tried first. If that fails, one unfiltered page of stores is mapped under
    /// both each code and the code without leading zeros, so "0042" and "42" give the same id.
    /// </summary>
    private long GetStoreIdByCode() {
      if (string.IsNullOrEmpty(StoreCode))
        throw new Exception("Need StoreCode");

      if (!Stores.ContainsKey(StoreCode)) {
        var response = Client.GetStores(new ListRequest() { filter = "code:s:" + StoreCode, limit = 1 });
        if (response.result.Count == 0) {
          response = Client.GetStores(new ListRequest());
          foreach (var store in response.result) {
            Stores[store.code] = store.id;
            Stores[store.code.TrimStart('0')] = store.id;
          }
          if (!Stores.ContainsKey(StoreCode))
            throw new Exception("StoreCode " + StoreCode + " not found");
        }
        else
          Stores[StoreCode] = response.result[0].id;
      }

      return Stores[StoreCode];
    }

    /// <summary>
    /// An empty code gives 0, meaning no folder. Each resolved code is cached.
    /// </summary>
    private long GetFolderIdByCode(string code) {
      if (string.IsNullOrWhiteSpace(code)) {
        return 0;
      }

      if (!FolderMap.ContainsKey(code)) {
        FolderMap[code] = Client.GetOrCreateFolder(code, code).id;
      }
      if (FolderMap.TryGetValue(code, out long folderId)) {
        return folderId;
      }
      return 0;
    }

    /// <summary>
    /// Cached by code. An unknown code throws.
    /// </summary>
    private DocType GetFormByCode() {
      if (string.IsNullOrEmpty(FormCode))
        throw new Exception("Need FormCode");

      if (!Forms.ContainsKey(FormCode)) {
        var response = Client.GetDocTypes(new ListRequest() { filter = "code:s:" + FormCode, limit = 1 });
        if (response.result.Count == 0)
          throw new Exception("FormCode " + FormCode + " not found");

        Forms[FormCode] = response.result[0];
      }
      return Forms[FormCode];
    }

    /// <summary>
    /// Fields looks like "k=v|k2=v2" and splits at the first '='. The key cannot be empty, while
    /// the value may be empty or contain '=': "note=a=b" gives note → "a=b". A repeated key throws.
    /// </summary>
    private Dictionary<string, string> GetFields() {
      if (string.IsNullOrEmpty(Fields))
        throw new Exception("Need Fields");
      var dict = new Dictionary<string, string>();

      foreach (var keyValue in Fields.Split('|')) {
        var index = keyValue.IndexOf('=');
        if (index < 1)
          throw new Exception("Fields must be like \"custId=12345|custName=John Doe\" but was \"" + Fields + "\"");

        var key = keyValue.Substring(0, index);
        var value = keyValue.Substring(index + 1);
        if (dict.ContainsKey(key))
          throw new Exception("Fields can only have a single \"" + key + "\"");

        dict[key] = value;
      }

      return dict;
    }

    public void SyncDealer(string apiAuth, int dealerId, string dealerName) {
    }

    public void SyncLocation(string apiAuth, int dealerId, int locationId, string locationName) {
    }

    public void SyncGroup(string apiAuth, int dealerId, int groupSeq, string groupName, string[] accessPoints) {
    }

    public void SyncUser(string apiAuth, int dealerId, int userSeq, string userName, string passHash, string firstName, string lastName, bool active, int[] groupSeqs) {
    }

    /// <summary>
    /// Errors propagate to the caller.
    /// </summary>
    public string CurrentUser() {
      return Json.Encode(Client.CurrentUser());
    }
  }
}
