/*
 * Plain data classes with public fields. Session holds the web app address and credentials,
 * UploadFile and FileData describe one queued upload and its bytes, and Config, WatchConfig and
 * DirToDocType describe folder-watch settings. Controller writes Session as JSON, and Server does
 * the same for UploadFile.
 */
using System.Collections.Generic;

namespace Agent
{
    public class Session
    {
        public string BaseUrl;
        public string LocalUrl ;
        public string Token;
        public string OrgId;
        public string UserAgent;
    }

    public class UploadFile
    {
        public string ConnectionId;
        public string DocId;
        public string BroadcastId;
        public string Scanner;
        public FileData File;
        public bool Replace;
        public int Pages;
        /// <summary>
        /// 0 means no sequence number yet, and Server.Enqueue then assigns the next one. The queue
        /// file name and reload order depend on it.
        /// </summary>
        public long Seq;
    }

    public  class FileData
    {
        public string Name;
        public string ContentType;
        public byte[] Content;
    }

    public class DirToDocType
    {
        public string dir;
        public long? docType;
    }

    public class Config
    {
        public List<WatchConfig> WatchConfigs; 
    }

    public class WatchConfig
    {
        public string path;
        public string filter;
        public List<DirToDocType> dirToDocType;
        public long? setStore;
        public long? setForm;
        public long? errorFolder;
        public bool syncDir;
        public bool openOnSync;
        public bool deleteOnSync;
        public bool appendSameFile;
        public bool extractPdfText;
        public bool autoRotate;
        public bool withOcr;
        public bool decodeBarcode;
        public bool decodeBarcodes;
        public bool createShortcut;
        public int? blankDev;
        public int? maxAttempts;
        public bool alertMaxAttempts;
    }   
 }
