/*
 * Keeps string key/value pairs as a single JSON object in one file, reading the whole file on
 * every call and rewriting it on each change. Get, Set and Delete each hold the same instance lock
 * around a Load, and for changes a following Save, so one instance never interleaves two
 * read-modify-write cycles.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ValbeLix.Core.Backend
{
    /// <summary>
    /// Secret store backed by a JSON session file.
    /// Any session persisted at rest is cleartext.
    /// </summary>
    public sealed class FileSecretStore : ISecretStore
    {
        private readonly string _path;
        private readonly object _lock = new();

        public FileSecretStore(string? path = null)
        {
            // The default location is the roaming AppData folder, under ValbeLix\session.json.
            _path = path ?? Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "ValbeLix", "session.json");
        }

        public string? Get(string key)
        {
            lock (_lock)
            {
                var map = Load();
                return map.TryGetValue(key, out var v) ? v : null;
            }
        }

        public void Set(string key, string value)
        {
            lock (_lock)
            {
                var map = Load();
                // Indexer assignment adds a new key or replaces an existing one.
                map[key] = value;
                Save(map);
            }
        }

        public void Delete(string key)
        {
            lock (_lock)
            {
                var map = Load();
                // Remove returns false for an absent key, and the file is then left untouched.
                if (map.Remove(key))
                {
                    Save(map);
                }
            }
        }

        private Dictionary<string, string> Load()
        {
            // A missing file, a JSON null or any read or parse error yields an empty map instead
            // of throwing.
            try
            {
                if (!File.Exists(_path)) return new Dictionary<string, string>();
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))
                       ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        private void Save(Dictionary<string, string> map)
        {
            // The parent folder is created on first save, and the file is then overwritten whole
            // with indented JSON.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(map,
                new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
