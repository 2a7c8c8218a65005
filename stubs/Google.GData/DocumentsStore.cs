// Stand-in for the Google Documents List service, which cannot be had here, part of the
// Google.GData stand-in. The account's documents are a folder on this machine, named by the
// GoogleDocsRoot setting: a folder is a folder, a document is a file, and its title is the file's
// name. Resource ids ("folder:N", "file:N", "document:N" for a .gdoc file, "spreadsheet:N" for
// .gsheet, "presentation:N" for .gslides, "drawing:N" for .gdraw) and each document's sharing list
// are kept in the hidden file .gdocs-ids of that folder. The service answers on 127.0.0.1 at the
// GoogleDocsAddress setting the requests the engine sends it directly: the resumable upload
// sessions and the adding of a document to a folder, and serves the OAuth sign-in page, which shows
// a code that the token exchange takes once. ClientLogin accepts the GoogleAccount and
// GooglePassword of the settings.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Google.GData.Client
{
    /// <summary>
    /// One document or folder as the store knows it.
    /// </summary>
    internal class StoredDocument
    {
        public string ResourceId;
        public string Path;
        public string ParentId;
        public List<string[]> Acl;
        public string LocalPath;

        public bool IsFolder { get { return ResourceId.StartsWith("folder:"); } }

        public string Title
        {
            get
            {
                string name = System.IO.Path.GetFileName(Path);
                return ResourceId.StartsWith("file:") || IsFolder ? name : System.IO.Path.GetFileNameWithoutExtension(name);
            }
        }

        public DateTime Updated
        {
            get { return IsFolder ? Directory.GetLastWriteTime(LocalPath) : File.GetLastWriteTime(LocalPath); }
        }

        public long Size
        {
            get { return IsFolder ? 0 : new FileInfo(LocalPath).Length; }
        }
    }

    internal static class DocumentsStore
    {
        private static readonly object sync = new object();
        private static HttpListener listener;
        private static readonly HashSet<string> issuedCodes = new HashSet<string>();

        internal static string Address
        {
            get { return ConfigurationManager.AppSettings["GoogleDocsAddress"].TrimEnd('/'); }
        }

        private static string Root
        {
            get { return ConfigurationManager.AppSettings["GoogleDocsRoot"]; }
        }

        internal static string Account
        {
            get { return ConfigurationManager.AppSettings["GoogleAccount"]; }
        }

        internal static string Password
        {
            get { return ConfigurationManager.AppSettings["GooglePassword"]; }
        }

        /// <summary>
        /// Starts the service's listener once per process.
        /// </summary>
        internal static void EnsureService()
        {
            lock (sync)
            {
                if (listener != null)
                    return;
                listener = new HttpListener();
                listener.Prefixes.Add(Address + "/");
                listener.Start();
                new Thread(() =>
                {
                    while (true)
                        Answer(listener.GetContext());
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// True once for each code the sign-in page showed.
        /// </summary>
        internal static bool Redeem(string code)
        {
            lock (issuedCodes)
                return code != null && issuedCodes.Remove(code);
        }

        internal static List<StoredDocument> All()
        {
            lock (sync)
            {
                Map map = Map.Load();
                List<StoredDocument> documents = new List<StoredDocument>();
                Walk(map, "", "", documents);
                map.Save();
                return documents;
            }
        }

        /// <summary>
        /// The document with this id, or null.
        /// </summary>
        internal static StoredDocument Find(string resourceId)
        {
            return All().FirstOrDefault(d => d.ResourceId == resourceId);
        }

        /// <summary>
        /// A new folder, or an empty file to be filled by an upload session, in parentId ("" the
        /// top level). null when the parent is unknown or the title is taken there.
        /// </summary>
        internal static StoredDocument Create(string parentId, string title, bool isFolder)
        {
            lock (sync)
            {
                string parent = ParentPath(parentId);
                if (parent == null || title.IndexOfAny(new[] { '/', '\\' }) >= 0)
                    return null;
                string path = Child(parent, title);
                if (Exists(path))
                    return null;
                if (isFolder)
                    Directory.CreateDirectory(Local(path));
                else
                    File.WriteAllBytes(Local(path), new byte[0]);
            }
            return All().First(d => d.Path == Child(ParentPath(parentId), title));
        }

        internal static void Write(string resourceId, Stream content)
        {
            StoredDocument document = Find(resourceId);
            lock (sync)
            {
                using (Stream file = File.Create(document.LocalPath))
                    content.CopyTo(file);
            }
        }

        /// <summary>
        /// Moves the document into newParentId ("" the top level) under newTitle; false when it
        /// cannot be done.
        /// </summary>
        internal static bool Move(string resourceId, string newParentId, string newTitle)
        {
            StoredDocument document = Find(resourceId);
            lock (sync)
            {
                string parent = ParentPath(newParentId);
                if (document == null || parent == null)
                    return false;
                string name = document.Title == System.IO.Path.GetFileName(document.Path) ? newTitle : newTitle + System.IO.Path.GetExtension(document.Path);
                string target = Child(parent, name);
                if (target == document.Path)
                    return true;
                if (Exists(target) || target.StartsWith(document.Path + "/"))
                    return false;
                if (document.IsFolder)
                    Directory.Move(document.LocalPath, Local(target));
                else
                    File.Move(document.LocalPath, Local(target));
                Map map = Map.Load();
                map.Moved(document.Path, target);
                map.Save();
                return true;
            }
        }

        internal static bool Delete(string resourceId)
        {
            StoredDocument document = Find(resourceId);
            lock (sync)
            {
                if (document == null)
                    return false;
                if (document.IsFolder)
                {
                    // As on the service, the folder's items stay in the account, at the top level,
                    // until they are deleted themselves; one whose name is taken there goes with it.
                    Map map = Map.Load();
                    foreach (string child in Directory.GetFileSystemEntries(document.LocalPath).Where(c => !System.IO.Path.GetFileName(c).StartsWith(".")))
                    {
                        string name = System.IO.Path.GetFileName(child);
                        if (Exists(name))
                            continue;
                        if (Directory.Exists(child))
                            Directory.Move(child, Local(name));
                        else
                            File.Move(child, Local(name));
                        map.Moved(Child(document.Path, name), name);
                    }
                    map.Save();
                    Directory.Delete(document.LocalPath, true);
                }
                else
                    File.Delete(document.LocalPath);
                return true;
            }
        }

        /// <summary>
        /// Adds, changes or removes the sharing entry of scope value for the document.
        /// </summary>
        internal static void Share(string resourceId, string operation, string role, string scopeType, string scopeValue)
        {
            lock (sync)
            {
                Map map = Map.Load();
                List<string[]> acl = map.AclOf(resourceId);
                acl.RemoveAll(entry => entry[2] == (scopeValue ?? "") && entry[0] != "owner");
                if (operation != "delete")
                    acl.Add(new[] { role, scopeType, scopeValue ?? "" });
                map.Save();
            }
        }

        private static void Walk(Map map, string path, string parentId, List<StoredDocument> documents)
        {
            foreach (string child in Directory.GetFileSystemEntries(Local(path)).Where(c => !System.IO.Path.GetFileName(c).StartsWith(".")).OrderBy(c => c, StringComparer.Ordinal))
            {
                string childPath = Child(path, System.IO.Path.GetFileName(child));
                bool isFolder = Directory.Exists(child);
                StoredDocument document = new StoredDocument { ResourceId = map.IdOf(childPath, Kind(child, isFolder)), Path = childPath, ParentId = parentId, LocalPath = child };
                document.Acl = map.AclOf(document.ResourceId);
                documents.Add(document);
                if (isFolder)
                    Walk(map, childPath, document.ResourceId, documents);
            }
        }

        private static string Kind(string local, bool isFolder)
        {
            if (isFolder)
                return "folder";
            switch (System.IO.Path.GetExtension(local).ToLowerInvariant())
            {
                case ".gdoc": return "document";
                case ".gsheet": return "spreadsheet";
                case ".gslides": return "presentation";
                case ".gdraw": return "drawing";
                default: return "file";
            }
        }

        private static string ParentPath(string parentId)
        {
            if (string.IsNullOrEmpty(parentId))
                return "";
            StoredDocument parent = Find(parentId);
            return parent != null && parent.IsFolder ? parent.Path : null;
        }

        private static bool Exists(string path)
        {
            return File.Exists(Local(path)) || Directory.Exists(Local(path));
        }

        private static string Local(string path)
        {
            Directory.CreateDirectory(Root);
            return path == "" ? Root : System.IO.Path.Combine(Root, path);
        }

        private static string Child(string parent, string name)
        {
            return parent == "" ? name : parent + "/" + name;
        }

        /// <summary>
        /// The requests the engine sends to the service directly.
        /// </summary>
        private static void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            const string createSession = "/feeds/upload/create-session/default/private/full";
            const string session = "/feeds/upload/session/default/private/full";
            try
            {
                if (request.HttpMethod == "GET" && path == "/o/oauth2/auth")
                {
                    string code = Guid.NewGuid().ToString("N");
                    lock (issuedCodes)
                        issuedCodes.Add(code);
                    byte[] page = System.Text.Encoding.UTF8.GetBytes("<html><body>Access allowed. Your code: " + code + "</body></html>");
                    context.Response.ContentType = "text/html";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                }
                else if (request.HttpMethod == "PUT" && path.StartsWith(createSession + "/"))
                {
                    // An upload session for a new version of an existing document.
                    string resourceId = HttpUtility.UrlDecode(path.Substring(createSession.Length + 1));
                    if (Find(resourceId) == null)
                        context.Response.StatusCode = 404;
                    else
                        context.Response.AddHeader("Location", Address + session + "/" + HttpUtility.UrlEncode(resourceId));
                }
                else if (request.HttpMethod == "POST" && path.StartsWith(createSession))
                {
                    // An upload session for a new file, in the root or in the folder of the path.
                    string parentId = path.Length > createSession.Length ? HttpUtility.UrlDecode(path.Substring(createSession.Length + 1).Replace("/contents", "")) : "";
                    XNamespace atom = "http://www.w3.org/2005/Atom";
                    string title = XDocument.Load(request.InputStream).Root.Element(atom + "title").Value;
                    StoredDocument created = Create(parentId, title, false);
                    if (created == null)
                        context.Response.StatusCode = 409;
                    else
                        context.Response.AddHeader("Location", Address + session + (parentId == "" ? "" : "/" + HttpUtility.UrlEncode(parentId) + "/contents") + "/" + HttpUtility.UrlEncode(created.ResourceId));
                }
                else if (request.HttpMethod == "PUT" && path.StartsWith(session + "/"))
                {
                    Write(HttpUtility.UrlDecode(path.Substring(path.LastIndexOf('/') + 1)), request.InputStream);
                }
                else if (request.HttpMethod == "POST" && Regex.IsMatch(path, "^/feeds/default/private/full/[^/]+/contents$"))
                {
                    // Adds a document to a folder.
                    string folderId = HttpUtility.UrlDecode(path.Split('/')[5]);
                    XNamespace atom = "http://www.w3.org/2005/Atom";
                    string entryId = XDocument.Load(request.InputStream).Root.Element(atom + "id").Value;
                    context.Response.StatusCode = Move(HttpUtility.UrlDecode(entryId.Substring(entryId.LastIndexOf('/') + 1)), folderId, Find(HttpUtility.UrlDecode(entryId.Substring(entryId.LastIndexOf('/') + 1))).Title) ? 201 : 400;
                }
                else
                    context.Response.StatusCode = 404;
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }

        /// <summary>
        /// id, path and sharing list of each known document, one per line of .gdocs-ids.
        /// </summary>
        private class Map
        {
            private readonly Dictionary<string, string> paths = new Dictionary<string, string>();
            private readonly Dictionary<string, List<string[]>> acls = new Dictionary<string, List<string[]>>();
            private long next = 1;

            private static string MapFile
            {
                get { return System.IO.Path.Combine(Root, ".gdocs-ids"); }
            }

            public static Map Load()
            {
                Map map = new Map();
                if (File.Exists(MapFile))
                {
                    foreach (string[] line in File.ReadAllLines(MapFile).Select(l => l.Split('\t')))
                    {
                        map.paths[line[0]] = line[1];
                        map.acls[line[0]] = line[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(',')).ToList();
                        map.next = Math.Max(map.next, long.Parse(line[0].Substring(line[0].IndexOf(':') + 1)) + 1);
                    }
                }
                return map;
            }

            public void Save()
            {
                Directory.CreateDirectory(Root);
                File.WriteAllLines(MapFile, paths.Select(p => p.Key + "\t" + p.Value + "\t" + string.Join(";", acls[p.Key].Select(e => string.Join(",", e)))));
            }

            public string IdOf(string path, string kind)
            {
                string id = paths.FirstOrDefault(p => p.Value == path && p.Key.StartsWith(kind + ":")).Key;
                if (id == null)
                {
                    id = kind + ":" + next++;
                    paths[id] = path;
                    acls[id] = new List<string[]> { new[] { "owner", "user", Account } };
                }
                return id;
            }

            public List<string[]> AclOf(string id)
            {
                return acls[id];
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
