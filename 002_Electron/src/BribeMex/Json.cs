/*
 * Converts between JSON text and .NET objects by reflection, and also offers a callback-driven raw
 * parser. A Json instance holds the input string and a cursor index; ParseBegin sets them,
 * ParseValue(Type, ...) dispatches on the target type and recurses through ParseObject and
 * ParseArray, whose Sink callbacks parse each member, and ParseEnd rejects trailing text. Encoding
 * walks an object with WriteValue, writing to a StringBuilder or a StreamWriter and keeping a
 * stack of pending delimiters to place commas and colons. OptionsEnum flags, shared by both
 * directions, loosen the accepted syntax or change naming and output. Most parse errors are raised
 * by Fail, which throws with an excerpt of the input marked at the cursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeMex
{
  /// <summary>
  /// Each instance carries the state of one parse or one encode, and the static helpers create a
  /// fresh instance per call.
  /// </summary>
  public class Json
  {
    /// <summary>
    /// Format for DateTime values and DateTime dictionary keys when encoding; null falls back to
    /// the sortable "s" format, e.g. 2001-02-03T04:05:06.
    /// </summary>
    public string DateTimeFormat;
    //General purpose encoding and decoding
    public static OptionsEnum DefaultOptions = OptionsEnum.None;
    /// <summary>
    /// With deepClone true, refValue is first copied by an encode/decode round trip, so decoding
    /// fills the copy and leaves the caller's object unchanged.
    /// </summary>
    public static T Decode<T>(string json, T refValue = default(T), bool deepClone = false, Action<JsonWarning> warn = null, OptionsEnum options = OptionsEnum.Default)
    {
      return (T)Decode(typeof(T), json, deepClone ? DeepClone(refValue) : refValue, warn, options);
    }
    public static object Decode(Type t, string json, object refValue = null, Action<JsonWarning> warn = null, OptionsEnum options = OptionsEnum.Default)
    {
      // Rejected before a context exists, so the parser and Fail never work on a null input
      // string.
      if (t == null || json == null)
        throw new Exception("Can't decode null JSON");

      var ctx = new Json() { Warn = warn };
      // Default (-1) resolves to the static DefaultOptions; any other value, None included, is
      // used as given.
      ctx.Options = options == OptionsEnum.Default ? DefaultOptions : options;
      // The order is required: ParseBegin resets the cursor, ParseValue consumes exactly one
      // value, and ParseEnd fails on leftovers, so "1 2" decoded as int gives "Extra characters".
      ctx.ParseBegin(json);
      var obj = ctx.ParseValue(t, refValue);
      ctx.ParseEnd();
      return obj;
    }
    public static string Encode(string s)
    {
      return string.IsNullOrEmpty(s)
        ? "\"\""
        : "\"" + weirdChars.Replace(s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\b", "\\b").Replace("\f", "\\f").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"), (Match m) => string.Format("\\u{0:x4}", Convert.ToUInt32(m.Value[0]))) + "\"";
    }
    public static string Encode(object obj, OptionsEnum options = OptionsEnum.Default, string dateTimeFormat = null)
    {
      // Output accumulates in the instance's StringBuilder and is returned by WrittenJson.
      var ctx = new Json() { Options = options == OptionsEnum.Default ? DefaultOptions : options, DateTimeFormat = dateTimeFormat };
      ctx.WriteValue(obj);
      return ctx.WrittenJson();
    }
    public static T DeepClone<T>(T obj)
    {
      // Only what Encode writes survives the round trip, and default(T) as refValue makes decoding
      // build new objects rather than reuse any.
      return Decode(Encode(obj), refValue: default(T));
    }

    //Raw parse methods

    internal string _json;
    /// <summary>
    /// Cursor into _json; every parse method advances it past exactly what it consumes, and the
    /// peek helpers skip only whitespace.
    /// </summary>
    internal int _pos;
    public OptionsEnum Options = DefaultOptions;
    public Action<JsonWarning> Warn;

    /// <summary>
    /// Holds the last exception thrown by Fail, so a caller can still inspect it after catching.
    /// </summary>
    public Exception Exception;

    /// <summary>
    /// Called when a value starts, with the member name (null for array elements, an index path
    /// such as "0,1" for multi-dimensional arrays) and the kind guessed from the first character;
    /// the callback must consume the value itself, or the cursor does not move.
    /// </summary>
    public delegate void Sink(string propertyName, DataType dataType);
    public enum DataType { String, Number, Object, Array, Boolean, Null }
    [Flags]
    public enum OptionsEnum { Default = -1, None = 0, CamelCase = 1, EmitDefaults = 2, EnumAsNumber = 4, AllowCast = 8, Allow1AsList = 16, PickFromRefValue = 32, AllowSingleQuote = 64, IgnoreCase = 128, AllowDecimalFunction = 256, CleanPropNames = 512 }

    /// <summary>
    /// Validates text without a target type; with no sink, VerifyOnly consumes and discards every
    /// value, while a custom sink is called only for the top-level value and must consume it.
    /// </summary>
    public void Parse(string json, Sink sink)
    {
      if (sink == null) sink = VerifyOnly;

      ParseBegin(json);
      ParseValue(null, sink);
      ParseEnd();
    }
    public void ParseBegin(string json)
    {
      _json = json;
      _pos = 0;
    }
    public void ParseEnd()
    {
      SkipWhiteSpace();
      if (_pos != _json.Length)
        Fail("Extra characters");
    }
    public void VerifyOnly(string propertyName, DataType dataType)
    {
      // Recurses through nested objects and arrays via ParseType, which passes VerifyOnly back in.
      ParseType(dataType);
    }
    /// <summary>
    /// Scalars return their parsed value (string, decimal, bool or null); objects and arrays are
    /// only walked for validity and yield null.
    /// </summary>
    public object ParseType(DataType dataType)
    {
      switch (dataType)
      {
        case DataType.String: return ParseString();
        case DataType.Number: return ParseNumber();
        case DataType.Object: ParseObject(VerifyOnly); break;
        case DataType.Array: ParseArray(VerifyOnly); break;
        case DataType.Boolean: return ParseBoolean();
        case DataType.Null: return ParseNull();
      }
      return null;
    }

    #region Parse
    /// <summary>
    /// Only peeks: the kind is chosen from the first non-whitespace character and the sink does the
    /// consuming. Upper-case T, F and N are classified here, but ParseBoolean and ParseNull accept
    /// upper case only under IgnoreCase.
    /// </summary>
    public void ParseValue(string propertyName, Sink sink)
    {
      switch (NextChar())
      {
        case '"':
        case '\'':
          // A single-quoted string is accepted only with AllowSingleQuote.
          if (NextChar() == '\'' && !Options.HasFlag(OptionsEnum.AllowSingleQuote))
          {
            Fail("Expected double-quote but found single-quote; use option AllowSingleQuote");
          }
          sink(propertyName, DataType.String);
          break;
        // 'D' opens the Decimal("...") form, recognised only under AllowDecimalFunction.
        case 'D':
          if (!Options.HasFlag(OptionsEnum.AllowDecimalFunction))
          {
            Fail("Unexpected character");
          }
          sink(propertyName, DataType.Number);
          break;
        case '-':
        case '0':
        case '1':
        case '2':
        case '3':
        case '4':
        case '5':
        case '6':
        case '7':
        case '8':
        case '9':
          sink(propertyName, DataType.Number);
          break;
        case '{':
          sink(propertyName, DataType.Object);
          break;
        case '[':
          sink(propertyName, DataType.Array);
          break;
        case 't':
        case 'T':
          sink(propertyName, DataType.Boolean);
          break;
        case 'f':
        case 'F':
          sink(propertyName, DataType.Boolean);
          break;
        case 'n':
        case 'N':
          sink(propertyName, DataType.Null);
          break;
        default:
          Fail("Unexpected character");
          break;
      }
    }

    /// <summary>
    /// The checks run in a fixed order: string comes before the IsClass branch because string is a
    /// class, and scalar types come before the generic containers. refValue is used only by
    /// Nullable (passed through), Dictionary (PickFromRefValue) and classes (filled in place).
    /// </summary>
    public object ParseValue(Type t, object refValue = null)
    {
      if (_pos >= _json.Length) Fail("Expected JSON");

      if (t == typeof(string)) return ParseString();

      // A char target takes the first character of a JSON string.
      if (t == typeof(char)) return ParseString()[0];

      if (t.IsEnum)
      {
        var c = NextChar();
        // A leading digit or minus reads the enum by number, truncated to int; otherwise the name
        // is matched ignoring case, so "red" finds Red.
        if ((c >= '0' && c <= '9') || c == '-')
          return Enum.ToObject(t, (int)ParseNumber());
        else
          return Enum.Parse(t, ParseString(), ignoreCase: true);
      }

      if (t == typeof(DateTime)) return ParseDateTime();

      // Every numeric target is parsed as decimal and then cast, so 3.7 into int gives 3, and
      // out-of-range values such as 300 into byte throw OverflowException from the cast rather
      // than going through Fail.
      if (t == typeof(byte)) return (byte)ParseNumber();

      if (t == typeof(sbyte)) return (sbyte)ParseNumber();

      if (t == typeof(int)) return (int)ParseNumber();

      if (t == typeof(uint)) return (uint)ParseNumber();

      if (t == typeof(short)) return (short)ParseNumber();

      if (t == typeof(ushort)) return (ushort)ParseNumber();

      if (t == typeof(long)) return (long)ParseNumber();

      if (t == typeof(ulong)) return (ulong)ParseNumber();

      // Native-sized integers go through long and ulong.
      if (t == typeof(nint)) return (nint)(long)ParseNumber();

      if (t == typeof(nuint)) return (nuint)(ulong)ParseNumber();

      if (t == typeof(float)) return (float)ParseNumber();

      if (t == typeof(double)) return (double)ParseNumber();

      if (t == typeof(decimal)) return ParseNumber();

      if (t == typeof(bool)) return ParseBoolean();

      if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
        return IsNull() ? ParseNull() : ParseValue(t.GetGenericArguments()[0], refValue);

      if (t.IsArray)
      {
        if (IsNull()) return ParseNull();

        // Values are collected keyed by their index path, the array is sized by the largest count
        // seen at each depth, and slots missing in ragged input keep the element default; e.g.
        // [[1,2],[3]] into int[,] gives lengths [2,2] with element [1,1] left at 0.
        if (t.GetArrayRank() > 1) //multi-dimensional array - assume irregular
        {
          var dict = new Dictionary<string, object>();
          var lengths = ParseIrregularMultidimensionalArray((p, d) => dict[p] = ParseValue(t.GetElementType()), t.GetArrayRank());
          var multi = Array.CreateInstance(t.GetElementType(), lengths.ToArray());
          foreach (var kv in dict)
          {
            var indices = kv.Key.Split(',').Select(i => int.Parse(i)).ToArray();
            multi.SetValue(kv.Value, indices);
          }
          return multi;
        }

        // The element count is unknown until the closing bracket, so elements go into a List<T>
        // first and are then copied into an array of exactly that length.
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(t.GetElementType()));
        // With Allow1AsList a lone value such as 5 for int[] becomes a one-element array.
        if (Options.HasFlag(OptionsEnum.Allow1AsList) && NextChar() != '[') //allow non-list to be converted to list
        {
          list.Add(ParseValue(t.GetElementType()));
        }
        else
        {
          ParseArray((p, d) => list.Add(ParseValue(t.GetElementType())));
        }
        var a = (Array)Activator.CreateInstance(t, new object[] { list.Count });
        list.CopyTo(a, 0);
        return a;
      }

      if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
      {
        // A List<T> target needs a JSON array or null.
        if (IsNull()) return ParseNull();
        var list = (IList)Activator.CreateInstance(t);
        ParseArray((p, d) => list.Add(ParseValue(t.GetGenericArguments()[0])));
        return list;
      }

      if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
      {
        if (IsNull()) return ParseNull();
        var dict = (IDictionary)Activator.CreateInstance(t);
        var pickFromRefValue = Options.HasFlag(OptionsEnum.PickFromRefValue) && refValue != null;
        ParseObject((p, d) =>
        {
          // Keys are converted by key type: string as-is, int and long parsed, DateTime via
          // DateTime.Parse, and any other key type parsed as an enum name, case-sensitively.
          var key = t.GetGenericArguments()[0] == typeof(string) ? p : (t.GetGenericArguments()[0] == typeof(int) ? (object)int.Parse(p) : t.GetGenericArguments()[0] == typeof(long) ? (object)long.Parse(p) : (t.GetGenericArguments()[0] == typeof(DateTime) ? (object)DateTime.Parse(p) : Enum.Parse(t.GetGenericArguments()[0], p)));
          // Duplicate keys fail, except under PickFromRefValue, where a key may legitimately
          // repeat.
          if (!pickFromRefValue && dict.Contains(key)) Fail("Object already contains key \"" + key + "\"");
          var val = ParseValue(t.GetGenericArguments()[1]);
          // Under PickFromRefValue a key written as "/pattern/flags" does not store the parsed
          // value; instead every refValue entry whose key matches is copied, e.g. refValue
          // {"ab":1,"cd":2} with JSON {"/^a/":0} yields {"ab":1}. The value was still parsed above
          // so that the cursor moves past it.
          if (pickFromRefValue)
          {
            var r = StringToRegex(key.ToString());
            if (r != null)
            {
              foreach (DictionaryEntry kv in (IDictionary)refValue)
              {
                if (r.IsMatch(kv.Key.ToString()))
                {
                  dict[kv.Key] = kv.Value;
                }
              }
              return;
            }
          }
          dict[key] = val;
        });
        return dict;
      }

      if (t.IsClass)
      {
        if (IsNull()) return ParseNull();
        // A System.Object target maps a JSON object to Dictionary<string, object>, an array to
        // List<object>, and scalars to string, decimal, bool or null.
        bool genericObject = t.FullName == "System.Object";
        var firstChar = NextChar();
        if (genericObject && firstChar != '{') //generic object & first char is not start of object (polymorphism)
        {
          if (firstChar == '[') //some arrays can't be converted into a List<> (ex arrays with "0" indexes), so we'll go to ParseArray manually to verify and put in a List<>
          {
            var generic = new List<object>();
            ParseArray((p, d) => generic.Add(ParseValue(t)));
            return generic;
          }
          else
          {
            var dataType = DataType.Null;
            // This sink only records the kind without consuming; ParseType then consumes the
            // value.
            ParseValue(null, (p, d) => dataType = d);
            return ParseType(dataType);
          }
        }
        // With a refValue, fields are set on that existing instance instead of a new one.
        var obj = genericObject ? (object)new Dictionary<string, object>() : (refValue != null ? refValue : CreateInstance(t));
        ParseObject((p, d) =>
        {
          if (genericObject)
          {
            ((IDictionary<string, object>)obj)[p] = ParseValue(t);
            return;
          }
          // Members are matched only to public fields, by exact name; properties are never set.
          // CamelCase decoding has already upper-cased the key's first letter, so "name" finds a
          // field Name.
          var f = obj.GetType().GetField(p);
          if (f == null) //unknown property
          {
            // An unknown name is reported through Warn, and its value is still parsed and
            // discarded so the object stays in step.
            if (Warn != null) Warn(new JsonWarning() { Message = "Missing property", Object = obj, Property = p, JSON = _json, Pos = _pos });
            ParseValue(null, VerifyOnly);
          }
          else //known property
          {
            // The field's current value is passed as refValue, so a nested object that already
            // exists is filled in place.
            f.SetValue(obj, ParseValue(f.FieldType, f.GetValue(obj)));
          }
        });
        return obj;
      }

      // Non-class types with sequential layout, such as ordinary structs, are read from a JSON
      // array by position, and the values are passed to a constructor whose parameters must match
      // the fields in that order.
      if (t.Attributes.HasFlag(System.Reflection.TypeAttributes.SequentialLayout))
      {
        var fields = t.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        var fieldValues = new object[fields.Length];
        var fIndex = 0;
        ParseArray((p, d) =>
        {
          fieldValues[fIndex] = ParseValue(fields[fIndex].FieldType);
          fIndex++;
        });
        return Activator.CreateInstance(t, fieldValues);
      }
      // Any other type is rejected.
      Fail("Unknown type used in JSON");
      ParseValue(null, VerifyOnly);
      return Activator.CreateInstance(t);
    }

    /// <summary>
    /// Only strings of the form /pattern/flags, with flags drawn from i, m and s, become a Regex;
    /// e.g. "/^a.b$/is" gives ^a.b$ with IgnoreCase and Singleline. The pattern may not contain
    /// '/', and anything else returns null.
    /// </summary>
    public static Regex StringToRegex(string s)
    {
      var m = Regex.Match(s, @"^/([^/]+)/([ims]*)$");
      if (!m.Success) return null;
      var pattern = m.Groups[1].Value;
      var modifiers = m.Groups[2].Value;
      var options = RegexOptions.None;
      var recognizedModifiers = new Dictionary<string, RegexOptions>() { { "i", RegexOptions.IgnoreCase }, { "m", RegexOptions.Multiline }, { "s", RegexOptions.Singleline } };
      foreach (var kv in recognizedModifiers)
      {
        if (modifiers.Contains(kv.Key)) options |= kv.Value;
      }
      return new Regex(pattern, options);
    }

    /// <summary>
    /// A public parameterless constructor is used when present; otherwise the first public
    /// constructor is called with each parameter's declared default value. With no public
    /// constructor, the exception below is thrown.
    /// </summary>
    public object CreateInstance(Type t)
    {
      if (t.GetConstructors().Any(ctor => ctor.GetParameters().Length == 0))
        return Activator.CreateInstance(t);

      var defaultArgs = t.GetConstructors().Select(ctor => ctor.GetParameters().Select(p => p.DefaultValue).ToArray()).FirstOrDefault();
      if (defaultArgs != null)
        return Activator.CreateInstance(t, defaultArgs);
      throw new Exception("Can't instantiate " + t.FullName + " because constructor needs parameters");
    }

    public string ParseString()
    {
      var c = NextChar();
      // A leading n or N is read as the null literal.
      if (c == 'n' || c == 'N') return (string)ParseNull();
      // Under AllowCast an unquoted scalar is turned into its text, e.g. 12.50 becomes "12.50".
      if (Options.HasFlag(OptionsEnum.AllowCast) && c != '\"' && c != '\'')
      {
        var cast = "";
        ParseValue(null, (prop, type) => cast = ParseType(type).ToString());
        return cast;
      }
      if (c == '\'' && !Options.HasFlag(OptionsEnum.AllowSingleQuote))
      {
        Fail("Expected double-quote but found single-quote; use option AllowSingleQuote");
      }
      // The closing quote must match the opening one, so a double quote inside a single-quoted
      // string is literal.
      var q = c == '\'' ? c : '"';
      AssertNextChar(q);
      if (_pos >= _json.Length) Fail("Unexpected end of JSON");
      var sb = new StringBuilder();
      while ((c = _json[_pos++]) != q)
      {
        if (c == '\\')
          switch (_json[_pos++])
          {
            case '"': c = '"'; break;
            case '\'': c = '\''; break;
            case '\\': c = '\\'; break;
            case '/': c = '/'; break;
            case 'b': c = '\b'; break;
            case 'f': c = '\f'; break;
            case 'n': c = '\n'; break;
            case 'r': c = '\r'; break;
            case 't': c = '\t'; break;
            case 'u': c = (char)int.Parse(_json.Substring(_pos, 4), System.Globalization.NumberStyles.HexNumber); _pos += 4; break;
            default: Fail("Unknown escape sequence"); break;
          }
        sb.Append(c);
        // Checked after every character so an unterminated string fails instead of reading past
        // the end.
        if (_pos >= _json.Length) Fail("Unexpected end of JSON");
      }
      return sb.ToString();
    }

    /// <summary>
    /// "/Date(n)/" is read as n milliseconds after the Unix epoch, e.g. "/Date(86400000)/" is one
    /// day after it; any other text goes to DateTime.Parse with the current culture.
    /// </summary>
    public DateTime ParseDateTime()
    {
      var s = ParseString();
      var m = Regex.Match(s, @"^/Date\((-?\d+)\)/$");
      return m.Success ? new DateTime(1970, 1, 1).AddMilliseconds(double.Parse(m.Groups[1].Value)) : DateTime.Parse(s);
    }

    Regex _number = new Regex(@"(-?([1-9]\d*|0)(\.\d+)?([eE][\+\-]?\d+)?)");
    /// <summary>
    /// Group 1 is the bare number, because named groups are numbered after unnamed ones, so a
    /// Decimal('...') or Decimal("...") wrapper is matched but dropped.
    /// </summary>
    Regex _numberOrDecimalFunction = new Regex(@"(?<f>Decimal\([\'""])?(-?([1-9]\d*|0)(\.\d+)?([eE][\+\-]?\d+)?)(?(f)[\'""]\))");
    public decimal ParseNumber()
    {
      // Under AllowCast a double-quoted string such as "42" is parsed as a number using the
      // invariant culture.
      if (Options.HasFlag(OptionsEnum.AllowCast) && NextChar() == '\"')
      {
        var cast = 0m;
        ParseValue(null, (prop, type) =>
        {
          try
          {
            cast = decimal.Parse(ParseType(type).ToString(), CultureInfo.InvariantCulture);
          }
          catch (Exception) { Fail("Couldn't cast as number"); }
        });
        return cast;
      }
      var r = Options.HasFlag(OptionsEnum.AllowDecimalFunction) ? _numberOrDecimalFunction : _number;
      var m = r.Match(_json, _pos);
      // Regex.Match from _pos may find a later match, so the match must begin exactly at the
      // cursor.
      if (!m.Success || m.Index != _pos) Fail("Expected number");
      _pos += m.Length;
      decimal d;
      double n;
      var s = m.Groups[1].Value;
      // Decimal is tried first to keep exact digits; NumberStyles.Number allows no exponent, so
      // "2.5e2" falls through to double and becomes 250.
      if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return d;
      if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out n)) return (decimal)n;
      Fail("Invalid number");
      return 0;
    }

    Regex _trueOrFalse = new Regex(@"(true|false)");
    Regex _trueOrFalseIgnoreCase = new Regex(@"(true|false)", RegexOptions.IgnoreCase);
    public bool ParseBoolean()
    {
      // Under AllowCast a quoted "true" or "false" is accepted, with case ignored by bool.Parse.
      if (Options.HasFlag(OptionsEnum.AllowCast) && NextChar() == '\"')
      {
        var cast = false;
        ParseValue(null, (prop, type) =>
        {
          try
          {
            cast = bool.Parse(ParseType(type).ToString());
          }
          catch (Exception) { Fail("Couldn't cast as boolean"); }
        });
        return cast;
      }
      var r = Options.HasFlag(OptionsEnum.IgnoreCase) ? _trueOrFalseIgnoreCase : _trueOrFalse;
      var m = r.Match(_json, _pos);
      if (!m.Success || m.Index != _pos) Fail("Expected true or false");
      _pos += m.Length;
      // Lower-cased before comparing, because under IgnoreCase the match may be "TRUE".
      return m.Groups[1].Value.ToLower() == "true";
    }

    /// <summary>
    /// Only peeks, and treats any token starting with n or N as null.
    /// </summary>
    bool IsNull()
    {
      var c = NextChar();
      return c == 'n' || c == 'N';
    }

    Regex _null = new Regex(@"null");
    Regex _nullIgnoreCase = new Regex(@"null", RegexOptions.IgnoreCase);
    public object ParseNull()
    {
      var r = Options.HasFlag(OptionsEnum.IgnoreCase) ? _nullIgnoreCase : _null;
      var m = r.Match(_json, _pos);
      if (!m.Success || m.Index != _pos) Fail("Expected null");
      _pos += m.Length;
      return null;
    }

    /// <summary>
    /// Returns the raw text of the next value after validating it, starting at the cursor, so any
    /// leading whitespace is included.
    /// </summary>
    public string ParseJson()
    {
      var p = _pos;
      ParseValue(null, VerifyOnly);
      return _json.Substring(p, _pos - p);
    }
    #endregion

    #region Parse helpers
    void SkipWhiteSpace()
    {
      // Only space, tab, CR and LF count as whitespace.
      while (_pos < _json.Length && " \t\r\n".IndexOf(_json[_pos]) >= 0)
        _pos++;
    }

    /// <summary>
    /// Peeks at the next significant character without consuming it, and fails at the end of input.
    /// </summary>
    char NextChar()
    {
      SkipWhiteSpace();
      if (_pos >= _json.Length) Fail("Unexpected end of JSON");
      return _json[_pos];
    }

    void AssertNextChar(char c)
    {
      if (NextChar() != c)
        Fail("Expected '" + c + "'");
      _pos++;
    }

    /// <summary>
    /// Marks the cursor with "^^^" and, for long input, keeps a window of up to 200 characters
    /// starting 100 before it; e.g. cursor 500 in 1000 characters shows characters 400 to 599. The
    /// exception is also stored in the Exception field before it is thrown.
    /// </summary>
    public void Fail(string reason)
    {
      var json = _json.Insert(_pos, "^^^");
      if (json.Length > 200) json = _pos - 100 < 0 ? json.Substring(0, 200) : json.Substring(_pos - 100, Math.Min(200, json.Length - (_pos - 100)));
      throw Exception = new Exception(reason + " in json: " + json);
    }
    #endregion

    #region Parse specialized methods
    /// <summary>
    /// The sink is called once per member with its key and must consume the value. After a comma
    /// the loop accepts '}' again, so {"a":1,} is accepted.
    /// </summary>
    public void ParseObject(Sink sink)
    {
      AssertNextChar('{');
      while (true)
      {
        string key;
        switch (NextChar())
        {
          case '\'':
          case '"':
            if (NextChar() == '\'' && !Options.HasFlag(OptionsEnum.AllowSingleQuote))
            {
              Fail("Expected double-quote but found single-quote; use option AllowSingleQuote");
            }
            key = ParseString();
            // CleanPropNames replaces each non-word character with '_' and CamelCase then
            // upper-cases the first letter, so "first-name" becomes "First_name".
            if (Options.HasFlag(OptionsEnum.CleanPropNames)) 
              key = Regex.Replace(key, @"\W", "_");
            if (Options.HasFlag(OptionsEnum.CamelCase)) 
              key = key.Substring(0, 1).ToUpper() + key.Substring(1);
            AssertNextChar(':');
            ParseValue(key, sink);
            break;
          case '}':
            _pos++;
            return;
          default:
            Fail("Unexpected character");
            break;
        }
        if (NextChar() != '}')
          AssertNextChar(',');
      }
    }

    /// <summary>
    /// The sink is called once per element with a null name; as with objects, a trailing comma
    /// before ']' is accepted.
    /// </summary>
    public void ParseArray(Sink sink)
    {
      AssertNextChar('[');
      while (NextChar() != ']')
      {
        ParseValue(null, sink);
        if (NextChar() != ']')
          AssertNextChar(',');
      }
      _pos++;
    }

    /// <summary>
    /// indices is the position path of the current element and maxLengths the largest count seen at
    /// each depth; when requiredRank is set, values must sit exactly that deep. E.g. [[1,2],[3]]
    /// sends keys "0,0", "0,1", "1,0" and returns [2,2].
    /// </summary>
    public List<int> ParseIrregularMultidimensionalArray(Sink sink, int requiredRank = 0)
    {
      AssertNextChar('[');
      var indices = new List<int>() { 0 };
      var maxLengths = new List<int>() { 0 };
      while (true)
      {
        var c = NextChar();
        if (c == '[')
        {
          _pos++;
          indices.Add(0);
          if (indices.Count > maxLengths.Count) maxLengths.Add(0);
          continue;
        }
        if (c == ']')
        {
          _pos++;
          indices.RemoveAt(indices.Count - 1);
          if (indices.Count == 0) return maxLengths;
        }
        else
        {
          if (requiredRank != 0 && indices.Count != requiredRank)
          {
            Fail("Expected rank " + requiredRank + " but found " + indices.Count);
          }
          ParseValue(string.Join(",", indices.Select(i => i.ToString()))  , sink);
        }
        if (NextChar() != ']')
        {
          AssertNextChar(',');
        }
        indices[indices.Count - 1]++;
        if (maxLengths[indices.Count - 1] < (indices[indices.Count - 1])) maxLengths[indices.Count - 1] = (indices[indices.Count - 1]);
      }
    }

    public List<int> ParseIntArray(int expectedLength)
    {
      var l = new List<int>();
      ParseArray((p, d) =>
      {
        // Each element must look like a number; it is truncated to int, and the count must equal
        // expectedLength.
        if (d != DataType.Number) Fail("Expected number");
        l.Add((int)ParseNumber());
      });
      if (l.Count != expectedLength) Fail("Wrong array size");
      return l;
    }

    public List<string> ParseStringArray()
    {
      var l = new List<string>();
      ParseArray((p, d) =>
      {
        if (d != DataType.String) Fail("Expected string");
        l.Add(ParseString());
      });
      return l;
    }
    #endregion

    #region Encode
    StringBuilder _sb = new StringBuilder();
    /// <summary>
    /// One entry per open object or array, holding the text to write before its next item: empty
    /// before the first item, then "," or ":".
    /// </summary>
    Stack<string> _delims = new Stack<string>();
    StreamWriter _sw;
    /// <summary>
    /// Once a stream is set, Append writes there, and WrittenJson returns only what was buffered
    /// before.
    /// </summary>
    public void WriteToStream(StreamWriter sw)
    {
      _sw = sw;
    }
    void Append(string s)
    {
      if (_sw != null) _sw.Write(s);
      else _sb.Append(s);
    }
    /// <summary>
    /// Holds the class instances currently being written; meeting one again inside itself writes
    /// the string "Looping Reference". It is popped afterwards, so the same object at sibling
    /// positions is written in full each time.
    /// </summary>
    Stack<object> _endlessLoopBuster = new Stack<object>();
    public void WriteValue(object obj)
    {
      if (obj == null) { WriteNull(); return; }

      var t = obj.GetType();

      if (t == typeof(string)) { WriteString((string)obj); return; }

      if (t == typeof(char)) { WriteString(((char)obj).ToString()); return; }

      // Enums are written by name, or by numeric value under EnumAsNumber.
      if (t.IsEnum) { if (Options.HasFlag(OptionsEnum.EnumAsNumber)) WriteNumber(Convert.ToDecimal(obj)); else WriteString(obj.ToString()); return; }

      if (t == typeof(DateTime)) { WriteDateTime((DateTime)obj); return; }

      if (t == typeof(byte)) { WriteNumber((byte)obj); return; }

      if (t == typeof(sbyte)) { WriteNumber((sbyte)obj); return; }

      if (t == typeof(int)) { WriteNumber((int)obj); return; }

      if (t == typeof(uint)) { WriteNumber((uint)obj); return; }

      if (t == typeof(short)) { WriteNumber((short)obj); return; }

      if (t == typeof(ushort)) { WriteNumber((ushort)obj); return; }

      if (t == typeof(long)) { WriteNumber((long)obj); return; }

      if (t == typeof(ulong)) { WriteNumber((ulong)obj); return; }

      if (t == typeof(nint)) { WriteNumber((long)(nint)obj); return; }

      if (t == typeof(nuint)) { WriteNumber((ulong)(nuint)obj); return; }

      if (t == typeof(float)) { WriteFloatingPoint((float)obj); return; }

      if (t == typeof(double)) { WriteFloatingPoint((double)obj); return; }

      if (t == typeof(decimal)) { WriteNumber((decimal)obj); return; }

      if (t == typeof(bool)) { WriteBoolean((bool)obj); return; }

      if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
      {
        // Walks the elements in row-major order like an odometer: before an element, '[' opens for
        // each trailing dimension whose index is 0, and afterwards indices increment from the last
        // dimension, closing ']' each time one wraps; int[2,2] {1,2,3,4} gives [[1,2],[3,4]].
        if (t.IsArray && t.GetArrayRank() > 1) //multi-dimensional array - assume irregular
        {
          var ary = (obj as Array);
          var rank = t.GetArrayRank();
          var indices = new int[rank];
          var lengths = Enumerable.Range(0, rank).Select(dim => ary.GetLength(dim)).ToArray();
          foreach (var e in ary)
          {
            var i = rank;
            while (--i >= 0) if (indices[i] != 0) break; else WriteArrayStart();
            WriteValue(e);
            i = rank;
            while (--i >= 0 && ++indices[i] == lengths[i]) { indices[i] = 0; WriteArrayStop(); }
          }
          return;
        }
        WriteArrayStart();
        // Only arrays and List<> reach this branch.
        var l = t.IsArray ? (obj as Array) : (obj as IList);
        foreach (var o in l)
        {
          WriteValue(o);
        }
        WriteArrayStop();
        return;
      }

      if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
      {
        WriteObjectStart();
        foreach (var key in (obj as IDictionary).Keys)
        {
          // Keys are written as strings; DateTime keys use DateTimeFormat or "s".
          WriteObjectProperty(key is DateTime ? ((DateTime)key).ToString(DateTimeFormat ?? "s") : key.ToString());
          WriteValue((obj as IDictionary)[key]);
        }
        WriteObjectStop();
        return;
      }

      if (t.IsClass)
      {
        if (_endlessLoopBuster.Contains(obj))
        {
          WriteString("Looping Reference");
          return;
        }
        _endlessLoopBuster.Push(obj);

        WriteObjectStart();

        // Public fields are written first, then public properties, each in metadata-token order;
        // nulls are skipped, and value-type members equal to their default (an int 0, say) are
        // skipped unless EmitDefaults is set.
        foreach (var f in obj.GetType().GetFields().OrderBy(f => f.MetadataToken))
        {
          var v = f.GetValue(obj);
          var vt = f.FieldType;
          if (v != null && (Options.HasFlag(OptionsEnum.EmitDefaults) || !vt.IsValueType || !v.Equals(Activator.CreateInstance(vt))))
          {
            WriteObjectProperty(f.Name);
            WriteValue(v);
          }
        }

        foreach (var p in obj.GetType().GetProperties().OrderBy(p => p.MetadataToken))
        {
          var named = false;
          try
          { //some C# properties (ex. Type.GenericTypeArguments) may lead to exceptions; try/catch just in case
            var v = p.GetValue(obj, null);
            var vt = p.PropertyType;
            // Properties holding a Type or MethodInfo are also skipped.
            if (v == null || v is Type || v is System.Reflection.MethodInfo || (!Options.HasFlag(OptionsEnum.EmitDefaults) && vt.IsValueType && v.Equals(Activator.CreateInstance(vt))))
            {
              continue;
            }
            WriteObjectProperty(p.Name);
            named = true;
            WriteValue(v);
          }
          catch { if (named) throw; } // only the getter's errors pass
        }

        WriteObjectStop();

        _endlessLoopBuster.Pop();

        return;
      }

      // Sequential-layout structs are written as an array of all instance fields, non-public ones
      // included, e.g. X=1, Y=2 gives [1,2], which is the positional form decoding reads back.
      if (t.Attributes.HasFlag(System.Reflection.TypeAttributes.SequentialLayout))
      {
        var fields = t.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        WriteArrayStart();
        foreach (var f in fields)
        {
          WriteValue(f.GetValue(obj));
        }
        WriteArrayStop();
        return;
      }
      Fail("Unknown type used in JSON");
    }
    #region Encode helpers

    /// <summary>
    /// Writes the container's pending delimiter and replaces it with delim; at top level, where the
    /// stack is empty, nothing is written.
    /// </summary>
    void WriteDelim(string delim)
    {
      if (_delims.Count > 0)
      {
        Append(_delims.Pop());
        _delims.Push(delim);
      }
    }
    #endregion

    #region Encode specialized methods
    public void WriteString(string s)
    {
      WriteDelim(",");
      Append(Encode(s));
    }
    public void WriteDateTime(DateTime dt)
    {
      WriteString(dt.ToString(DateTimeFormat ?? "s"));
    }
    /// <summary>
    /// The invariant culture keeps '.' as the decimal point, and decimal keeps its trailing zeros,
    /// so 1.50m is written as 1.50.
    /// </summary>
    public void WriteNumber(decimal d)
    {
      WriteDelim(",");
      Append(d.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// NaN and infinities become null. Magnitudes below about 7.9e28, the decimal range, are
    /// written through decimal, and larger ones with the round-trip "R" format, e.g. 1e30 as 1E+30.
    /// </summary>
    void WriteFloatingPoint(IConvertible n) // a float or double: as a decimal where it fits
    {
      var d = n.ToDouble(CultureInfo.InvariantCulture);
      if (double.IsNaN(d) || double.IsInfinity(d)) { WriteNull(); return; } // JSON has neither
      if (Math.Abs(d) < 7.9e28) { WriteNumber(n.ToDecimal(CultureInfo.InvariantCulture)); return; }
      WriteDelim(",");
      Append(((IFormattable)n).ToString("R", CultureInfo.InvariantCulture));
    }
    public void WriteObjectStart()
    {
      WriteDelim(",");
      Append("{");
      _delims.Push("");
    }
    /// <summary>
    /// WriteDelim(":") writes the pending "" or "," before the name and leaves ":" pending for the
    /// value; the empty entry pushed around WriteString stops the name itself from writing that
    /// colon, so the value's WriteDelim writes it.
    /// </summary>
    public void WriteObjectProperty(string propertyName)
    {
      // CamelCase lowers the first letter here, the reverse of the upper-casing done when
      // decoding.
      if (Options.HasFlag(OptionsEnum.CamelCase)) propertyName = propertyName.Substring(0, 1).ToLower() + propertyName.Substring(1);
      WriteDelim(":");
      _delims.Push("");
      WriteString(propertyName);
      _delims.Pop();
    }
    public void WriteObjectStop()
    {
      // No delimiter precedes the closing brace; popping drops the finished container's pending
      // entry.
      Append("}");
      _delims.Pop();
    }
    public void WriteArrayStart()
    {
      WriteDelim(",");
      Append("[");
      _delims.Push("");
    }
    public void WriteArrayStop()
    {
      Append("]");
      _delims.Pop();
    }
    public void WriteBoolean(bool b)
    {
      WriteDelim(",");
      Append(b ? "true" : "false");
    }
    public void WriteNull()
    {
      WriteDelim(",");
      Append("null");
    }
    /// <summary>
    /// The text is inserted as given, with only the delimiter added before it.
    /// </summary>
    public void WriteJson(string s)
    {
      WriteDelim(",");
      Append(s);
    }
    /// <summary>
    /// Matches every character outside space through tilde, i.e. control characters and all
    /// non-ASCII text.
    /// </summary>
    static Regex weirdChars = new Regex(@"[^ -~]");

    public string WrittenJson()
    {
      return _sb.ToString();
    }
    #endregion
    #endregion
  }

  /// <summary>
  /// Passed to Warn when decoding meets a name with no matching public field; Pos is the index in
  /// JSON of that member's value, and Object is the instance being filled.
  /// </summary>
  public class JsonWarning
  {
    public string Message;
    public string JSON;
    public object Object;
    public string Property;
    public int Pos;
  }
}
