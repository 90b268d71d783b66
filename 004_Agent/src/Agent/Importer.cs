/*
 * Imports the documents listed in a CSV file as a resumable background job. Each job is saved as
 * jobs/<JobId>.json: the two-argument constructor creates and saves a new job, the one-argument
 * constructor reloads a saved one, and Start runs Process on a new thread. Process reads the
 * header row, then for each later row resolves the file and matches its DocType against the
 * server's forms. It then creates or updates a document, uploads the file as its page, and appends
 * failed rows to a sibling "-failed.csv". The job file is rewritten after every row, and deleting
 * it through DeleteJob stops the run at the next row.
 */
using BribeMex;
using API = BribeMex.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace Agent
{
    /// <summary>
    /// Saved state of one import. Line is the next data row to handle (1 is the first row after the
    /// header), CurrentBytes over TotalBytes gives progress, Failed counts rows written to the
    /// failed file, and Message holds the reason a run ended early.
    /// </summary>
    class ImportJob
    {
        public int Line;
        public int Failed;
        public long TotalBytes;
        public long CurrentBytes;
        public string Path;
        public Session Session;
        public string Message;
    }

    class Importer
    {
        /// <summary>
        /// Relative to the working directory, which Program.Main sets to the executable's folder.
        /// </summary>
        const string JOBS_PATH = "jobs";

        const string FIELD_DOC_TYPE = "DocType";
        const string FIELD_DOC_TITLE = "DocTitle";
        const string FIELD_OVERWRITE = "Overwrite";
        const string FIELD_PATH = "Path";
        /// <summary>
        /// Splits on commas that have an even number of double quotes after them up to the line
        /// end, which means commas outside quoted fields. For example, a,"b,c",d splits into a,
        /// "b,c" and d, and the quotes are trimmed afterwards.
        /// </summary>
        static Regex FieldSeparator = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
        const string FIELD_REASON = "Reason";

        /// <summary>
        /// Creates the jobs folder if needed and starts a thread for every saved .json job. Process
        /// returns at once for a job already marked complete (CurrentBytes &gt;= TotalBytes), so
        /// finished jobs stay on disk until DeleteJob removes them.
        /// </summary>
        public static void ResumeJobs()
        {
            if (!Directory.Exists(JOBS_PATH)) Directory.CreateDirectory(JOBS_PATH);

            var jobs = Directory.GetFiles(JOBS_PATH);
            foreach (var job in jobs)
            {
                if (!job.EndsWith(".json")) continue;

                var importer = new Importer(job);
                importer.Start();
            }
        }

        /// <summary>
        /// Keys each job by its file name without ".json". It expects the jobs folder to exist
        /// already, as ResumeJobs creates it.
        /// </summary>
        public static Dictionary<string, ImportJob> GetJobs()
        {
            var result = new Dictionary<string, ImportJob>();
            var jobs = Directory.GetFiles(JOBS_PATH);
            foreach (var job in jobs)
            {
                if (!job.EndsWith(".json")) continue;
                result[Path.GetFileNameWithoutExtension(job)] = Json.Decode<ImportJob>(Util.ReadAllText(job));
            }
            return result;
        }

        /// <summary>
        /// Removing the file makes the running Importer's next UpdateJob return false, which stops
        /// Process after the current row.
        /// </summary>
        public static void DeleteJob(string jobId)
        {
            var job = Path.Combine(JOBS_PATH, jobId + ".json");
            if (File.Exists(job)) File.Delete(job);
        }

        /// <summary>
        /// Takes JobId from the file name, so later UpdateJob calls overwrite that same file.
        /// </summary>
        public Importer(string path)
        {
            JobId = Path.GetFileNameWithoutExtension(path);
            Job = Json.Decode<ImportJob>(Util.ReadAllText(path));
        }

        /// <summary>
        /// Starts a new job at row 1 with zero progress and TotalBytes set to the CSV size.
        /// FileInfo.Length throws when the CSV is missing. UpdateJob then assigns a fresh JobId and
        /// writes the job file.
        /// </summary>
        public Importer(Session session, string path)
        {
            Job = new ImportJob()
            {
                Session = session,
                Path = path,
                Line = 1,
                TotalBytes = new FileInfo(path).Length,
                CurrentBytes = 0,
                Failed = 0
            };
            UpdateJob();
        }

        protected ImportJob Job;
        protected string JobId;

        /// <summary>
        /// Returns 0 immediately and does not wait for the import.
        /// </summary>
        public int Start()
        {
            var th = new Thread(Process);
            th.Start();

            return 0;
        }

        /// <summary>
        /// The first call, with JobId null, creates a 32-hex-digit id and writes the file. Later
        /// calls write only while the file still exists and return false once it is deleted, which
        /// Process treats as a stop signal. Each write pings "importer" to console subscribers.
        /// </summary>
        public bool UpdateJob()
        {
            if (JobId == null) 
                JobId = Guid.NewGuid().ToString("N");
            else
            {
                if (!File.Exists(JobPath())) return false;
            }

            File.WriteAllText(JobPath(), Json.Encode(Job));

            Program.Server.PublishConsolePing("importer");

            return true;
        }

        protected string JobPath()
        {
            return Path.Combine(JOBS_PATH, JobId + ".json");
        }

        /// <summary>
        /// Sits next to the CSV. For example, C:\in\list.csv with job abc gives
        /// C:\in\list-abc-failed.csv.
        /// </summary>
        protected string JobPathFailed()
        {
            return Path.Combine(Path.GetDirectoryName(Job.Path), Path.GetFileNameWithoutExtension(Job.Path) + "-" + JobId + "-failed.csv");
        }

        /// <summary>
        /// Increments Failed and appends the row with its reason in a last Reason column, writing a
        /// header line first when the file is new. When the input header already ends with Reason,
        /// as in a re-imported failed file, the row's last value is replaced instead of adding a
        /// column.
        /// </summary>
        protected void AddFailed(string[] header, string[] line, string reason)
        {
            Job.Failed++;

            var path = JobPathFailed();

            var lines = new List<string>();

            var hasReason = header.Last().Equals(FIELD_REASON);

            if (!File.Exists(path))
            {
                lines.Add("\"" + string.Join("\",\"", header) + "\"" + (hasReason ? "" : ",\"" + FIELD_REASON + "\""));
            }

            if (hasReason)
            {
                line[line.Length - 1] = reason;
            }
            else
            {
                line = line.Concat(new string[] { reason }).ToArray();
            }

            lines.Add("\"" + string.Join("\",\"", line) + "\"");

            File.AppendAllLines(path, lines);
        }

        /// <summary>
        /// Returns at once for a finished job. Otherwise rows are handled in file order, and
        /// progress is saved after each one.
        /// </summary>
        protected void Process()
        {
            if (Job.CurrentBytes >= Job.TotalBytes)
                return;

            string[] header = null;
            bool stopped = false;

            var client = Util.ClientFromSession(Job.Session);

            var formsMapped = Util.GetDocTypes(client);
            var hasTitle = false;
            var hasOverwrite = false;

            // A null form list or a missing CSV sets Message and skips reading; the completion
            // step below still marks the job finished.
            if (formsMapped == null)
            {
                Job.Message = "Failed to load forms";
            }
            else if (!File.Exists(Job.Path))
            {
                Job.Message = "CSV file not found";
            }
            else
            {
                // Forms are keyed by their code, so the DocType column must hold a form code.
                // ToDictionary throws if two forms share a code.
                var formsLookup = formsMapped.ToDictionary(dt => dt.code);

                using (var sr = new StreamReader(Job.Path))
                {
                    string line;
                    // i counts every line read, header included, so data row n has i == n and is
                    // skipped while i < Job.Line when a job resumes.
                    int i = 0;
                    while (!stopped && (line = sr.ReadLine()) != null)
                    {
                        var data = FieldSeparator.Split(line).Select(f => f.Trim('"')).ToArray();
                        // The first line is always taken as the header. A missing Path or DocType
                        // column sets Message and breaks out, and the job is then marked complete
                        // below.
                        if (header == null)
                        {
                            header = data;
                            if (!header.Contains(FIELD_PATH)) { Job.Message = "Missing field '" + FIELD_PATH + "'"; break; }
                            if (!header.Contains(FIELD_DOC_TYPE)) { Job.Message = "Missing field '" + FIELD_DOC_TYPE + "'"; break; }
                            if (header.Contains(FIELD_DOC_TITLE)) hasTitle = true;
                            if (header.Contains(FIELD_OVERWRITE)) hasOverwrite = true;
                        }
                        else if (i >= Job.Line)
                        {
                            // Maps each header name to the value in the same position. Values
                            // beyond the header are ignored, and for a repeated header name the
                            // later column wins.
                            var fields = new Dictionary<string,string>();
                            for (int f = 0, fCount = header.Length; f < fCount; f++)
                            {
                                fields[header[f]] = f < data.Length ? data[f] : ""; // a short row (a blank line) lacks the last fields
                            }

                            var file = fields[FIELD_PATH];
                            // Relative paths resolve against the CSV's folder.
                            if (!Path.IsPathRooted(file))
                            {
                                file = Path.Combine(Path.GetDirectoryName(Job.Path), file);
                            }
                            var fileType = Path.GetExtension(file);

                            // The checks run in this order, so a row that fails several of them
                            // records only the first reason.
                            if (!File.Exists(file))
                            {
                                AddFailed(header, data, "File not found");
                            }
                            else if (!formsLookup.ContainsKey(fields[FIELD_DOC_TYPE]))
                            {
                                AddFailed(header, data, "DocType not found");
                            }
                            else if (!BribeMex.Util.SupportedTypes.ContainsKey(fileType))
                            {
                                AddFailed(header, data, "File type not supported");
                            }
                            else
                            {
                                var docType = formsLookup[fields[FIELD_DOC_TYPE]];

                                var values = new List<API.Value>();

                                // Only columns whose header equals a field id of the chosen form
                                // become values. Path, DocType and the other control columns are
                                // dropped unless a form field uses the same id.
                                foreach (var field in docType.fields)
                                {
                                    if (fields.ContainsKey(field.id))
                                    {
                                        values.Add(new API.Value()
                                        {
                                            field = field.id,
                                            value = fields[field.id]
                                        });
                                    }
                                }

                                // Without a DocTitle column the document is named after the file,
                                // for example scan1.pdf.
                                var document = new API.Document()
                                {
                                    name = hasTitle ? fields[FIELD_DOC_TITLE] : Path.GetFileName(file),
                                    type = docType.id,
                                    values = values
                                };

                                // Overwrite defaults to true. Only "no" in any letter case turns
                                // it off, so "false" or an empty cell still overwrite.
                                var overwrite = hasOverwrite ? !fields[FIELD_OVERWRITE].ToLower().Equals("no") : true;

                                API.Document doc = null;

                                var errSearch = false;
                                if (overwrite)
                                {
                                    try
                                    {
                                        // Looks for an existing document by exact name through the
                                        // filter "name:s:<name>". When several match, the first
                                        // result is used.
                                        var docFound = client.GetDocuments(new API.ListRequest() { filter = "name:s:" + document.name });
                                        if (docFound.result.Count > 0)
                                        {
                                            doc = docFound.result[0];
                                        }
                                    }
                                    catch (API.Exception e)
                                    {
                                        Util.Log(e);
                                        errSearch = true;
                                    }
                                }

                                // A failed search fails the row, so nothing is created or updated
                                // for it.
                                if (overwrite && errSearch)
                                {
                                    AddFailed(header, data, "Failed to search document");
                                }
                                else
                                {
                                    var overwritePages = false;
                                    var errUpdate = false;

                                    // An existing document gets its name and values saved. The
                                    // file is uploaded only if the document has no pages yet, so
                                    // existing pages are left untouched.
                                    if (doc != null)
                                    {
                                        doc.name = document.name;
                                        doc.UpdateValues(document.values);

                                        try
                                        {
                                            doc.Save();
                                        }
                                        catch(Exception e)
                                        {
                                            AddFailed(header, data, "Failed to update document: " + e.Message);
                                            errUpdate = true;
                                        }

                                        try
                                        {
                                            overwritePages = !errUpdate && doc.GetPages().files.Count == 0;
                                        }
                                        catch (Exception e)
                                        {
                                            AddFailed(header, data, "Failed to get document pages: " + e.Message);
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // A newly created document always gets the file
                                            // uploaded as its page.
                                            doc = client.CreateDocument(document);
                                            overwritePages = true;
                                        }
                                        catch (Exception e)
                                        {
                                            AddFailed(header, data, "Failed to create document: " + e.Message);
                                        }
                                    }

                                    // overwritePages is true only when doc holds a created
                                    // document, or an updated one with no pages, so doc is not
                                    // null here.
                                    if (overwritePages)
                                    {
                                        var uploadFile = new UploadFile()
                                        {
                                            DocId = doc.id.ToString(),
                                            File = new FileData()
                                            {
                                                Name = document.name,
                                                ContentType = BribeMex.Util.SupportedTypes[fileType],
                                                Content = File.ReadAllBytes(file)
                                            }
                                        };

                                        // A null result from Util.UploadFile is recorded against
                                        // the row.
                                        var uploaded = Util.UploadFile(client, uploadFile);
                                        if (uploaded == null)
                                        {
                                            AddFailed(header, data, "Failed to create document");
                                        }
                                    }                                    
                                }
                            }

                            // ReadLine strips the line break, so the line's byte count leaves it
                            // out. CurrentBytes therefore stays below TotalBytes until the
                            // completion step sets them equal.
                            Job.CurrentBytes += Encoding.ASCII.GetByteCount(line);
                            Job.Line++;

                            // False means the job file was deleted, so the loop ends and the
                            // completion step is skipped.
                            if (!UpdateJob()) stopped = true;
                        }

                        i++;
                    }
                }
            }

            // Reached after the last row or after an early error. In both cases the job is marked
            // complete, so ResumeJobs will not redo it.
            if (!stopped)
            {
                Job.CurrentBytes = Job.TotalBytes;
                UpdateJob();
            }
        }
    }
}
