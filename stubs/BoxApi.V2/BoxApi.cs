// Stand-in for the Box client library (BoxApi.V2) and the Box service, neither of which can be had
// here. The account's Box is a folder on this machine, named by the BoxRoot setting of the
// program's config file. Items get numeric ids, "0" being the root folder, kept in the hidden file
// .box-ids of that folder with the items that have a shared link. The stand-in also answers, on
// 127.0.0.1 at the BoxDownloadAddress and BoxApiAddress settings, the two requests the engine sends
// to the service directly: a file download and the creation of a shared link, and serves the
// sign-in page, which shows a code that the token exchange takes once. The token refresh is a plain
// sign-in stand-in that hands back a new token pair. Only the members the project calls
// are here.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BoxApi.V2.Model;
using BoxApi.V2.Model.Enum;
using BoxApi.V2.Model.Fields;
using File = BoxApi.V2.Model.File;

namespace BoxApi.V2
{
    public class BoxManager
    {
        /// <summary>
        /// The access token is ignored and no credentials are checked, whereas the real client
        /// sends the token with each request to the service; making a manager here also starts the
        /// local listener.
        /// </summary>
        public BoxManager(string accessToken)
        {
            BoxService.Start();
        }

        public Folder GetFolder(string id)
        {
            return BoxStore.GetFolder(id);
        }

        public Folder GetFolder(string id, List<FolderField> fields)
        {
            return BoxStore.GetFolder(id);
        }

        /// <summary>
        /// The fields, etag, limit and offset arguments are ignored, so the whole folder always
        /// comes back with every direct child, unlike the real client, which passes them to the
        /// service to choose the fields and page the listing.
        /// </summary>
        public Folder GetFolder(string id, IEnumerable<FolderField> fields, string etag, int? limit, int? offset)
        {
            return BoxStore.GetFolder(id);
        }

        /// <summary>
        /// Throws for an id that names no file.
        /// </summary>
        public File GetFile(string id)
        {
            File file = BoxStore.GetFile(id);
            if (file == null)
                throw new InvalidOperationException("Box: no file " + id);
            return file;
        }

        public File GetFile(string id, List<FileField> fields)
        {
            return GetFile(id);
        }

        /// <summary>
        /// null when the parent is unknown or already holds an item of that name.
        /// </summary>
        public Folder CreateFolder(Folder parent, string name, List<FolderField> fields)
        {
            return BoxStore.Create(parent.Id, name, null) as Folder;
        }

        /// <summary>
        /// A new file in the folder parentId; given a file's own id, a new version of that file.
        /// null when the name is taken or the id is unknown.
        /// </summary>
        public File CreateFile(string parentId, string name, Stream content, List<FileField> fields)
        {
            return BoxStore.Create(parentId, name, content) as File;
        }

        /// <summary>
        /// Nothing is sent to the service here: the given file goes back to onSuccess unchanged,
        /// and onFailure runs only for null, whereas the real client sends the file's changed
        /// values and returns the service's answer.
        /// </summary>
        public void Update(Action<File> onSuccess, Action<Error> onFailure, File file, List<FileField> fields)
        {
            if (file != null)
                onSuccess(file);
            else
                onFailure(new Error());
        }

        public Folder MoveFolder(string id, string newParentId, List<FolderField> fields, string etag)
        {
            return BoxStore.Move(id, newParentId, null) as Folder;
        }

        /// <summary>
        /// The fields and etag are ignored, so a move is never refused over an outdated etag as the
        /// service can refuse it.
        /// </summary>
        public File MoveFile(string id, string newParentId, List<FileField> fields, string etag)
        {
            return BoxStore.Move(id, newParentId, null) as File;
        }

        public Folder RenameFolder(string id, string newName)
        {
            return BoxStore.Move(id, null, newName) as Folder;
        }

        public File RenameFile(string id, string newName)
        {
            return BoxStore.Move(id, null, newName) as File;
        }

        public void Read(string id, Stream output)
        {
            using (Stream content = System.IO.File.OpenRead(BoxStore.LocalPathOf(id)))
                content.CopyTo(output);
        }

        public void DeleteFolder(Action<object> onSuccess, Action<Error> onFailure, string id)
        {
            if (BoxStore.Delete(id, true))
                onSuccess(null);
            else
                onFailure(new Error());
        }

        public void DeleteFile(Action onSuccess, Action<Error> onFailure, string id)
        {
            if (BoxStore.Delete(id, false))
                onSuccess();
            else
                onFailure(new Error());
        }
    }

    /// <summary>
    /// The account folder and its id map.
    /// </summary>
    internal static class BoxStore
    {
        private static readonly object sync = new object();

        private static string Root
        {
            get { return ConfigurationManager.AppSettings["BoxRoot"]; }
        }

        internal static Folder GetFolder(string id)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string path = map.PathOf(id);
                return path != null && Directory.Exists(Local(path)) ? (Folder)Item(map, path, true) : null;
            }
        }

        internal static File GetFile(string id)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string path = map.PathOf(id);
                return path != null && System.IO.File.Exists(Local(path)) ? (File)Item(map, path, true) : null;
            }
        }

        internal static string LocalPathOf(string id)
        {
            lock (sync)
                return Local(Map.Load().PathOf(id));
        }

        internal static object Create(string parentId, string name, Stream content)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string parent = map.PathOf(parentId);
                if (parent == null)
                    return null;
                if (content != null && System.IO.File.Exists(Local(parent)))
                {
                    Write(Local(parent), content);
                    return Item(map, parent, false);
                }
                string path = Child(parent, name);
                if (!Directory.Exists(Local(parent)) || Exists(path))
                    return null;
                if (content == null)
                    Directory.CreateDirectory(Local(path));
                else
                    Write(Local(path), content);
                object item = Item(map, path, false);
                map.Save();
                return item;
            }
        }

        /// <summary>
        /// Moves the item into newParentId (or leaves it where it is) under newName (or its name).
        /// </summary>
        internal static object Move(string id, string newParentId, string newName)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string path = map.PathOf(id);
                string parent = newParentId == null ? Parent(path) : map.PathOf(newParentId);
                if (path == null || path == "" || parent == null || !Exists(path) || !Directory.Exists(Local(parent)))
                    return null;
                string target = Child(parent, newName ?? Path.GetFileName(path));
                if (Exists(target))
                    return null;
                if (Directory.Exists(Local(path)))
                    Directory.Move(Local(path), Local(target));
                else
                    System.IO.File.Move(Local(path), Local(target));
                map.Moved(path, target);
                map.Save();
                return Item(map, target, false);
            }
        }

        internal static bool Delete(string id, bool isFolder)
        {
            lock (sync)
            {
                Map map = Map.Load();
                string path = map.PathOf(id);
                if (path == null || path == "")
                    return false;
                if (isFolder && Directory.Exists(Local(path)))
                    Directory.Delete(Local(path), true);
                else if (!isFolder && System.IO.File.Exists(Local(path)))
                    System.IO.File.Delete(Local(path));
                else
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Gives the file a shared link and returns its address.
        /// </summary>
        internal static string Share(string id, string baseAddress)
        {
            lock (sync)
            {
                Map map = Map.Load();
                if (map.PathOf(id) == null || !System.IO.File.Exists(Local(map.PathOf(id))))
                    return null;
                map.Shared.Add(id);
                map.Save();
                return baseAddress.TrimEnd('/') + "/shared/" + id;
            }
        }

        private static object Item(Map map, string path, bool withChildren)
        {
            string local = Local(path);
            string id = map.IdOf(path);
            SharedLink link = map.Shared.Contains(id) ? new SharedLink() : null;
            if (System.IO.File.Exists(local))
                return new File { Id = id, Name = Path.GetFileName(local), ContentModifiedAt = System.IO.File.GetLastWriteTime(local), Size = new FileInfo(local).Length, SharedLink = link };
            Folder folder = new Folder { Id = id, Name = path == "" ? "All Files" : Path.GetFileName(local), ContentModifiedAt = Directory.GetLastWriteTime(local), SharedLink = link };
            folder.Size = Directory.GetFiles(local, "*", SearchOption.AllDirectories).Where(f => !Path.GetFileName(f).StartsWith(".")).Sum(f => new FileInfo(f).Length);
            if (withChildren)
            {
                foreach (string child in Directory.GetFileSystemEntries(local).Where(c => !Path.GetFileName(c).StartsWith(".")).OrderBy(c => c, StringComparer.Ordinal))
                {
                    object item = Item(map, Child(path, Path.GetFileName(child)), false);
                    if (item is Folder)
                        folder.Folders.Add((Folder)item);
                    else
                        folder.Files.Add((File)item);
                }
                map.Save();
            }
            return folder;
        }

        private static void Write(string local, Stream content)
        {
            using (Stream file = System.IO.File.Create(local))
                content.CopyTo(file);
        }

        private static bool Exists(string path)
        {
            return System.IO.File.Exists(Local(path)) || Directory.Exists(Local(path));
        }

        private static string Local(string path)
        {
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
        /// id, shared flag and path of each known item, one per line of .box-ids.
        /// </summary>
        private class Map
        {
            private readonly Dictionary<string, string> paths = new Dictionary<string, string>();
            public readonly HashSet<string> Shared = new HashSet<string>();
            private long next = 1;

            private static string MapFile
            {
                get { return Path.Combine(Root, ".box-ids"); }
            }

            public static Map Load()
            {
                Map map = new Map();
                map.paths["0"] = "";
                if (System.IO.File.Exists(MapFile))
                {
                    foreach (string[] line in System.IO.File.ReadAllLines(MapFile).Select(l => l.Split('\t')))
                    {
                        map.paths[line[0]] = line[2];
                        if (line[1] == "shared")
                            map.Shared.Add(line[0]);
                        map.next = Math.Max(map.next, long.Parse(line[0]) + 1);
                    }
                }
                return map;
            }

            public void Save()
            {
                Directory.CreateDirectory(Root);
                System.IO.File.WriteAllLines(MapFile, paths.Where(p => p.Key != "0").Select(p => p.Key + "\t" + (Shared.Contains(p.Key) ? "shared" : "") + "\t" + p.Value));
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

            /// <summary>
            /// The item and everything below it keep their ids at the new path.
            /// </summary>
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

    /// <summary>
    /// The two requests the engine sends to the service directly, answered from the same store.
    /// </summary>
    internal static class BoxService
    {
        private static HttpListener listener;
        private static readonly HashSet<string> issuedCodes = new HashSet<string>();

        /// <summary>
        /// Starts the service's listener once per process.
        /// </summary>
        internal static void Start()
        {
            lock (issuedCodes)
            {
                if (listener == null)
                    listener = Listen();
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

        private static HttpListener Listen()
        {
            HttpListener listener = new HttpListener();
            foreach (string address in new[] { ConfigurationManager.AppSettings["BoxDownloadAddress"], ConfigurationManager.AppSettings["BoxApiAddress"] }.Distinct())
                listener.Prefixes.Add(address.TrimEnd('/') + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                    Answer(listener.GetContext());
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            string id = parts.Last();
            try
            {
                if (context.Request.HttpMethod == "GET" && parts.Length == 5 && parts[0] == "api" && parts[2] == "download")
                {
                    using (Stream content = System.IO.File.OpenRead(BoxStore.LocalPathOf(id)))
                        content.CopyTo(context.Response.OutputStream);
                }
                else if (context.Request.HttpMethod == "GET" && parts.Length == 2 && parts[1] == "authorize")
                {
                    string code = Guid.NewGuid().ToString("N");
                    lock (issuedCodes)
                        issuedCodes.Add(code);
                    byte[] page = Encoding.UTF8.GetBytes("<html><body>Access allowed. Your code: " + code + "</body></html>");
                    context.Response.ContentType = "text/html";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                }
                else if (context.Request.HttpMethod == "PUT" && parts.Length == 3 && parts[1] == "files")
                {
                    string link = BoxStore.Share(id, ConfigurationManager.AppSettings["BoxApiAddress"]);
                    if (link == null)
                        context.Response.StatusCode = 404;
                    else
                    {
                        byte[] body = Encoding.UTF8.GetBytes("{\"type\":\"file\",\"id\":\"" + id + "\",\"shared_link\":{\"url\":\"" + link + "\"}}");
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                else
                    context.Response.StatusCode = 404;
            }
            catch (Exception)
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}

namespace BoxApi.V2.Model
{
    public class Folder
    {
        public Folder()
        {
            Folders = new List<Folder>();
            Files = new List<File>();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime? ContentModifiedAt { get; set; }
        public long Size { get; set; }
        public SharedLink SharedLink { get; set; }
        public List<Folder> Folders { get; private set; }
        public List<File> Files { get; private set; }
    }

    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime? ContentModifiedAt { get; set; }
        public long Size { get; set; }
        public SharedLink SharedLink { get; set; }
    }

    public class SharedLink
    {
    }

    public class Error
    {
    }
}

namespace BoxApi.V2.Model.Enum
{
    public enum BoxManagerOptions
    {
        None
    }
}

namespace BoxApi.V2.Model.Fields
{
    public enum FileField
    {
        ContentCreatedAt, ContentModifiedAt, CreatedAt, CreatedBy, Description, Etag, ItemStatus, ModifiedAt, ModifiedBy, Name, OwnedBy, Parent, PathCollection, SequenceId, Sha1, SharedLink, Size
    }

    public enum FolderField
    {
        ContentCreatedAt, ContentModifiedAt, CreatedAt, CreatedBy, Description, Etag, FolderUploadEmail, ItemCollection, ItemStatus, ModifiedAt, ModifiedBy, Name, OwnedBy, Parent, PathCollection, SequenceId, SharedLink, Size, SyncState
    }
}

namespace BoxApi.V2.Authentication.OAuth2
{
    public class OAuthToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// The sign-in stand-in: any refresh token gets a new token pair.
    /// </summary>
    public class TokenProvider
    {
        /// <summary>
        /// The client id, secret, proxy and options are all ignored; the real provider sends them
        /// with its token requests to Box.
        /// </summary>
        public TokenProvider(string clientId, string clientSecret, IWebProxy proxy, BoxManagerOptions options)
        {
        }

        /// <summary>
        /// The page where the user allows the program to use the account; it shows the code
        /// GetAccessToken takes.
        /// </summary>
        public static string GetAuthorizationUrl(string clientId)
        {
            BoxService.Start();
            return ConfigurationManager.AppSettings["BoxApiAddress"].TrimEnd('/') + "/oauth2/authorize?response_type=code&client_id=" + Uri.EscapeDataString(clientId);
        }

        public OAuthToken GetAccessToken(string code)
        {
            if (!BoxService.Redeem(code))
                throw new InvalidOperationException("Box: unknown code");
            return RefreshAccessToken(code);
        }

        /// <summary>
        /// Any non-empty string is accepted and none is used up, unlike Box, which accepts only a
        /// refresh token it issued itself.
        /// </summary>
        public OAuthToken RefreshAccessToken(string refreshToken)
        {
            if (string.IsNullOrEmpty(refreshToken))
                throw new InvalidOperationException("Box: no refresh token");
            return new OAuthToken { AccessToken = Guid.NewGuid().ToString("N"), RefreshToken = Guid.NewGuid().ToString("N") };
        }
    }
}
