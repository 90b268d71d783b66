// Example: a program that files documents through the BribeMex client library.
// Start the document service stand-in first (mono stubs/ApiServer/bin/Debug/net48/ApiServer.exe 8800), then
//   xvfb-run -a mono examples/ClientExample/bin/Debug/net48/ClientExample.exe http://127.0.0.1:8800 tok-admin
// (TELVERO.Init starts the Agent, a WinForms program, as agent/DBTServer.exe beside BribeMex.dll.)
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using BribeMex;
using ZalveTec;
using API = BribeMex.API;

namespace ClientExample {
	static class Program {
		static void Show(string what, object value) {
			Console.WriteLine("  " + what + ": " + (value as string ?? Json.Encode(value)));
		}

		static string FirstLine(string s) {
			if (s == null) return "(null: done)";
			s = s.Split('\n')[0].TrimEnd('\r');
			return s.Length > 110 ? s.Substring(0, 110) + "..." : s;
		}

		static int Main(string[] args) {
			var url = args.Length > 0 ? args[0] : "http://127.0.0.1:8800";
			var token = args.Length > 1 ? args[1] : "tok-admin";
			var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj << /Type /Pages /Kids [2 0 R 3 0 R] >> endobj\n2 0 obj << /Type /Page >> endobj\n3 0 obj << /Type /Page >> endobj\n%%EOF\n");
			try {
				Console.WriteLine("== BribeMex.Client against " + url);
				var client = new Client(url, 0, token);
				var me = client.CurrentUser();
				Show("CurrentUser", me.name + " <" + me.email + ">, org " + me.org.id + " " + me.org.name);
				client.OrgId = me.org.id;

				var reseller = new Client(url, 0, null);
				reseller.InitResellerToken("RSL", "ACME", "admin@acme.example", "admin-pass");
				Show("InitResellerToken", "token " + reseller.Token + ", org " + reseller.OrgId + ", user " + reseller.CurrentUser().name);

				var types = client.GetDocTypes().result;
				foreach (var t in types)
					Show("DocType " + t.code, t.name + ", fields " + string.Join(",", t.fields.Select(f => f.id + (f.indexed ? "*" : ""))) + ", barcodes " + string.Join(" ", t.barcodes.Select(b => b.format)));
				foreach (var s in client.GetStores().result)
					Show("Store " + s.code, s.name + " vars " + Json.Encode(s.vars));

				var folder = client.GetOrCreateFolder("Invoices/2024");
				Show("GetOrCreateFolder Invoices/2024", "id " + folder.id + ", parent " + folder.parent);

				var inv = types.First(t => t.code == "INV");
				var doc = client.CreateDocument(new API.Document {
					name = "INV-1001.pdf", type = inv.id, store = 1, folder = folder.id, note = "from ClientExample",
					values = new List<API.Value> { new API.Value { field = "custId", value = "1001" }, new API.Value { field = "custName", value = "Acme Corp" } }
				});
				Show("CreateDocument", "id " + doc.id + ", created " + doc.created.ToString("s"));
				var file = client.UploadFile("INV-1001.pdf", "application/pdf", pdf, doc.id);
				Show("UploadFile", "file " + file.id + ", " + file.pages + " pages, " + file.content_type + ", url " + file.url);

				var found = client.GetDocuments(new API.ListRequest { filter = "type:n:" + inv.id + "|custId:s:1001", limit = 10 });
				Show("GetDocuments custId:s:1001", found.result.Select(d => d.id + " " + d.name).ToList());

				var got = client.GetDocument(doc.id);
				var pages = got.GetPages();
				Show("GetPages", pages.pages.Count + " pages: " + string.Join(", ", pages.pages.Select(p => "file " + p.file + " p" + p.page)) + "; files " + string.Join(", ", pages.files.Values.Select(f => f.name)));

				got.UpdateValues(new List<API.Value> { new API.Value { field = "custName", value = "Acme Corporation" } });
				got.note = "checked";
				got.Save();
				var saved = client.GetDocument(doc.id);
				Show("Save", "note '" + saved.note + "', values " + string.Join(", ", saved.values.Select(v => v.field + "=" + v.value)));

				client.DeleteDocument(doc.id);
				try {
					client.GetDocument(doc.id);
				} catch (API.Exception e) {
					Show("GetDocument after DeleteDocument", (int)e.Code + " " + e.Error.type + ": " + e.Error.message);
				}
				Show("GetRoles", client.GetRoles().result.Select(r => r.id + " " + r.name).ToList());

				try {
					new Client(url, 0, "no-such-token").CurrentUser();
				} catch (API.Exception e) {
					Show("CurrentUser with a bad token", (int)e.Code + " " + e.Error.message);
				}

				Console.WriteLine("== ZalveTec.TELVERO");
				var dir = Path.Combine(Path.GetTempPath(), "ClientExample");
				Directory.CreateDirectory(dir);
				var telvero = new TELVERO {
					APIUrl = url, Token = token, OrgId = "1", StoreCode = "001", FormCode = "INV",
					Fields = "custId=1002|custName=Beta Ltd", AsyncUpload = false, DoNotDelete = false
				};
				Show("Init (starts agent/DBTServer.exe with the session)", FirstLine(telvero.Init()));
				Show("CurrentUser", telvero.CurrentUser());

				telvero.Path = Path.Combine(dir, "INV-1002.pdf");
				File.WriteAllBytes(telvero.Path, pdf);
				Show("UploadDocument " + telvero.Path, FirstLine(telvero.UploadDocument()));
				Show("file still there", File.Exists(telvero.Path).ToString());
				Show("GetDocuments", telvero.GetDocuments());
				Show("GetRoles", telvero.GetRoles());
				telvero.LoadFolders();
				foreach (DataRow row in telvero.Folders.Rows)
					Show("Folder", row["id"] + " " + row["name"] + " (parent " + row["parent"] + ")");

				telvero.Path = Path.Combine(dir, "INV-1003.pdf");
				File.WriteAllBytes(telvero.Path, pdf);
				telvero.Fields = null;
				Show("UploadDocument without Fields", FirstLine(telvero.UploadDocument()));
				return 0;
			} catch (API.Exception e) {
				Console.WriteLine("Service error " + e);
				return 1;
			}
		}
	}
}
