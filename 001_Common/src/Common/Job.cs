/*
 * Keeps a process-wide list of background jobs with their status, progress, timestamps, results
 * and two kinds of encrypted payload, and stores them on disk in two tiers. Persistent jobs made
 * by newJob go into a shared static list guarded by _jobsLocker. saveHotJobs rewrites that whole
 * list as one JSON array whenever the list or any job in it is dirty, and loadHotJobs reads it
 * back, turning jobs left Running into Stopped. dumpHotJobs moves completed jobs untouched for 30
 * days into an append-only cold file holding one JSON object per line, which FindJob, listJobs,
 * cancelJobs and deleteJobs scan alongside the hot list. Status changes go through _setStatus
 * under a per-job lock, which stamps start, finish and completion times and sets the dirty flag
 * that saving clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class Job : IJsonifiable
    {
        public static readonly String JhdLxcaIpAddress = "LxcaIpAddress";
        public static readonly String JhdLxcaUsername = "LxcaUsername";
        public static readonly String JhdLxcaPassword = "LxcaPassword";

        /// <summary>
        /// Set by every mutating setter and by _setStatus, and cleared by fromJson and by
        /// saveHotJobs after a successful write; saveHotJobs uses it to skip rewriting the file
        /// when nothing changed.
        /// </summary>
        private bool _dirty;
        private String _jobId;
        private String _parentJobId;
        private String _familyId;
        private String _name;
        private String _operation;
        private byte[] _sensitiveData;
        private String _customData;
        /// <summary>
        /// Ticks of the scheduled UTC time; 0 means not scheduled, which is what IsScheduled tests.
        /// </summary>
        private long _scheduledTicksUTC;
        private bool _persistent;
        private DateTime _createdUTC;
        private DateTime _startedUTC;
        private DateTime _finishedUTC;
        private DateTime _lastModifiedUTC;
        private String _status;
        private String _message;
        /// <summary>
        /// Together with _currentProgressRatio this maps the raw _progress value into a slice of
        /// the overall 0–99 range; see the Progress getter.
        /// </summary>
        private int _currentProgressBase;
        private int _progress;
        /// <summary>
        /// A completed job counts as Expired once 600 seconds (10 minutes) have passed since
        /// _completeTime.
        /// </summary>
        public const int YieldTimeoutInSeconds = 600;
        /// <summary>
        /// Seconds since the epoch at the moment _setStatus moved the job into a finished state;
        /// fromJson does not restore it, so restored jobs keep 0.
        /// </summary>
        private long _completeTime;
        /// <summary>
        /// Values are the byte arrays produced by Security's in-memory encryption, and
        /// getHiddenData decrypts them on read.
        /// </summary>
        private Dictionary<String, byte[]> _hiddenData = new Dictionary<String, byte[]>();
        private readonly object _lockStatus = new object();
        private object _result;
        /// <summary>
        /// 2592000 seconds is 30 days; dumpHotJobs moves a completed job to the cold file once its
        /// last modification is at least this old.
        /// </summary>
        private const int SecondsSerialization = 2592000;

        /// <summary>
        /// The hot list is shared by all threads; additions and removals take _jobsLocker, and
        /// saveHotJobs writes the whole list out.
        /// </summary>
        private static List<Job> _gJobs = new List<Job>();
        private static object _jobsLocker = new object();
        /// <summary>
        /// Set when a job is added to or removed from the list, so a removal alone still makes
        /// saveHotJobs rewrite the file even when no job is dirty.
        /// </summary>
        private static bool _gDirty = false;
        private static readonly String HotJobsFilePath = Path.Combine(AppConfig.GetAppDataPath(), "evritra.xci.wac.hot-jobs.txt");
        /// <summary>
        /// Serialises saveHotJobs calls; it is always taken before _jobsLocker.
        /// </summary>
        private static object _saveLocker = new object();

        public bool Hot
        {
            get
            {
                // Matches by id ignoring case against the hot list, so a job rebuilt from the cold
                // file by FindJob reports false.
                return _gJobs.Find(x => x.JobId.Equals(this.JobId, StringComparison.OrdinalIgnoreCase)) != null;
            }
        }

        public bool Dirty
        {
            get { return _dirty; }
        }

        public String JobId
        {
            get { return _jobId; }
        }

        public String ParentJobId
        {
            get
            {
                return _parentJobId;
            }
            // Setting a parent copies the parent's FamilyId when FindJob can locate the parent in
            // the hot list or the cold file, so every job in a chain shares the root's id.
            // Example: A has no parent, so its FamilyId is A; B with parent A gets _familyId A; C
            // with parent B gets B.FamilyId, which is also A. If the parent is not found,
            // _familyId is left as it was.
            set
            {
                _parentJobId = value;
                if (!string.IsNullOrEmpty(value))
                {
                    Job parentJob = Job.FindJob(value);
                    if (parentJob != null)
                    {
                        _familyId = parentJob.FamilyId;
                    }
                }
            }
        }

        public String FamilyId
        {
            get
            {
                // Fallback order: a stored family id first, then the parent id, and with neither
                // the job's own id.
                return string.IsNullOrEmpty(_familyId) ? (string.IsNullOrEmpty(ParentJobId) ? JobId : ParentJobId) : _familyId;
            }
        }

        public String Name
        {
            get { return _name; }
        }

        public String Operation
        {
            get { return _operation; }
        }

        /// <summary>
        /// Plain auto-property; assigning it does not mark the job dirty.
        /// </summary>
        public JToken JobData { get; set; }

        /// <summary>
        /// Held only as an encrypted byte array, and each get decrypts and parses it again;
        /// assigning null clears it.
        /// </summary>
        public JToken SensitiveData
        {
            get
            {
                return _sensitiveData == null ? null : JsonUtil.loadJToken(Security.decryptSimpleString(_sensitiveData));
            }
            set
            {
                _sensitiveData = value == null ? null : Security.encryptSimpleStringInMemory(JsonConvert.SerializeObject(value, Formatting.None));
            }
        }

        /// <summary>
        /// Decrypts the in-memory form and re-encrypts it with the persistence variant, producing
        /// the string ToJSON writes under "sensitiveData"; returns null when no data is held.
        /// </summary>
        public string serializeSensitiveData()
        {
            JToken st = this.SensitiveData;
            return st == null ? null : Security.encryptSimpleStringForPersistence(JsonConvert.SerializeObject(st, Formatting.None));
        }

        /// <summary>
        /// Reverses serializeSensitiveData: the persisted string is decrypted, parsed, and assigned
        /// back through the setter, which encrypts it again in memory; a null decrypt result clears
        /// the data.
        /// </summary>
        public void deserializeSensitiveData(String data)
        {
            data = Security.decryptSimpleString(data);
            this.SensitiveData = data == null ? null : JToken.Parse(data);
        }

        public Dictionary<String, byte[]> HiddenData
        {
            // Returns a new dictionary, so adding or removing keys on it does not affect the job;
            // the byte arrays inside are the same objects as those held by the job.
            get
            {
                return _hiddenData.ToDictionary(x => x.Key, x => x.Value);
            }
            // Replaces every entry with the given byte arrays as they are, without encrypting
            // them, and getHiddenData will later decrypt them as if setHiddenData had produced
            // them; null leaves the dictionary empty.
            set
            {
                this._hiddenData.Clear();
                if (value != null)
                {
                    foreach (string key in value.Keys)
                    {
                        this._hiddenData.Add(key, value[key]);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the key or overwrites its existing value, encrypting the value in memory in both
        /// cases.
        /// </summary>
        public void setHiddenData(String key, String value)
        {
            if (!_hiddenData.Keys.Contains(key))
            {
                _hiddenData.Add(key, Security.encryptSimpleStringInMemory(value));
            }
            else
            {
                _hiddenData[key] = Security.encryptSimpleStringInMemory(value);
            }
        }

        public String getHiddenData(String key)
        {
            // Returns null for a key that is not present.
            return _hiddenData.Keys.Contains(key) ? Security.decryptSimpleString(_hiddenData[key]) : null;
        }

        /// <summary>
        /// Each entry is decrypted and re-encrypted with the persistence variant, then stored as an
        /// object {"k": key, "v": value} in a compact JSON array string; an empty dictionary gives
        /// "[]".
        /// </summary>
        public string serializeHiddenData()
        {
            JArray jHiddenData = new JArray();
            foreach (String k in this._hiddenData.Keys)
            {
                jHiddenData.Add(new JObject
                {
                    {"k", k},
                    {"v", Security.encryptSimpleStringForPersistence(this.getHiddenData(k))}
                });
            }
            return JsonConvert.SerializeObject(jHiddenData, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Entries are merged into the current ones through setHiddenData, so a key that is already
        /// present is overwritten and keys absent from the data are kept.
        /// </summary>
        public void deserializeHiddenData(String data)
        {
            var t = JsonUtil.loadJArray(data);
            if (t != null)
            {
                foreach (JObject j in t)
                {
                    this.setHiddenData((j["k"]).ToString(), Security.decryptSimpleString((j["v"]).ToString()));
                }
            }
        }

        public String CustomData
        {
            get { return _customData; }
        }

        public DateTime ScheduledUTC
        {
            // When the job is not scheduled this returns the DateTime of zero ticks, which is
            // DateTime.MinValue.
            get { return new DateTime(_scheduledTicksUTC, DateTimeKind.Utc); }
        }

        public bool IsScheduled
        {
            get { return _scheduledTicksUTC > 0; }
        }

        public bool Persistent
        {
            get { return _persistent; }
        }

        public DateTime CreatedUTC
        {
            get { return _createdUTC; }
        }

        private void setCreated(string utc)
        {
            // AdjustToUniversal converts any offset in the text to UTC, and SpecifyKind then marks
            // the result as Utc; the "u" strings written by ToJSON end in Z, so they round-trip.
            // Null or unparsable text throws.
            this._createdUTC = DateTime.SpecifyKind(DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
                                        DateTimeKind.Utc);
        }

        public DateTime StartedUTC
        {
            get
            {
                return _startedUTC;
            }
        }

        /// <summary>
        /// With no argument the current UTC time is used; otherwise the text is parsed the same way
        /// as in setCreated.
        /// </summary>
        private void setStarted(String utc = null)
        {
            this._startedUTC = utc == null ? DateTime.UtcNow : DateTime.SpecifyKind(DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
                                        DateTimeKind.Utc);
        }

        public DateTime FinishedUTC
        {
            get { return _finishedUTC; }
        }

        private void setFinished(String utc = null)
        {
            this._finishedUTC = utc == null ? DateTime.UtcNow : DateTime.SpecifyKind(DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), DateTimeKind.Utc);
        }

        public DateTime ModifiedUTC
        {
            get { return _lastModifiedUTC; }
        }

        private void setLastModified(String utc)
        {
            this._lastModifiedUTC = DateTime.SpecifyKind(DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), DateTimeKind.Utc);
        }

        /// <summary>
        /// Sets the status as a single step under the per-job lock and returns whether the change
        /// was applied. A state JobState does not accept throws. A completed job never changes
        /// again, a Running job never goes back to Pending, and a non-empty onStatus turns the call
        /// into a compare-and-set that only acts when the current status equals onStatus exactly.
        /// Setting the current status again still returns true and marks the job dirty.
        /// </summary>
        private bool _setStatus(String value, String onStatus = null)
        {
            lock (this._lockStatus)
            {
                if (!JobState.isValidState(value))
                {
                    throw new ArgumentOutOfRangeException();
                }

                // Rejections return false and leave times, progress and the dirty flag untouched.
                if (this.Completed || (_status == JobState.Running && value == JobState.Pending))
                {
                    return false;
                }

                if (!String.IsNullOrEmpty(onStatus) && !_status.Equals(onStatus))
                {
                    return false;
                }

                // Leaving Pending stamps the start time, so Pending to Cancelled stamps both the
                // start and the finish time in the same call.
                if (JobState.isPending(_status) && !JobState.isPending(value))
                {
                    this.setStarted(null);
                }

                if (!JobState.isFinished(_status) && JobState.isFinished(value))
                {
                    setFinished();
                }

                _status = value;

                // The status has already been assigned at this point, so Completed is now true and
                // the Progress setter stores 100.
                if (this.Completed)
                {
                    Progress = 100;
                    this._completeTime = MiscUtil.GetUtcSecondsSinceEpoch();
                }

                this._lastModifiedUTC = DateTime.UtcNow;
                this._dirty = true;
            }
            return true;
        }

        public String Status { get { return _status; } }

        /// <summary>
        /// Example: loadHotJobs calls setStatus(Stopped, Running), which only changes jobs whose
        /// saved status was Running.
        /// </summary>
        public bool setStatus(String jobStatus, String currentStatus = null)
        {
            return _setStatus(jobStatus, currentStatus);
        }

        public String Message
        {
            get { return _message; }
            // Each assignment marks the job dirty, even when the text is unchanged.
            set
            {
                _message = value;
                this._lastModifiedUTC = DateTime.UtcNow;
                this._dirty = true;
            }
        }

        public List<String> descriptions
        {
            get
            {
                return _descriptions;
            }
            // Only replacing the list marks the job dirty; adding items to the list returned by
            // the getter does not.
            set
            {
                _descriptions = value;
                this._lastModifiedUTC = DateTime.UtcNow;
                this._dirty = true;
            }
        }

        private List<String> _descriptions = new List<string>();
        private int _currentProgressRatio = 100;

        /// <summary>
        /// Defines the slice of overall progress that the next phase of work reports into, running
        /// from progressBase to progressBase + progressRatio. It throws when the base is negative,
        /// the ratio is below 1, or the sum exceeds 100. A change to either value resets the raw
        /// progress to 0 so the setter can rise again inside the new slice; passing the same values
        /// changes nothing.
        /// </summary>
        public void SetCurrentProgressParameters(int progressBase, int progressRatio)
        {
            if (progressBase < 0 || progressRatio < 1 || progressBase + progressRatio > 100)
            {
                throw new Exception();
            }

            if (progressBase != this._currentProgressBase || progressRatio != this._currentProgressRatio)
            {
                this._currentProgressBase = progressBase;
                this._currentProgressRatio = progressRatio;
                this._progress = 0;
                this._lastModifiedUTC = DateTime.UtcNow;
                this._dirty = true;
            }
        }

        public int Progress
        {
            get
            {
                if (this.Completed)
                {
                    return 100;
                }
                else
                {
                    // Example: with base 40 and ratio 50, a raw value of 60 gives 60*50/100 + 40 =
                    // 70, and a raw value of 99 gives 49 + 40 = 89 because of integer division.
                    // With the default base 0 and ratio 100 the raw value passes through
                    // unchanged. The result is capped at 99 until the job is completed.
                    int p = ((_progress * _currentProgressRatio) / 100) + _currentProgressBase;
                    return p < 0 ? 0 : p > 99 ? 99 : p;
                }
            }
            set
            {
                // The raw value is clamped to 0–99 (100 once the job is completed) and is stored
                // only when it is higher than the current raw value, so progress never moves
                // backwards except through the reset in SetCurrentProgressParameters.
                int p = this.Completed ? 100 :  (value < 0 ? 0 : (value > 99 ? 99 : value));
                if (p > this._progress)
                {
                    this._progress = p;
                    this._lastModifiedUTC = DateTime.UtcNow;
                    this._dirty = true;
                }
            }
        }

        public bool Completed
        {
            get { return JobState.isFinished(_status); }
        }

        public bool Expired
        {
            // True only for completed jobs whose _completeTime is more than YieldTimeoutInSeconds
            // in the past.
            get { return this.Completed && (MiscUtil.GetUtcSecondsSinceEpoch() - _completeTime > YieldTimeoutInSeconds); }
        }

        public object Result
        {
            get { return _result; }
            // Any object can be stored, but ToJSON writes it only when it is a JToken and writes
            // null otherwise.
            set
            {
                _result = value;
                this._lastModifiedUTC = DateTime.UtcNow;
                this._dirty = true;
            }
        }

        /// <summary>
        /// Private constructor used by newJob and fromJson. A missing id becomes a new GUID of 32
        /// hex digits with no hyphens, and an empty schedule means not scheduled. The job starts
        /// Pending and dirty, and its start and finish times stay DateTime.MinValue until
        /// _setStatus stamps them.
        /// </summary>
        private Job(String name,
                        String jobOperation,
                            JToken jobData,
                                JToken sensitiveData,
                                    String customData,
                                        String scheduledUTC = null,
                                            bool persistent = false,
                                                String jobId = null)
        {
            _jobId = String.IsNullOrEmpty(jobId) ? Guid.NewGuid().ToString("N") : jobId;
            _name = name;
            _operation = jobOperation;
            JobData = jobData;
            SensitiveData = sensitiveData;
            _customData = customData;

            _scheduledTicksUTC = String.IsNullOrEmpty(scheduledUTC) ? 0 :
                                DateTime.SpecifyKind(DateTime.Parse(scheduledUTC, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
                                            DateTimeKind.Utc).Ticks;
            _persistent = persistent;

            _createdUTC = DateTime.UtcNow;

            _status = JobState.Pending;
            _progress = 0;

            _message = String.Empty;
            _result = null;

            _lastModifiedUTC = DateTime.UtcNow;
            _dirty = true;
        }

        /// <summary>
        /// The first optional argument, when true, omits the secret fields and lastModified, and
        /// the second, when true, adds the "hot" flag; a non-bool argument throws. With no
        /// arguments the full form without "hot" is produced, which is what saveHotJobs writes.
        /// Times use the "u" pattern, so unstarted jobs write MinValue for "started" and
        /// "finished".
        /// </summary>
        public JObject ToJSON(params Object[] args)
        {
            bool bNoSensitiveData = false;
            bool bHot = false;
            if (args != null)
            {
                if (args.Length >= 1)
                {
                    if (args[0] is bool)
                    {
                        bNoSensitiveData = (bool)args[0];
                    }
                    else
                    {
                        throw new ArgumentException("Job.ToJSON(bool, bool) requires two boolean arguments");
                    }

                }
                if (args.Length >= 2)
                {
                    if (args[1] is bool)
                    {
                        bHot = (bool)args[1];
                    }
                    else
                    {
                        throw new ArgumentException("Job.ToJSON(bool, bool) requires two boolean arguments");
                    }
                }
            }

            JObject j = new JObject()
            {
                {"jobId",                    JobId},
                {"name",                     Name},
                {"operation",                Operation},
                {"jobData",                  JobData},
                {"customData",               CustomData},
                {"scheduled",                IsScheduled ? ScheduledUTC.ToString("u") : null},
                {"created",                  CreatedUTC.ToString("u")},
                {"started",                  StartedUTC.ToString("u")},
                {"finished",                 FinishedUTC.ToString("u")},
                {"status",                   Status},
                {"progress",                 Progress},
                {"message",                  Message},
                {"descriptions",             descriptions == null ? null : new JArray{descriptions}},
                {"returnValue",              Result as JToken},
                {"parentJobId",              ParentJobId},
                {"familyId",                 FamilyId}
            };
            // Hot looks the job up in the shared list, which is why listJobs asks for it.
            if (bHot)
            {
                j.Add("hot", Hot);
            }
            // Only the full form carries these three fields. Cold-file lines are written without
            // them, so a job read back from the cold file has no secrets, and its ModifiedUTC is
            // the time fromJson rebuilt it.
            if (!bNoSensitiveData)
            {
                j.Add("sensitiveData",  serializeSensitiveData());
                j.Add("hiddenData",     serializeHiddenData());
                j.Add("lastModified",   this._lastModifiedUTC.ToString("u"));
            }

            return j;
        }

        /// <summary>
        /// Appends without looking for an existing entry with the same id; a null job is returned
        /// as it is and not added. The job is returned so callers can chain on it.
        /// </summary>
        private static Job addJobList(Job job)
        {
            if (job != null)
            {
                lock (Job._jobsLocker)
                {
                    Job._gJobs.Add(job);
                    Job._gDirty = true;
                }
            }
            return job;
        }

        /// <summary>
        /// Removes the given object only when the list holds it, and only then marks the list
        /// dirty.
        /// </summary>
        private static void removeFromJobList(Job job)
        {
            lock (Job._jobsLocker)
            {
                if (Job._gJobs.Contains(job))
                {
                    Job._gJobs.Remove(job);
                    Job._gDirty = true;
                }
            }
        }

        /// <summary>
        /// Only persistent jobs join the hot list, so non-persistent jobs are never saved and are
        /// invisible to FindJob, listJobs, cancelJobs and deleteJobs.
        /// </summary>
        public static Job newJob( String name,
                                    String jobOperation,
                                        JToken jobData,
                                            JToken sensitiveData,
                                                String customData,
                                                    String scheduledUTC = null,
                                                        bool persistent = false,
                                                            String jobId = null)
        {
            Job job = new Job(name, jobOperation, jobData, sensitiveData, customData, scheduledUTC, persistent, jobId);
            if (persistent)
            {
                addJobList(job);
            }
            return job;
        }

        /// <summary>
        /// Creates an unnamed, non-persistent child job; its family id comes from the parent
        /// through the ParentJobId setter.
        /// </summary>
        public static Job newJob(String parentId)
        {
            Job job = newJob(null, null, null, null, null);
            job.ParentJobId = parentId;
            return job;
        }

        /// <summary>
        /// Rebuilds a job from either the full or the reduced ToJSON form. A missing jobId, name,
        /// operation, created, status or progress key throws.
        /// </summary>
        private static Job fromJson(JObject jJob)
        {
            //to be persistent
            String jobId = jJob["jobId"].ToString();

            //to restore to a new job
            String name = jJob["name"].ToString();
            String operation = jJob["operation"].ToString();
            JToken jobData = jJob["jobData"];
            String customData = jJob.Property("customData") != null && jJob["customData"] != null ? jJob["customData"].ToString() : null;
            String scheduledUTC = jJob.Property("scheduled") != null && jJob["scheduled"] != null ? jJob["scheduled"].ToString() : null;

            String createdUTC = jJob["created"].ToString();
            // A missing start or finish time falls back to the creation time.
            String startedUTC = jJob.Property("started") != null ? jJob["started"].ToString() : createdUTC;
            String finishedUTC = jJob.Property("finished") != null ? jJob["finished"].ToString() : createdUTC;

            //to restore to the status of the original job
            String status = jJob["status"].ToString();

            //to restore to the progress of the original job
            int progress = jJob["progress"].ToObject<int>();

            //to restore to the return value of the original job
            String message = jJob.Property("message") != null && jJob["message"] != null ? jJob["message"].ToString() : null;
            List<String> descriptions = jJob.Property("descriptions") != null && jJob["descriptions"] != null && ((jJob["descriptions"] is JArray)) ? (jJob["descriptions"] as JArray).ToObject<List<String>>() : null;
            JToken returnValue = jJob["returnValue"];

            String parentJobId = jJob.Property("parentJobId") != null && jJob["parentJobId"] != null ? jJob["parentJobId"].ToString() : null;
            String familyId = jJob.Property("familyId") != null && jJob["familyId"] != null ? jJob["familyId"].ToString() : null;

            //create a temporary job. JobId has to be set
            Job job = new Job(name, operation, jobData, null, customData, scheduledUTC, true, jobId);

            //to restore to the original job
            job._dirty = false;
            // The status is assigned directly, bypassing _setStatus, so no times are stamped and
            // no transition rules are checked.
            job._status = status;
            // ToJSON stored the mapped Progress, and since base and ratio are not saved they are
            // back at 0 and 100, so a stored 70 reads back as 70.
            job._progress = progress;
            job.setCreated(createdUTC);
            job.setStarted(startedUTC);
            job.setFinished(finishedUTC);
            job._message = message;
            job._descriptions = descriptions;
            job._result = returnValue;
            // The setter may call FindJob and so read the cold file to find the parent's family
            // id.
            if (!string.IsNullOrEmpty(parentJobId))
            {
                job.ParentJobId = parentJobId;
            }
            // The stored family id is used only when the parent lookup did not supply one.
            if (string.IsNullOrEmpty(job._familyId) && !string.IsNullOrEmpty(familyId))
            {
                job._familyId = familyId;
            }

            // Present only in the full form written by saveHotJobs.
            String sensitiveData = jJob.Property("sensitiveData") != null && jJob["sensitiveData"] != null ? jJob["sensitiveData"].ToString() : null;
            if (!String.IsNullOrEmpty(sensitiveData))
            {
                job.deserializeSensitiveData(sensitiveData);
            }
            
            String hiddenData = jJob.Property("hiddenData") != null && jJob["hiddenData"] != null ? jJob["hiddenData"].ToString() : null;
            if (!String.IsNullOrEmpty(hiddenData))
            {
                job.deserializeHiddenData(hiddenData);
            }

            String lastModifiedUTC = jJob.Property("lastModified") != null && jJob["lastModified"] != null ? jJob["lastModified"].ToString() : null;
            if (!String.IsNullOrEmpty(lastModifiedUTC))
            {
                job.setLastModified(lastModifiedUTC);
            }
            return job;
        }

        /// <summary>
        /// Writes the whole hot list to the hot file when the list or any job is dirty, taking
        /// _saveLocker and then _jobsLocker. Dirty flags are cleared only after the write succeeds,
        /// so a failed write leaves them set and the next call tries again. Errors are logged, not
        /// thrown.
        /// </summary>
        public static void saveHotJobs()
        {
            try
            {
                lock (Job._saveLocker)
                lock (Job._jobsLocker)
                {
                    // The persistent dirty jobs are collected before writing, so only those have
                    // their flags cleared afterwards.
                    Job[] dirty = Job._gJobs.Where(x => x.Persistent && x.Dirty).ToArray();

                    if (Job._gDirty || Job._gJobs.Count(x => x.Dirty) > 0)
                    {
                        String dir = Path.GetDirectoryName(HotJobsFilePath);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        JArray allHotJobs = new JArray(Job._gJobs.Select(x => x.ToJSON()));
                        // false overwrites the file rather than appending to it.
                        using (StreamWriter sw = new StreamWriter(HotJobsFilePath, false, Encoding.UTF8))
                        {
                            sw.Write(JsonConvert.SerializeObject(allHotJobs, Newtonsoft.Json.Formatting.Indented));
                        }

                        foreach (Job d in dirty)
                        {
                            d._dirty = false;
                        }
                        Job._gDirty = false;
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("Failed to save hot jobs into file: {0}\n{1}\n{2}\n",
                                                      new object[] { HotJobsFilePath, e.Message, e.StackTrace });
            }
        }

        /// <summary>
        /// Adds every readable job from the hot file to the list and moves any job saved as Running
        /// to Stopped; entries that fail to load are skipped silently. Adding jobs and changing
        /// status mark the list and jobs dirty, so the next saveHotJobs rewrites the file.
        /// </summary>
        public static Job[] loadHotJobs()
        {
            try
            {
                if (File.Exists(HotJobsFilePath))
                {
                    String jobsStr = null;
                    using (StreamReader sr = new StreamReader(HotJobsFilePath, Encoding.UTF8))
                    {
                        jobsStr = sr.ReadToEnd();
                    }
                    foreach (JObject jJob in JsonUtil.loadJArray(jobsStr))
                    {
                        try
                        {
                            addJobList(fromJson(jJob)).
                                    setStatus(JobState.Stopped, JobState.Running);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("Failed to load hot jobs from file: {0}\n{1}\n{2}\n",
                                                      new object[] { HotJobsFilePath, e.Message, e.StackTrace });
            }
            // Returns the Pending jobs in the whole list, including any that were already there
            // before this call.
            return Job._gJobs.Where(x => x.Status == JobState.Pending).ToArray();
        }

        private static readonly String ColdJobsFilePath = Path.Combine(AppConfig.GetAppDataPath(), "evritra.xci.wac.cold-jobs.txt");
        private static readonly object _lockCold = new object();

        /// <summary>
        /// Moves each completed job last modified at least 30 days ago from the hot list to the
        /// cold file. Example: a job finished 31 days ago is moved, while one finished 29 days ago
        /// stays. The jobs are appended in reduced form, one line each, and then removed from the
        /// list, which marks the list dirty so the next save drops them from the hot file. Errors
        /// are logged as warnings.
        /// </summary>
        public static void dumpHotJobs()
        {
            try
            {
                String dir = Path.GetDirectoryName(ColdJobsFilePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                Job[] coldJobs = Job._gJobs.Where(x => x.Completed && DateTime.UtcNow.Subtract(x.ModifiedUTC).TotalSeconds >= SecondsSerialization).ToArray();
                if (coldJobs != null && coldJobs.Length > 0)
                {
                    StringBuilder coldJobsStr = new StringBuilder();
                    foreach (Job cj in coldJobs)
                    {
                        // ToJSON(true) leaves out sensitive data, hidden data and lastModified, so
                        // none of these reach the cold file.
                        coldJobsStr.AppendLine(JsonConvert.SerializeObject(cj.ToJSON(true), Newtonsoft.Json.Formatting.None));
                    }
                    lock (Job._lockCold)
                    {
                        // true appends, so existing cold entries are kept.
                        using (StreamWriter sw = new StreamWriter(ColdJobsFilePath, true, Encoding.UTF8))
                        {
                            sw.Write(coldJobsStr.ToString());
                        }
                    }
                    foreach (Job cj in coldJobs)
                    {
                        Job.removeFromJobList(cj);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to dump hot jobs into file: {0}\n{1}\n{2}\n",
                                                    new object[] { ColdJobsFilePath, e.Message, e.StackTrace });
            }
        }

        /// <summary>
        /// Searches the hot list first, ignoring case, then reads the cold file line by line and
        /// takes the first line whose id matches, skipping lines that fail to parse. A job found in
        /// the cold file is a new object that is not added to the list, so changes made to it are
        /// not saved. Returns null when the id is not found in either place.
        /// </summary>
        public static Job FindJob(String jobId)
        {
            Job job = null;
            lock (Job._jobsLocker)
            {
                job = Job._gJobs.Find(x => x.JobId.Equals(jobId, StringComparison.OrdinalIgnoreCase));
            }
            if (job == null && File.Exists(ColdJobsFilePath))
            {
                lock (Job._lockCold)
                {
                    using (StreamReader sr = new StreamReader(ColdJobsFilePath, Encoding.UTF8))
                    {
                        while (!sr.EndOfStream)
                        {
                            String jobStr = sr.ReadLine();
                            try
                            {
                                JObject jJob = JsonUtil.loadJObject(jobStr);
                                if (jJob["jobId"].ToString().Equals(jobId, StringComparison.OrdinalIgnoreCase))
                                {
                                    job = fromJson(jJob);
                                    break;
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
            }
            return job;
        }

        /// <summary>
        /// Lists hot jobs, optionally filtered by operation names ignoring case. When days is
        /// positive it also adds cold jobs created within that many days, and a cold entry replaces
        /// a hot entry with the same id. Example: with days 7, a cold job created 8 days ago is
        /// left out. Entries are written with ToJSON(true, true), so they carry no secrets and
        /// include the hot flag. Cold-file errors are logged and the hot jobs are still returned.
        /// </summary>
        public static JArray listJobs(int days = 0, String[] jobOperations = null)
        {
            Dictionary<String, Job> jobs = Job._gJobs.Where(x => jobOperations == null ||
                                                jobOperations.Contains(x.Operation, StringComparer.OrdinalIgnoreCase)).
                                                       ToDictionary(x => x.JobId, x => x);
            if (days > 0)
            {
                try
                {
                    if (File.Exists(ColdJobsFilePath))
                    {
                        lock (Job._lockCold)
                        {
                            using (StreamReader sr = new StreamReader(ColdJobsFilePath, Encoding.UTF8))
                            {
                                while (!sr.EndOfStream)
                                {
                                    String jobStr = sr.ReadLine();
                                    try
                                    {
                                        JObject jJob = JsonUtil.loadJObject(jobStr);
                                        if (jJob != null)
                                        {
                                            Job job = Job.fromJson(jJob);
                                            if (job != null)
                                            {
                                                if (DateTime.UtcNow.Subtract(job.CreatedUTC).TotalDays <= days)
                                                {
                                                    if (jobOperations == null || jobOperations.Contains(job.Operation, StringComparer.OrdinalIgnoreCase))
                                                    {
                                                        if (jobs.Keys.Contains(job.JobId, StringComparer.OrdinalIgnoreCase))
                                                        {
                                                            jobs[job.JobId] = job;
                                                        }
                                                        else
                                                        {
                                                            jobs.Add(job.JobId, job);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to load jobs from file: {0}\n{1}\n{2}\n",
                                                            new object[] { Job.ColdJobsFilePath, e.Message, e.StackTrace });
                }
            }

            return new JArray (jobs.Values.Select(x => x.ToJSON(true, true)));
        }

        /// <summary>
        /// Only a hot job that is still Pending can be cancelled, through a compare-and-set to
        /// Cancelled. Other hot jobs report "could not be cancelled", ids found only in the cold
        /// file report the same, and any remaining ids report "Job not found". A cancelled job
        /// stays in the hot list with its status changed and is marked dirty.
        /// </summary>
        public static JArray cancelJobs(String[] jobIDs)
        {
            Dictionary<String, Tuple<bool, String>> cancelResults = new Dictionary<String, Tuple<bool, String>>();

            foreach (String jid in jobIDs)
            {
                Job j = Job._gJobs.Find(x => x.JobId.Equals(jid, StringComparison.OrdinalIgnoreCase));
                if (j != null)
                {
                    // The Pending check and the change happen together under the job's lock, so a
                    // job that has just started running is refused.
                    bool result = j.setStatus(JobState.Cancelled, JobState.Pending);
                    String message = result ? "Complete" : "The job could not be cancelled";
                    cancelResults.Add(jid, new Tuple<bool, string>(result, message));
                }
            }

            try
            {
                if (File.Exists(ColdJobsFilePath))
                {
                    lock (Job._lockCold)
                    {
                        using (StreamReader sr = new StreamReader(ColdJobsFilePath, Encoding.UTF8))
                        {
                            while (!sr.EndOfStream)
                            {
                                String jobStr = sr.ReadLine();
                                try
                                {
                                    var jId = JsonUtil.loadJObject(jobStr)["jobId"].ToString();
                                    // Cold jobs are already completed, so a match is reported as
                                    // not cancellable unless a hot entry already produced a
                                    // result.
                                    if (jobIDs.Contains(jId) && !cancelResults.Keys.Contains(jId))
                                    {
                                        cancelResults.Add(jId, new Tuple<bool, string>(false, "The job could not be cancelled"));
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to cancel jobs from file: {0}\n{1}\n{2}\n",
                                                        new object[] { Job.ColdJobsFilePath, e.Message, e.StackTrace });
            }

            foreach (string jid in jobIDs)
            {
                if (!cancelResults.Keys.Contains(jid))
                {
                    cancelResults.Add(jid, new Tuple<bool, string>(false, "Job not found"));
                }
            }

            return new JArray(cancelResults.Select(x => new JObject
                    {
                        { "jobId", x.Key},
                        { "cancelled", x.Value.Item1},
                        { "message", x.Value.Item2}
                    }));
        }

        /// <summary>
        /// Removes completed jobs from the hot list and refuses jobs that are not completed. It
        /// then rewrites the cold file without the requested ids, using a temp file. An id found in
        /// the cold file counts as deleted unless a hot result already exists, and any id found in
        /// neither place reports "Job not found".
        /// </summary>
        public static JArray deleteJobs(String[] jobIDs)
        {
            Dictionary<String, Tuple<bool, String>> deleteResults = new Dictionary<String, Tuple<bool, String>>();
            foreach (String jid in jobIDs)
            {
                Job j = Job._gJobs.Find(x => x.JobId.Equals(jid, StringComparison.OrdinalIgnoreCase));
                if (j != null)
                {
                    bool r = false;
                    String m = null;
                    if (j.Completed)
                    {
                        removeFromJobList(j);
                        r = true;
                        m = "Complete";
                    }
                    else
                    {
                        m = "The job could not be deleted";
                    }
                    deleteResults.Add(jid, new Tuple<bool, string>(r, m));
                }
            }

            String newFilePath = AppConfig.GetTempFileName();
            // The temp file is registered with a five-minute expiry and removed in the finally
            // block whether or not the rewrite succeeds.
            AppRuntime.GetSingleton().addTMP(Path.GetFileName(newFilePath), expiredSeconds: 5 * 60);
            try
            {
                if (File.Exists(ColdJobsFilePath))
                {
                    lock (Job._lockCold)
                    {
                        using (StreamWriter newWriter = new StreamWriter(newFilePath, false, Encoding.UTF8))
                        {
                            using (StreamReader sr = new StreamReader(ColdJobsFilePath, Encoding.UTF8))
                            {
                                while (!sr.EndOfStream)
                                {
                                    String jobStr = sr.ReadLine();
                                    try
                                    {
                                        var jId = JsonUtil.loadJObject(jobStr)["jobId"].ToString();
                                        if (jobIDs.Contains(jId))
                                        {
                                            if (!deleteResults.Keys.Contains(jId))
                                            {
                                                deleteResults.Add(jId, new Tuple<bool, string>(true, "Complete"));
                                            }
                                        }
                                        else
                                        {
                                            // Every line that does not name a requested id is
                                            // copied unchanged to the new file.
                                            newWriter.WriteLine(jobStr);
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }
                        }
                        // The copy replaces the cold file while _lockCold is still held, so
                        // readers that take the same lock see either the old file or the new one.
                        File.Copy(newFilePath, ColdJobsFilePath, true);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerWacPlugin.GetSingleton().Logger.Warn("Failed to delete jobs from file: {0}\n{1}\n{2}\n",
                                                        new object[] { Job.ColdJobsFilePath, e.Message, e.StackTrace });
            }
            finally
            {
                AppRuntime.GetSingleton().deleteTMP(Path.GetFileName(newFilePath), newFilePath);
            }

            // Ids matched neither in the hot list nor in the cold file are reported as not found.
            foreach (string jid in jobIDs)
            {
                if (!deleteResults.Keys.Contains(jid))
                {
                    deleteResults.Add(jid, new Tuple<bool, string>(false, "Job not found"));
                }
            }

            return new JArray(deleteResults.Select(x => new JObject
                    {
                        { "jobId", x.Key},
                        { "deleted", x.Value.Item1},
                        { "message", x.Value.Item2}
                    }));
        }
    }
}
