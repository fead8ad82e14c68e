// Stand-in hook (no real library has it): the phone's side of the device-service stand-ins in this project
// (Xamarin.Essentials, Plugin.Permissions, Plugin.Media, Microsoft.AppCenter). The phone program sets and reads it;
// the app never imports Xamarin.Essentials.Host.
//
// Files kept in DataFolder: securestorage.json, preferences.json, permissions.json, installid.txt,
// crash.marker (written by RecordCrash, read and removed by the next Boot), Pictures/ (camera), Gallery/ (gallery).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials.Host
{
    public sealed class PhoneRecord
    {
        public PhoneRecord(string kind, string text) { Kind = kind; Text = text; }

        // "TrackError", "TrackEvent", "CrashReport", "Launcher", "Map"
        public string Kind { get; }
        public string Text { get; }

        public override string ToString() => Kind + ": " + Text;
    }

    public static class PhoneState
    {
        // Permission groups, as Android asks them. Essentials StorageWrite/Photos and Plugin Storage/Photos/MediaLibrary
        // are "Storage"; the Location* permissions are "Location".
        public const string Storage = "Storage", Camera = "Camera", Location = "Location";

        static readonly object gate = new object();
        static string dataFolder;
        static Dictionary<string, string> secure, prefs, permissions;
        static readonly List<PhoneRecord> records = new List<PhoneRecord>();
        static Location position;
        static string galleryFolder, cameraFolder;

        public static string Model { get; set; } = "Pixel 4a";
        public static string Manufacturer { get; set; } = "Google";
        public static string DeviceName { get; set; } = "Field phone";
        public static string OsVersion { get; set; } = "11";
        public static string AppVersion { get; set; } = "1.0";

        // Asked when the app requests a permission group that is not granted; completes with the user's answer.
        // With none installed, nobody answers and the request is denied.
        public static Func<string, Task<bool>> PermissionRequest { get; set; }

        // The gallery picker: gets the gallery's files (oldest first) and whether several may be chosen, returns the chosen ones
        // (empty or null = cancelled). With none installed, the newest image (or, for several, all of them) is chosen.
        public static Func<IReadOnlyList<string>, bool, Task<IReadOnlyList<string>>> PickPhotos { get; set; }

        public static event Action<PhoneRecord> Recorded;

        public static string DataFolder
        {
            get { lock (gate) { if (dataFolder == null) Boot(Path.Combine(Path.GetTempPath(), "TelriLor.Phone")); return dataFolder; } }
        }

        public static string GalleryFolder
        {
            get { return galleryFolder ?? Path.Combine(DataFolder, "Gallery"); }
            set { galleryFolder = value; }
        }

        public static string CameraFolder
        {
            get { return cameraFolder ?? Path.Combine(DataFolder, "Pictures"); }
            set { cameraFolder = value; }
        }

        public static bool CrashedInLastSession { get; private set; }

        static string CrashMarker => Path.Combine(dataFolder, "crash.marker");

        // Call before each launch of the app: loads what earlier launches stored in dataFolder, clears this run's records,
        // and takes over the crash marker of the previous run.
        public static void Boot(string folder)
        {
            lock (gate)
            {
                dataFolder = Path.GetFullPath(folder);
                Directory.CreateDirectory(dataFolder);
                secure = Load("securestorage.json");
                prefs = Load("preferences.json");
                permissions = Load("permissions.json");
                records.Clear();
                Microsoft.AppCenter.AppCenter.Configured = false;
                CrashedInLastSession = File.Exists(CrashMarker);
                LastCrashReport = CrashedInLastSession ? File.ReadAllText(CrashMarker) : null;
                if (CrashedInLastSession)
                    File.Delete(CrashMarker);
            }
        }

        // The app's run ended in an unhandled exception: the next Boot reports it.
        public static void RecordCrash(Exception ex)
        {
            lock (gate)
                File.WriteAllText(Path.Combine(DataFolder, "crash.marker"), ex.ToString());
        }

        internal static string LastCrashReport { get; private set; }

        public static IReadOnlyList<PhoneRecord> Records
        {
            get { lock (gate) return records.ToList(); }
        }

        internal static void Record(string kind, string text)
        {
            var r = new PhoneRecord(kind, text);
            lock (gate) records.Add(r);
            Recorded?.Invoke(r);
        }

        // --- permissions ---

        // true granted, false denied, null never answered.
        public static bool? GetPermission(string group)
        {
            lock (gate)
            {
                _ = DataFolder;
                return permissions.TryGetValue(group, out var v) ? v == "granted" : (bool?)null;
            }
        }

        public static void SetPermission(string group, bool? granted)
        {
            lock (gate)
            {
                _ = DataFolder;
                if (granted == null) permissions.Remove(group);
                else permissions[group] = granted.Value ? "granted" : "denied";
                Save("permissions.json", permissions);
            }
        }

        internal static async Task<bool> RequestPermission(string group)
        {
            if (GetPermission(group) == true)
                return true;
            var ask = PermissionRequest;
            bool answer = ask != null && await ask(group);
            SetPermission(group, answer);
            return answer;
        }

        // --- GPS ---

        // null when location is off.
        public static Location Position
        {
            get { lock (gate) return position == null ? null : new Location(position.Latitude, position.Longitude) { Speed = position.Speed, Course = position.Course }; }
        }

        public static void SetPosition(double latitude, double longitude, double? speed = null, double? course = null)
        {
            lock (gate) position = new Location(latitude, longitude) { Speed = speed, Course = course };
        }

        public static void ClearPosition()
        {
            lock (gate) position = null;
        }

        // --- camera and gallery ---

        static readonly byte[] blankImage = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");

        // Writes a blank image into folder and returns its path.
        internal static string WriteBlankImage(string folder, string prefix)
        {
            Directory.CreateDirectory(folder);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string path = Path.Combine(folder, prefix + stamp + ".png");
            for (int n = 1; File.Exists(path); n++)
                path = Path.Combine(folder, prefix + stamp + "_" + n + ".png");
            File.WriteAllBytes(path, blankImage);
            return path;
        }

        // Puts a new (blank) image into the gallery and returns its path.
        public static string AddGalleryImage() => WriteBlankImage(GalleryFolder, "GAL_");

        internal static IReadOnlyList<string> GalleryImages()
        {
            if (!Directory.Exists(GalleryFolder))
                return new string[0];
            return Directory.GetFiles(GalleryFolder).OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f).ToList();
        }

        // --- storage ---

        internal static string Get(bool secureStore, string key)
        {
            lock (gate)
            {
                _ = DataFolder;
                return (secureStore ? secure : prefs).TryGetValue(key, out var v) ? v : null;
            }
        }

        internal static bool Set(bool secureStore, string key, string value)
        {
            lock (gate)
            {
                _ = DataFolder;
                var d = secureStore ? secure : prefs;
                bool had = d.ContainsKey(key);
                if (value == null) d.Remove(key);
                else d[key] = value;
                Save(secureStore ? "securestorage.json" : "preferences.json", d);
                return had;
            }
        }

        internal static void ClearSecure()
        {
            lock (gate)
            {
                _ = DataFolder;
                secure.Clear();
                Save("securestorage.json", secure);
            }
        }

        // AppCenter's install id: made on first use, kept in the data folder.
        public static Guid InstallId
        {
            get
            {
                lock (gate)
                {
                    string file = Path.Combine(DataFolder, "installid.txt");
                    if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file), out Guid id))
                        return id;
                    id = Guid.NewGuid();
                    File.WriteAllText(file, id.ToString());
                    return id;
                }
            }
        }

        static Dictionary<string, string> Load(string name)
        {
            string file = Path.Combine(dataFolder, name);
            return File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                : new Dictionary<string, string>();
        }

        static void Save(string name, Dictionary<string, string> d)
        {
            File.WriteAllText(Path.Combine(dataFolder, name), JsonSerializer.Serialize(d));
        }
    }
}
