// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), which Linux .NET lacks.
// Directory.Build.props compiles it into each project only when the build is not on Windows and not the
// installer's win-x64 payload build; on Windows the projects bind to the real registry. Only the members that the project calls are here.
// Each hive is one JSON file under the user's local application data folder, read anew on every call
// and saved at every change, so the installer, the app, the uninstaller and the tests see one registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER", "", true);
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", "", true);
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly string _hive;
        private readonly string _path;
        private readonly bool _writable;

        internal RegistryKey(string hive, string path, bool writable)
        {
            _hive = hive;
            _path = path;
            _writable = writable;
        }

        public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey? OpenSubKey(string name, bool writable)
        {
            var path = SubPath(name);
            return Load().ContainsKey(path) ? new RegistryKey(_hive, path, writable) : null;
        }

        public RegistryKey CreateSubKey(string name)
        {
            var keys = Load();
            var path = SubPath(name);
            for (var key = path; key.Length > 0; key = key.Substring(0, Math.Max(0, key.LastIndexOf('\\'))))
                keys.TryAdd(key, new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase));
            Save(keys);
            return new RegistryKey(_hive, path, true);
        }

        /// <summary>
        /// This stub deletes without checking _writable, unlike the real RegistryKey, which throws
        /// UnauthorizedAccessException on a key opened read-only.
        /// </summary>
        public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
        {
            var keys = Load();
            var path = SubPath(name);
            var tree = keys.Keys.Where(key => key.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                                              key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
            if (tree.Count == 0 && throwOnMissingSubKey) throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
            tree.ForEach(key => keys.Remove(key));
            Save(keys);
        }

        public object? GetValue(string? name) => GetValue(name, null);

        public object? GetValue(string? name, object? defaultValue)
        {
            if (!Load().TryGetValue(_path, out var values) || !values.TryGetValue(name ?? "", out var value))
                return defaultValue;
            return value.ValueKind switch
            {
                JsonValueKind.Number => value.GetInt32(),
                JsonValueKind.Array => value.EnumerateArray().Select(item => item.GetString()!).ToArray(),
                _ => value.GetString()
            };
        }

        public void SetValue(string? name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

        /// <summary>
        /// This stub ignores valueKind and stores a byte array as its type name text, whereas the
        /// real registry converts to the given kind and stores byte arrays as binary.
        /// </summary>
        public void SetValue(string? name, object value, RegistryValueKind valueKind) =>
            Change(values => values[name ?? ""] = JsonSerializer.SerializeToElement(value is int or string[] ? value : value.ToString()));

        public void DeleteValue(string name, bool throwOnMissingValue) =>
            Change(values =>
            {
                if (!values.Remove(name) && throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
            });

        /// <summary>
        /// Nothing is released, so a disposed key stays usable here, unlike the real key, which
        /// throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
        }

        private string SubPath(string name) => _path.Length == 0 ? name.Trim('\\') : _path + "\\" + name.Trim('\\');

        private void Change(Action<Dictionary<string, JsonElement>> change)
        {
            if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
            var keys = Load();
            // A hive root never gets an entry here, so writing a value at Registry.CurrentUser
            // itself throws KeyNotFoundException, while the real registry allows it.
            change(keys[_path]);
            Save(keys);
        }

        private string HiveFile() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Registry", _hive + ".json");

        private Dictionary<string, Dictionary<string, JsonElement>> Load()
        {
            var file = HiveFile();
            var stored = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(file))!
                : new Dictionary<string, Dictionary<string, JsonElement>>();
            return stored.ToDictionary(key => key.Key,
                key => new Dictionary<string, JsonElement>(key.Value, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        }

        private void Save(Dictionary<string, Dictionary<string, JsonElement>> keys)
        {
            var file = HiveFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(keys));
        }
    }
}
