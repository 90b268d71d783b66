/*
 * Builds wire frames: the type tag's UTF-8 bytes, the payload length as a 4-byte BitConverter int
 * in host byte order, then the payload. A final frame also gets a terminator, which is the same
 * tag followed by a zero length. The object overload serializes the payload to JSON, then frames
 * the UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BribeMex;

namespace Scan
{
    /// <summary>
    /// Frame: type tag (UTF-8) + payload length (4 B) + payload.
    /// A final frame is followed by an empty frame of the same type.
    /// </summary>
    public class Transport
    {
        public const string TYPE_JSON_REQ = "Q";
        public const string TYPE_PING = "P";
        public const string TYPE_JSON_ERR = "E";
        public const string TYPE_JSON = "J";
        public const string TYPE_BINARY = "B";

        // JSON
        public static byte[] Encode(string t, object payload, bool final = true)
        {
            string json = Json.Encode(payload);
            return Encode(t, Encoding.UTF8.GetBytes(json), final);
        }
        /// <summary>
        /// Example: tag "J" with a 5-byte payload and final set gives 1 + 4 + 5 bytes plus a 1 + 4
        /// byte terminator, 15 in all. The tag has no length prefix, so readers depend on the
        /// one-character tags.
        /// </summary>
        public static byte[] Encode(string t, byte[] payload, bool final = true)
        {
            var outBytes = new List<byte>();
            outBytes.AddRange(Encoding.UTF8.GetBytes(t));
            outBytes.AddRange(BitConverter.GetBytes(payload.Length));
            outBytes.AddRange(payload);

            if (final)
            {
                outBytes.AddRange(Encoding.UTF8.GetBytes(t));
                outBytes.AddRange(BitConverter.GetBytes(0));
            }

            return outBytes.ToArray();
        }
    }
}
