// Stand-in for the SugarSync client library (SSClient.Net) and the SugarSync service, neither of
// which can be had here. The account's SugarSync is a folder on this machine named by the
// SugarSyncRoot setting; its items get numeric ids, "0" being the top level, kept in the hidden
// file .sugarsync-ids of that folder with the items that have a public link. The login is a plain
// sign-in stand-in: it accepts the SugarSyncAccount and SugarSyncPassword of the settings and
// refuses any other. Only the members the project calls are here.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace SSClient.Net.SugarSync
{
    /// <summary>
    /// A file or folder of the account.
    /// </summary>
    public class SugarSyncItem
    {
        public string Id { get; internal set; }
        public string ParentId { get; internal set; }
        public string Name { get; internal set; }
        public bool IsFolder { get; internal set; }
        public DateTime Modified { get; internal set; }
        public long Size { get; internal set; }
        public bool IsPublic { get; internal set; }
    }

    public class SugarSyncClient
    {
        private static readonly object sync = new object();
        private readonly string username;
        private readonly string password;

        /// <summary>
        /// accessKey, privateKey and appId are ignored here, whereas SugarSync's app authorization
        /// also needs the access key pair and application id; this stub decides sign-in on the user
        /// name and password alone, checked against the settings.
        /// </summary>
        public SugarSyncClient(string username, string password, string accessKey, string privateKey, string appId)
        {
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// The client that signed in last.
        /// </summary>
        public static SugarSyncClient self { get; private set; }

        public string RefreshToken { get; private set; }

        public bool Authenticate()
        {
            if (username != ConfigurationManager.AppSettings["SugarSyncAccount"] || password != ConfigurationManager.AppSettings["SugarSyncPassword"])
                return false;
            // The refresh token is a random value made on this machine rather than one issued by
            // the service, so it means nothing outside this stub.
            RefreshToken = Guid.NewGuid().ToString("N");
            self = this;
            return true;
        }

        /// <summary>
        /// The item, or null when the id names none.
        /// </summary>
        public SugarSyncItem Get(string id)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string path = map.PathOf(id);
                return path != null && Exists(path) ? Item(map, path) : null;
            }
        }

        /// <summary>
        /// The folders and files directly in the folder.
        /// </summary>
        public List<SugarSyncItem> List(string folderId)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string path = map.PathOf(folderId);
                // Names starting with a dot are left out of every listing, unlike on the service,
                // so an item created with such a name can be reached by id but never shows up in a
                // listing.
                List<SugarSyncItem> items = Directory.GetFileSystemEntries(Local(path)).Where(c => !Path.GetFileName(c).StartsWith("."))
                    .OrderBy(c => c, StringComparer.Ordinal).Select(c => Item(map, Child(path, Path.GetFileName(c)))).ToList();
                map.Save();
                return items;
            }
        }

        /// <summary>
        /// A new folder; null when the parent is unknown or the name is taken there.
        /// </summary>
        public SugarSyncItem CreateFolder(string parentId, string name)
        {
            return Create(parentId, name, null);
        }

        /// <summary>
        /// A new file with the content; null when the parent is unknown or the name is taken there.
        /// </summary>
        public SugarSyncItem Upload(string parentId, string name, Stream content)
        {
            return Create(parentId, name, content);
        }

        /// <summary>
        /// A new version of the file's content.
        /// </summary>
        public SugarSyncItem UploadVersion(string id, Stream content)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string path = map.PathOf(id);
                if (path == null || !File.Exists(Local(path)))
                    return null;
                // The file is overwritten in place and no earlier version is kept, whereas the
                // service keeps past versions of a file.
                Write(Local(path), content);
                return Item(map, path);
            }
        }

        public void Download(string id, Stream target)
        {
            lock (sync)
            {
                using (Stream content = File.OpenRead(Local(Map.Load().PathOf(id))))
                    content.CopyTo(target);
            }
        }

        public bool Rename(string id, string newName)
        {
            return Move(id, null, newName);
        }

        public bool Move(string id, string newParentId)
        {
            return Move(id, newParentId, null);
        }

        public bool Delete(string id)
        {
            lock (sync)
            {
                // The deleted item's id stays in .sugarsync-ids, so an item later made at the same
                // path gets this id back, while the service gives each new item an id of its own.
                string path = Map.Load().PathOf(id);
                if (path == null || path == "" || !Exists(path))
                    return false;
                if (Directory.Exists(Local(path)))
                    Directory.Delete(Local(path), true);
                else
                    File.Delete(Local(path));
                return true;
            }
        }

        /// <summary>
        /// Makes the file public and gives the address of its link; null for an unknown file.
        /// </summary>
        public string PublishLink(string id)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string path = map.PathOf(id);
                if (path == null || !File.Exists(Local(path)))
                    return null;
                map.Public.Add(id);
                map.Save();
                // The address is only built from the id and nothing is shared through any service,
                // so it cannot be opened the way the service's public link can.
                return "https://www.sugarsync.com/pf/" + id;
            }
        }

        private SugarSyncItem Create(string parentId, string name, Stream content)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string parent = map.PathOf(parentId);
                if (parent == null || !Directory.Exists(Local(parent)) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || Exists(Child(parent, name)))
                    return null;
                string path = Child(parent, name);
                if (content == null)
                    Directory.CreateDirectory(Local(path));
                else
                    Write(Local(path), content);
                SugarSyncItem item = Item(map, path);
                map.Save();
                return item;
            }
        }

        private bool Move(string id, string newParentId, string newName)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string path = map.PathOf(id);
                string parent = newParentId == null ? Parent(path) : map.PathOf(newParentId);
                if (path == null || path == "" || parent == null || !Exists(path) || !Directory.Exists(Local(parent)))
                    return false;
                string target = Child(parent, newName ?? Path.GetFileName(path));
                if (Exists(target) || target.StartsWith(path + "/"))
                    return false;
                if (Directory.Exists(Local(path)))
                    Directory.Move(Local(path), Local(target));
                else
                    File.Move(Local(path), Local(target));
                map.Moved(path, target);
                map.Save();
                return true;
            }
        }

        private static SugarSyncItem Item(Map map, string path)
        {
            string local = Local(path);
            bool isFolder = Directory.Exists(local);
            string id = map.IdOf(path);
            return new SugarSyncItem
            {
                Id = id,
                ParentId = map.IdOf(Parent(path)),
                Name = Path.GetFileName(local),
                IsFolder = isFolder,
                Modified = isFolder ? Directory.GetLastWriteTime(local) : File.GetLastWriteTime(local),
                Size = isFolder ? 0 : new FileInfo(local).Length,
                IsPublic = map.Public.Contains(id)
            };
        }

        private static void Write(string local, Stream content)
        {
            using (Stream file = File.Create(local))
                content.CopyTo(file);
        }

        private static bool Exists(string path)
        {
            return File.Exists(Local(path)) || Directory.Exists(Local(path));
        }

        private static string Root
        {
            get { return ConfigurationManager.AppSettings["SugarSyncRoot"]; }
        }

        private static string Local(string path)
        {
            Directory.CreateDirectory(Root);
            return path == "" ? Root : Path.Combine(Root, path);
        }

        private static string Child(string parent, string name)
        {
            return parent == "" ? name : parent + "/" + name;
        }

        private static string Parent(string path)
        {
            return path == null || !path.Contains("/") ? "" : path.Substring(0, path.LastIndexOf('/'));
        }

        /// <summary>
        /// id, public flag and path of each known item, one per line of .sugarsync-ids.
        /// </summary>
        private class Map
        {
            private readonly Dictionary<string, string> paths = new Dictionary<string, string>();
            public readonly HashSet<string> Public = new HashSet<string>();
            private long next = 1;

            private static string MapFile
            {
                get { return Path.Combine(Root, ".sugarsync-ids"); }
            }

            public static Map Load()
            {
                Map map = new Map();
                map.paths["0"] = "";
                if (File.Exists(MapFile))
                {
                    foreach (string[] line in File.ReadAllLines(MapFile).Select(l => l.Split('\t')))
                    {
                        map.paths[line[0]] = line[2];
                        if (line[1] == "public")
                            map.Public.Add(line[0]);
                        map.next = Math.Max(map.next, long.Parse(line[0]) + 1);
                    }
                }
                return map;
            }

            public void Save()
            {
                Directory.CreateDirectory(Root);
                File.WriteAllLines(MapFile, paths.Where(p => p.Key != "0").Select(p => p.Key + "\t" + (Public.Contains(p.Key) ? "public" : "") + "\t" + p.Value));
            }

            public string PathOf(string id)
            {
                string path;
                return id != null && paths.TryGetValue(id, out path) ? path : null;
            }

            public string IdOf(string path)
            {
                string id = paths.FirstOrDefault(p => p.Value == path).Key;
                if (id == null)
                {
                    id = (next++).ToString();
                    paths[id] = path;
                }
                return id;
            }

            public void Moved(string from, string to)
            {
                foreach (string id in paths.Keys.ToList())
                {
                    if (paths[id] == from)
                        paths[id] = to;
                    else if (paths[id].StartsWith(from + "/"))
                        paths[id] = to + paths[id].Substring(from.Length);
                }
            }
        }
    }
}
