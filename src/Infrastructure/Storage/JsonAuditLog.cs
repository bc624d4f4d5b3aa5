/*
 * Appends audit events as single-line JSON records ended by CRLF to a size-capped log file, and
 * reads the newest ones back. WriteResult drops blank fields, rejects sensitive names and masks
 * path values. It serializes the entry, then, under a lock shared by every instance, creates the
 * directory, rotates when the next line would exceed 2 MiB, and appends with a flushed write.
 * Rotation shifts the numbered files .1 to .8 up by one and drops .9. ReadRecent walks the live
 * file and then the numbered files under the same lock, so it never sees a rotation half done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using LanShareAssistant.Contracts;

namespace LanShareAssistant.Infrastructure.Storage
{
    public sealed class JsonAuditLog : IAuditLog
    {
        /// <summary>
        /// Cap checked before each append, against the current length plus the incoming line and
        /// its two-byte CRLF.
        /// </summary>
        private const long MaximumBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Size of the rotation set: the live file plus suffixes .1 to .9. ReadRecent also stops
        /// scanning at this count.
        /// </summary>
        private const int MaximumFiles = 10;
        /// <summary>
        /// Static, so every instance in the process waits on this one lock, even instances writing
        /// different paths.
        /// </summary>
        private static readonly object ProcessLock = new object();
        private readonly string path;

        public JsonAuditLog(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) throw new ArgumentException("审计日志路径不能为空。", "path");
            this.path = path;
        }

        /// <summary>
        /// Records the event with an empty result code and otherwise follows the same filtering,
        /// masking and rotation as WriteResult.
        /// </summary>
        public void Write(string eventName, params AuditField[] fields)
        {
            WriteResult(eventName, String.Empty, fields);
        }

        public void WriteResult(string eventName, string resultCode, params AuditField[] fields)
        {
            Dictionary<string, string> values = new Dictionary<string,string>();
            // A null array counts as empty. Null fields and blank names are skipped rather than
            // rejected.
            foreach (AuditField field in (fields ?? new AuditField[0]))
            {
                if (field == null || String.IsNullOrWhiteSpace(field.Name)) continue;
                // Throws before anything is written, so the whole event is lost, not just the
                // offending field.
                if (IsSensitiveKey(field.Name)) throw new ArgumentException("审计字段名包含敏感信息：" + field.Name);
                // Any name containing "path", in any case, has its value reduced by MaskPath. A
                // repeated name overwrites the earlier value.
                values[field.Name] = field.Name.IndexOf("path", StringComparison.OrdinalIgnoreCase) >= 0
                    ? MaskPath(field.Value) : field.Value;
            }
            AuditEntry entry = new AuditEntry { UtcTime = DateTime.UtcNow, EventName = eventName, ResultCode = resultCode, Fields = values };
            // Serialization happens outside the lock, so the locked section only covers file work.
            byte[] bytes = Serialize(entry);
            lock (ProcessLock)
            {
                string directory = Path.GetDirectoryName(path);
                if (!String.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // The +2 covers the CR and LF, so the decision uses the full line. Example: a
                // 2,097,000-byte file and a 200-byte entry give 2,097,202, which is over
                // 2,097,152, so the file rotates first.
                RotateIfNeeded(bytes.Length + 2);
                // FileShare.Read lets readers open the file during the append. ReadLinesShared
                // opens with matching sharing.
                using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.WriteByte((byte)0x0D);
                    stream.WriteByte((byte)0x0A);
                    // Flush(true) pushes the bytes through to disk before the lock is released.
                    stream.Flush(true);
                }
            }
            // Only this byte copy is cleared; the strings held in entry stay as they are.
            Array.Clear(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Returns up to maximumEntries of the newest records, oldest first. Each file's lines are
        /// read backwards, starting with the live file and moving toward .9, so records are
        /// collected newest first. Blank or unparsable lines are skipped and do not count toward
        /// the limit.
        /// </summary>
        public IList<AuditRecord> ReadRecent(int maximumEntries)
        {
            if (maximumEntries <= 0) throw new ArgumentOutOfRangeException("maximumEntries", "读取条数必须大于零。");
            List<AuditRecord> result = new List<AuditRecord>();
            lock (ProcessLock)
            {
                for (int i = 0; i < MaximumFiles && result.Count < maximumEntries; i++)
                {
                    string source = i == 0 ? path : path + "." + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // A missing numbered file is skipped rather than ending the scan, so gaps in
                    // the set are tolerated.
                    if (!File.Exists(source)) continue;
                    IList<string> lines = ReadLinesShared(source);
                    for (int j = lines.Count - 1; j >= 0 && result.Count < maximumEntries; j--)
                    {
                        AuditEntry parsed = Deserialize(lines[j]);
                        if (parsed != null)
                            result.Add(new AuditRecord(parsed.UtcTime, parsed.EventName, parsed.ResultCode, parsed.Fields ?? new Dictionary<string, string>()));
                    }
                }
            }
            // Reversing puts the list in chronological order. Example: live lines A, B, C with
            // maximumEntries 2 collect C then B and return B, C.
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Keeps the directory and replaces the file name with an ellipsis, so C:\data\a.txt
        /// becomes C:\data\…. A value with no directory part becomes its root plus the ellipsis, so
        /// a bare name becomes just …. Values that Path rejects also become …, and null or empty
        /// values come back unchanged.
        /// </summary>
        internal static string MaskPath(string value)
        {
            if (String.IsNullOrEmpty(value)) return value;
            try
            {
                string directory = Path.GetDirectoryName(value);
                if (String.IsNullOrEmpty(directory)) return Path.GetPathRoot(value) + "…";
                return Path.Combine(directory, "…");
            }
            catch (Exception) { return "…"; }
        }

        /// <summary>
        /// Case-insensitive substring match, so names such as UserPassword or clientSecretId also
        /// match.
        /// </summary>
        private static bool IsSensitiveKey(string key)
        {
            return key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("credential", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("secret", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// DataContractJsonSerializer writes compact UTF-8 JSON on one line, which the
        /// one-record-per-line format depends on.
        /// </summary>
        private static byte[] Serialize(AuditEntry entry)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AuditEntry));
                serializer.WriteObject(stream, entry);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns null for a blank line or for any line that fails to deserialize, such as a
        /// truncated line, so ReadRecent skips it instead of failing.
        /// </summary>
        private static AuditEntry Deserialize(string line)
        {
            if (String.IsNullOrWhiteSpace(line)) return null;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line);
                try
                {
                    using (MemoryStream stream = new MemoryStream(bytes))
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AuditEntry));
                        return (AuditEntry)serializer.ReadObject(stream);
                    }
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
            catch (Exception) { return null; }
        }

        private static IList<string> ReadLinesShared(string source)
        {
            List<string> lines = new List<string>();
            // Read and delete sharing lets other handles keep writing, renaming or deleting the
            // file while it is being read.
            using (FileStream stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null) lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Runs only under ProcessLock. When the live file plus the incoming bytes would pass the
        /// cap, it deletes .9 and moves .8 down to .1 each up by one. Moving from the top down
        /// means no move targets an existing file. Last, it renames the live file to .1, and the
        /// append that follows creates a fresh live file. An entry larger than the cap still gets
        /// written, into the new file.
        /// </summary>
        private void RotateIfNeeded(int incomingBytes)
        {
            if (!File.Exists(path)) return;
            if (new FileInfo(path).Length + incomingBytes <= MaximumBytes) return;
            string oldest = path + "." + (MaximumFiles - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (File.Exists(oldest)) File.Delete(oldest);
            for (int i = MaximumFiles - 2; i >= 1; i--)
            {
                string source = path + "." + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (File.Exists(source)) File.Move(source, path + "." + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            File.Move(path, path + ".1");
        }
    }
}
