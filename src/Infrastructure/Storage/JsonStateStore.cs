/*
 * Loads and saves the application state as JSON at one path and keeps a single backup. Save
 * normalizes the state, writes a flushed temporary file, and swaps it in with File.Replace, which
 * keeps the previous file as .bak. The very first save simply renames the temporary file. Load
 * returns a new default state when the main file is missing, and falls back to .bak when the main
 * file cannot be read. Both methods run under an instance lock.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Infrastructure.Storage
{
    public sealed class JsonStateStore : IStateStore
    {
        private readonly object sync = new object();
        private readonly string path;

        public JsonStateStore(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) throw new ArgumentException("Path is required.", "path");
            this.path = path;
        }

        public AppState Load()
        {
            lock (sync)
            {
                // A missing main file yields a default state even when a .bak exists.
                if (!File.Exists(path)) return new AppState();
                try { return ReadState(path); }
                catch (Exception ex)
                {
                    string backup = path + ".bak";
                    // With no backup, the original read error is rethrown unchanged.
                    if (!File.Exists(backup)) throw;
                    try { return ReadState(backup); }
                    catch (Exception backupEx)
                    {
                        throw new InvalidDataException("主状态文件和备份状态文件均无法读取。", new AggregateException(ex, backupEx));
                    }
                }
            }
        }

        private static AppState ReadState(string source)
        {
            using (FileStream stream = File.OpenRead(source))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AppState));
                AppState loaded = (AppState)serializer.ReadObject(stream);
                // A JSON null parses to null and is rejected here, so Load moves on to the backup.
                if (loaded == null) throw new InvalidDataException("状态文件内容为空。");
                loaded.Normalize();
                return loaded;
            }
        }

        public void Save(AppState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            lock (sync)
            {
                state.Normalize();
                string directory = Path.GetDirectoryName(path);
                if (!String.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // FileMode.Create truncates any leftover .tmp from an interrupted save.
                string temp = path + ".tmp";
                using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AppState));
                    serializer.WriteObject(stream, state);
                    stream.Flush(true);
                }
                // The old main file becomes .bak, which is what Load falls back to. Passing true
                // for ignoreMetadataErrors stops attribute or ACL merge errors from failing the
                // save.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                else File.Move(temp, path);
            }
        }
    }
}
