// Stand-in for the ZalneRio user-management service, which cannot be had here. It listens on the
// address in App.config (127.0.0.1) and answers the three calls UserManagementAPI.Admin makes with
// the ResultInfo XML the client reads: register a device, say whether a device is registered, and
// check an e-mail and MD5 password against the users it was started with.
// Usage: UserManagementService.exe email=password [email=password ...]
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Xml.Serialization;
using GarraNor;
using UserManagementAPI;

namespace UserManagementService
{
    static class Program
    {
        static readonly HashSet<string> devices = new HashSet<string>();
        static readonly Dictionary<string, string> passwordHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static void Main(string[] args)
        {
            foreach (string user in args)
            {
                int split = user.IndexOf('=');
                passwordHashes[user.Substring(0, split)] = ZalneRioUtility.GETMD5String(user.Substring(split + 1));
            }
            string address = ConfigurationManager.AppSettings["Address"];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Console.WriteLine("User-management stand-in listening on " + address);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ResultInfo result = Answer(context.Request);
                context.Response.ContentType = "text/xml";
                new XmlSerializer(typeof(ResultInfo)).Serialize(context.Response.OutputStream, result);
                context.Response.Close();
            }
        }

        static ResultInfo Answer(HttpListenerRequest request)
        {
            string call = request.Url.AbsolutePath.TrimEnd('/').Split('/').Last();
            if (call == ConfigurationManager.AppSettings["RegisterDevice"])
            {
                string device = XDocument.Load(request.InputStream).Root.Value;
                devices.Add(device);
                return Result(true, "Device registered");
            }
            if (call == ConfigurationManager.AppSettings["IsItRegisterdDevice"])
            {
                bool registered = devices.Contains(request.QueryString["DeviceUniqueId"] ?? "");
                return Result(registered, registered ? "Device is registered" : "Device is not registered");
            }
            if (call == ConfigurationManager.AppSettings["IsAuthorizedUser"])
            {
                string hash;
                bool authorized = passwordHashes.TryGetValue(request.QueryString["emailid"] ?? "", out hash) && hash == request.QueryString["encryptedPassword"];
                return Result(authorized, authorized ? "User authorized" : "Invalid e-mail or password");
            }
            return Result(false, "Unknown call " + call);
        }

        static ResultInfo Result(bool success, string message)
        {
            return new ResultInfo { IsSucess = success, Message = message };
        }
    }
}
