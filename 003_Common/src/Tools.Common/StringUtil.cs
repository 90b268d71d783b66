/*
 * Reversible string encryption: Crypt encodes text as UTF-16, encrypts it with DES under the fixed
 * key and IV below, and returns Base64; Decrypt reverses each step. Also holds a TWAIN command
 * record.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Tools.Common
{
    public static class StringUtil
    {
        static byte[] key = new byte[] {
            0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08
        };

        static byte[] iv = new byte[] {
            0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08
        };
        /// <summary>
        /// Encrypts the text with DES and returns it as Base64.
        /// </summary>
        public static string Crypt(this string text)
        {
            DES des = DES.Create();
            byte[] toBytes = Encoding.Unicode.GetBytes(text);
            ICryptoTransform ct = des.CreateEncryptor(key, iv);
            byte[] encByte = ct.TransformFinalBlock(toBytes, 0, toBytes.Length);
            return System.Convert.ToBase64String(encByte);
        }
        public static string Decrypt(this string text)
        {
            DES des = DES.Create();
            byte[] encBytes = Convert.FromBase64String(text);
            ICryptoTransform ct = des.CreateDecryptor(key, iv);
            byte[] plainTxt = ct.TransformFinalBlock(encBytes, 0, encBytes.Length);
            return Encoding.Unicode.GetString(plainTxt);
        }
    }

    // TWAIN Commands
    public class TwainCommand
    {
        public string Command;
        public string Response;
        public System.Threading.AutoResetEvent CmdWait;
    }
}
