// Stand-in for the BribeMex document service (the maker's server, not part of this product).
// The resources: lists with filter/q/limit/cursor, documents, pages, files and folders, held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BribeMex;
using API = BribeMex.API;

namespace ApiServer {
	public partial class Server {
		// filter: terms field:type:value joined by '|' (s exact, i case-insensitive, n number, b bool).
		static API.List<object> List<T>(IEnumerable<T> items, Dictionary<string, string> q, Func<T, bool> also = null) {
			string filter, s;
			int limit = 100, offset = 0;
			if (q.TryGetValue("limit", out s) && !int.TryParse(s, out limit) || limit <= 0) throw Bad("Bad limit: " + s);
			if (q.TryGetValue("cursor", out s) && s != "" && !int.TryParse(s, out offset)) throw Bad("Bad cursor: " + s);
			var terms = q.TryGetValue("filter", out filter) && filter != ""
				? filter.Split('|').Select(t => t.Split(new[] { ':' }, 3)).ToList() : new List<string[]>();
			if (terms.Any(t => t.Length < 3 || !"sinb".Contains(t[1]) || t[1].Length != 1)) throw Bad("Bad filter: " + filter);
			var all = items.Where(it => terms.All(t => Match(Field(it, t[0]), t[1], t[2])) && (also == null || also(it))).ToList();
			var page = all.Skip(offset).Take(limit).Cast<object>().ToList();
			return new API.List<object> { result = page, cursor = offset + page.Count < all.Count ? (offset + page.Count).ToString() : null };
		}

		// A top-level field of the resource or, for documents, "active" (not deleted) and the ids of its values.
		static object Field(object item, string name) {
			var f = item.GetType().GetField(name);
			if (f != null) return f.GetValue(item);
			var doc = item as API.Document;
			if (doc == null) return null;
			if (name == "active") return doc.deleted == default(DateTime);
			return doc.values?.FirstOrDefault(v => v.field == name)?.value;
		}

		static bool Match(object actual, string type, string want) {
			if (actual == null) return false;
			var have = Convert.ToString(actual, CultureInfo.InvariantCulture);
			decimal a, w;
			bool ab, wb;
			switch (type) {
				case "s": return have == want;
				case "i": return string.Equals(have, want, StringComparison.OrdinalIgnoreCase);
				case "n": return decimal.TryParse(have, NumberStyles.Any, CultureInfo.InvariantCulture, out a) && decimal.TryParse(want, NumberStyles.Any, CultureInfo.InvariantCulture, out w) && a == w;
				default: return bool.TryParse(want, out wb) && bool.TryParse(have, out ab) && ab == wb;
			}
		}

		// q as TELVERO.SearchQuery builds it: "type_id:3 and store_id:1 and (acme invoice)".
		API.List<object> ListDocuments(Dictionary<string, string> q) {
			string query;
			var words = new List<string>();
			long typeId = 0, storeId = 0;
			if (q.TryGetValue("q", out query))
				foreach (var w in Regex.Split(query.ToLowerInvariant(), @"[\s()""]+").Where(w => w != "" && w != "and")) {
					if (w.StartsWith("type_id:")) typeId = ParseId(w.Substring(8));
					else if (w.StartsWith("store_id:")) storeId = ParseId(w.Substring(9));
					else words.Add(w);
				}
			return List(docs, q, d => (typeId == 0 || d.type == typeId) && (storeId == 0 || d.store == storeId) &&
				words.All(w => (d.name + " " + d.ft + " " + string.Join(" ", (d.values ?? new List<API.Value>()).Select(v => v.value))).ToLowerInvariant().Contains(w)));
		}

		API.Document Doc(long id) {
			var doc = docs.FirstOrDefault(d => d.id == id);
			if (doc == null) throw NotFound("Document " + id);
			return doc;
		}

		API.Document CreateDocument(API.Document doc) {
			if (string.IsNullOrEmpty(doc.name)) throw Bad("Need name");
			if (doc.type != 0 && !data.docTypes.Any(t => t.id == doc.type)) throw Bad("Unknown type " + doc.type);
			if (doc.store != 0 && !data.stores.Any(s => s.id == doc.store)) throw Bad("Unknown store " + doc.store);
			doc.id = ++nextId;
			doc.created = doc.modified = DateTime.UtcNow;
			doc.deleted = default(DateTime);
			docs.Add(doc);
			docFiles[doc.id] = new List<long>();
			return doc;
		}

		// The body leaves out nulls and default values: update only the fields it has.
		API.Document PatchDocument(API.Document doc, string text) {
			var present = Body<Dictionary<string, object>>(text);
			var patch = Body<API.Document>(text);
			foreach (var f in typeof(API.Document).GetFields().Where(f => present.ContainsKey(f.Name) && f.Name != "id" && f.Name != "created"))
				f.SetValue(doc, f.GetValue(patch));
			doc.modified = DateTime.UtcNow;
			return doc;
		}

		API.Pages Pages(API.Document doc) {
			var res = new API.Pages { pages = new List<API.Page>(), files = new Dictionary<long, API.File>(), modified = doc.modified };
			var start = 0;
			foreach (var f in docFiles[doc.id].Select(id => files[id])) {
				for (var p = 1; p <= f.pages; p++) res.pages.Add(new API.Page { file = f.id, page = p, start = start, total = f.pages });
				start += f.pages;
				res.files[f.id] = f;
			}
			return res;
		}

		// Two steps: {contentType} → an upload url to PUT the bytes to; then {name, path, document, ...} → the File.
		API.File PostFile(string text) {
			var present = Body<Dictionary<string, object>>(text);
			var key = Guid.NewGuid().ToString("N");
			if (!present.ContainsKey("path")) {
				blobTypes[key] = "" + (present.ContainsKey("contentType") ? present["contentType"] : "application/octet-stream");
				return new API.File { url = Url + "/upload/" + key, path = key };
			}
			var file = Body<API.File>(text);
			if (file.path == null || !blobs.ContainsKey(file.path)) throw Bad("Unknown path " + file.path);
			if (file.document > 0) Doc(file.document);
			file.id = ++nextId;
			file.pages = Math.Max(1, file.pages);
			file.active = true;
			file.url = Url + "/upload/" + file.path;
			file.token = key;
			file.content_type = file.content_type ?? blobTypes[file.path];
			file.replace = false;
			files[file.id] = file;
			if (file.document > 0) {
				if (present.ContainsKey("replace") && true.Equals(present["replace"])) docFiles[file.document].Clear();
				docFiles[file.document].Add(file.id);
				Doc(file.document).modified = DateTime.UtcNow;
			}
			return file;
		}

		Folder CreateFolder(Folder f) {
			if (string.IsNullOrWhiteSpace(f.name)) throw Bad("Need name");
			if (f.parent != 0 && !data.folders.Any(p => p.id == f.parent)) throw Bad("Unknown parent " + f.parent);
			f.id = ++nextId;
			f.path = null;
			data.folders.Add(f);
			return f;
		}
	}
}
