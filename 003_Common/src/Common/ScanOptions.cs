/*
 * Settings for one scan, decoded from the JSON options argument of a StartScan request; an empty
 * argument gives a default instance with null strings and false flags.
 */
using System;
using System.Collections.Generic;

namespace Tools.Common
{
	public class ScanOptions
	{
		public String OrgId;
		public String BaseUrl;
		public String Token;
		public String Scanner;
		public String Mode;
		public String Size;
		public bool AutoRotate;
		public bool WithOCR;
		public bool UseBase64;
		public bool DirectUpload;
		public bool AutoCrop;
		public List<String> Barcodes;
		public NTwainCommon.NTwainOption ScanOption;
	}
}
