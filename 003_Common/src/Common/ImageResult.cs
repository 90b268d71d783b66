/*
 * Describes one scanned image with its bytes, text, barcodes and identifiers; TSClient writes one
 * per page as JSON and clears Content before the final reply.
 */
using System;
using System.Collections.Generic;

namespace Tools.Common
{
	public class ImageResult
	{
		public String Url;
		public String Text;
		public String Key;
		public String Token;
		public List<String> Barcodes;
		public Byte[] Content;
		public int StdDev;
		public Int64 FileID;
	}
}
