using System.Collections.Generic;
using System.IO;
using System.Linq;
using BribeMex;
using Xunit;
using API = BribeMex.API;

namespace Tests
{
    public class JsonCodecTests
    {
        [Fact]
        public void ApiTypesRoundTripAndListAnswersDecode()
        {
            // The quote and the newline check escaping both ways.
            var doc = new API.Document { id = 7, name = "a \"b\"\n", type = 3, values = new List<API.Value> { new API.Value { field = "custId", value = "42" } } };
            var back = Json.Decode<API.Document>(Json.Encode(doc));
            Assert.Equal(7, back.id);
            Assert.Equal("a \"b\"\n", back.name);
            Assert.Equal("42", back.values.Single(v => v.field == "custId").value);

            // Unknown members, even nested arrays and objects, are skipped.
            var list = Json.Decode<API.List<API.Folder>>("{\"cursor\":\"c2\",\"result\":[{\"id\":5,\"name\":\"Inbox\",\"parent\":0,\"unknown\":[1,{\"x\":null}]}]}");
            Assert.Equal("c2", list.cursor);
            Assert.Equal("Inbox", list.result[0].name);
            Assert.Equal(5, list.result[0].id);
        }

        [Fact]
        public void AnonymousRequestBodiesSkipNullsAndDefaults()
        {
            // Null and default values (code, parent 0) are left out, while hours 24 stays.
            object body = new { name = "Inbox", code = (string)null, parent = 0L, hours = 24 };
            Assert.Equal("{\"name\":\"Inbox\",\"hours\":24}", Json.Encode(body));
        }

        [Fact]
        public void PagesWithFilesKeyedByIdDecode()
        {
            // JSON object keys are strings, and "9" becomes the numeric key 9.
            var pages = Json.Decode<API.Pages>("{\"id\":1,\"pages\":[{\"file\":9,\"page\":1}],\"files\":{\"9\":{\"id\":9,\"name\":\"a.pdf\"}}}");
            Assert.Equal("a.pdf", pages.files[9].name);
        }

        [Fact]
        public void NumbersAreWrittenAndReadWithADecimalPointInAnyCulture()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma; the codec must still use a point.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal("{\"width\":1.5}", Json.Encode(new { width = 1.5m }));
                Assert.Equal(1.5m, Json.Decode<decimal>("1.5"));
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void MalformedJsonFails()
        {
            // Both truncated input and trailing text must throw.
            Assert.ThrowsAny<System.Exception>(() => Json.Decode<API.Document>("{\"id\":1"));
            Assert.ThrowsAny<System.Exception>(() => Json.Decode<API.Document>("{\"id\":1} x"));
        }
    }

    public class ClientRulesTests
    {
        [Fact]
        public void ListRequestQueryHasOnlySetParts()
        {
            // The parts come in this order, query under "q", with ":" and "|" written as given.
            Assert.Equal("q=inv&filter=code:s:A|parent:n:0&cursor=c1&limit=5",
                new API.ListRequest { query = "inv", filter = "code:s:A|parent:n:0", cursor = "c1", limit = 5 }.ToQuery());
            // With no part set the result is empty.
            Assert.Equal("", new API.ListRequest().ToQuery());
        }

        [Fact]
        public void ArgsToDictionaryJoinsRepeatedKeys()
        {
            // Both "-" and "--" work, a flag without a value still gets a key, and repeated keys
            // are joined with "|".
            var vars = Util.ArgsToDictionary(new[] { "--port=15000", "--ts", "-x=1", "--x=2" });
            Assert.Equal("15000", vars["port"]);
            Assert.True(vars.ContainsKey("ts"));
            Assert.Equal("1|2", vars["x"]);
        }

        [Fact]
        public void LoadConfigSkipsCommentsAndLinesWithoutValue()
        {
            var path = Path.GetTempFileName();
            // Keys and values are trimmed. Lines without "=" or without a key are dropped, and
            // only the first "=" splits.
            File.WriteAllText(path, "# comment\n\n LOG_LEVEL = Info \nnoequals\n=orphan\nARGS=a:1;b:2=3\n");
            var cfg = Util.LoadConfig(path);
            Assert.Equal(new[] { "LOG_LEVEL", "ARGS" }, cfg.Keys.ToArray());
            Assert.Equal("Info", cfg["LOG_LEVEL"]);
            Assert.Equal("a:1;b:2=3", cfg["ARGS"]);
            File.Delete(path);
            // A missing file gives an empty dictionary.
            Assert.Empty(Util.LoadConfig(path));
        }

        [Fact]
        public void ContentTypeOnlyForSupportedExtensions()
        {
            // The extension is matched without case, whatever the directory.
            Assert.Equal("application/pdf", Util.GetContentType("C:/x/Scan.PDF"));
            Assert.Equal("image/tiff", Util.GetContentType("a.tif"));
            Assert.Null(Util.GetContentType("a.docx"));
            Assert.Null(Util.GetContentType(null));
        }

        [Fact]
        public void UpdateValuesMergesAndOverrides()
        {
            // Existing fields keep their order, b is overwritten and c appended.
            var doc = new API.Document { values = new List<API.Value> { new API.Value { field = "a", value = "1" }, new API.Value { field = "b", value = "2" } } };
            doc.UpdateValues(new List<API.Value> { new API.Value { field = "b", value = "3" }, new API.Value { field = "c", value = "4" } });
            Assert.Equal(new[] { "a=1", "b=3", "c=4" }, doc.values.Select(v => v.field + "=" + v.value).ToArray());

            var empty = new API.Document();
            // A document with no values list gets one.
            empty.UpdateValues(new List<API.Value> { new API.Value { field = "x", value = "y" } });
            Assert.Single(empty.values);
        }
    }
}
