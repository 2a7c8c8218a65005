// Stand-in for the Google Data client library (Google.GData.Client, .ResumableUpload, .Documents,
// .Extensions, .AccessControl and Google.Documents), which no registry serves. Only the types and
// members the project calls are here; they work on the Documents service stand-in of
// DocumentsStore.cs. ClientLogin and the OAuth2 token calls are a plain sign-in stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Google.GData.AccessControl;
using Google.GData.Client;
using Google.GData.Documents;
using Google.GData.Extensions;

namespace Google.GData.Client
{
    public interface IService
    {
    }

    public interface IGDataRequestFactory
    {
    }

    public class GDataRequestFactory : IGDataRequestFactory
    {
    }

    public class GDataCredentials
    {
        internal string Username;
        internal string Password;
    }

    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException() : base("Invalid credentials") { }
    }

    /// <summary>
    /// URL encoding as the library does it, without System.Web.
    /// </summary>
    public static class HttpUtility
    {
        public static string UrlEncode(string text)
        {
            return WebUtility.UrlEncode(text);
        }

        public static string UrlDecode(string text)
        {
            return WebUtility.UrlDecode(text);
        }
    }

    public static class ServiceNames
    {
        public const string Documents = "writely";
    }

    public interface IExtensionElementFactory
    {
        string XmlName { get; }
    }

    public class ExtensionList : List<IExtensionElementFactory>
    {
    }

    /// <summary>
    /// An XML element of an entry, e.g. an importFormat of the metadata feed.
    /// </summary>
    public class XmlExtension : IExtensionElementFactory
    {
        public XmlExtension(XmlNode node)
        {
            Node = node;
        }

        public string XmlName { get { return Node.LocalName; } }

        public XmlNode Node { get; private set; }
    }

    public class AtomTextConstruct
    {
        public string Text { get; set; }
    }

    public class AtomId
    {
        public AtomId(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
    }

    public class AtomLink
    {
        /// <summary>
        /// The type and rel arguments are ignored in this stub, unlike the library's AtomLink,
        /// which keeps them as the link's Type and Rel.
        /// </summary>
        public AtomLink(string type, string rel)
        {
        }

        public string HRef { get; set; }

        public string AbsoluteUri { get { return HRef; } }
    }

    public class AtomLinkCollection : List<AtomLink>
    {
    }

    public enum GDataBatchOperationType
    {
        insert,
        update,
        delete
    }

    public class GDataBatchEntryData
    {
        public GDataBatchEntryData(GDataBatchOperationType type) : this(null, type) { }

        /// <summary>
        /// The id is dropped in this stub, unlike the library, which keeps it as the batch entry's
        /// Id.
        /// </summary>
        public GDataBatchEntryData(string id, GDataBatchOperationType type)
        {
            Type = type;
        }

        public GDataBatchOperationType Type { get; private set; }
    }

    public class AtomEntry
    {
        public AtomEntry()
        {
            Title = new AtomTextConstruct();
            ExtensionElements = new ExtensionList();
        }

        public AtomTextConstruct Title { get; private set; }

        public string Etag { get; internal set; }

        public DateTime Updated { get; internal set; }

        public AtomId Id { get; set; }

        public GDataBatchEntryData BatchData { get; set; }

        public ExtensionList ExtensionElements { get; private set; }

        /// <summary>
        /// The namespace is ignored in this stub, so the first element with that local name matches
        /// whatever its namespace; the library matches on both name and namespace.
        /// </summary>
        public object FindExtension(string localName, string ns)
        {
            return ExtensionElements.FirstOrDefault(e => e.XmlName == localName);
        }

        public ExtensionList FindExtensions(string localName, string ns)
        {
            ExtensionList found = new ExtensionList();
            found.AddRange(ExtensionElements.Where(e => e.XmlName == localName));
            return found;
        }

        /// <summary>
        /// The entry as Atom XML, with its title.
        /// </summary>
        public void SaveToXml(Stream stream)
        {
            XmlWriter writer = XmlWriter.Create(stream);
            writer.WriteStartElement("entry", "http://www.w3.org/2005/Atom");
            writer.WriteElementString("title", "http://www.w3.org/2005/Atom", Title.Text);
            writer.WriteEndElement();
            writer.Flush();
        }
    }

    public class AtomFeed
    {
        /// <summary>
        /// The uri and service are ignored in this stub, unlike the library's AtomFeed, which keeps
        /// them for later queries and posts.
        /// </summary>
        public AtomFeed(Uri uri, IService service)
        {
            Entries = new List<AtomEntry>();
        }

        public List<AtomEntry> Entries { get; private set; }
    }

    public class Feed<T>
    {
        internal Feed(IEnumerable<T> entries)
        {
            Entries = entries.ToList();
        }

        public IEnumerable<T> Entries { get; private set; }
    }

    public class OAuth2Parameters
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Scope { get; set; }
        public string AccessType { get; set; }
        public string ApprovalPrompt { get; set; }
        public string AccessCode { get; set; }
        public DateTime TokenExpiry { get; set; }
    }

    /// <summary>
    /// The sign-in stand-in: a refresh token, or a code the sign-in page showed, gets a new access
    /// token.
    /// </summary>
    public static class OAuthUtil
    {
        /// <summary>
        /// No token endpoint is called in this stub: any non-empty refresh token gets a new random
        /// access token that expires in an hour, while the library asks the OAuth2 server.
        /// </summary>
        public static void RefreshAccessToken(OAuth2Parameters parameters)
        {
            if (string.IsNullOrEmpty(parameters.RefreshToken))
                throw new InvalidCredentialsException();
            parameters.AccessToken = Guid.NewGuid().ToString("N");
            parameters.TokenExpiry = DateTime.Now.AddHours(1);
        }

        public static string CreateOAuth2AuthorizationUrl(OAuth2Parameters parameters)
        {
            DocumentsStore.EnsureService();
            return DocumentsStore.Address + "/o/oauth2/auth?client_id=" + HttpUtility.UrlEncode(parameters.ClientId) + "&redirect_uri=" + HttpUtility.UrlEncode(parameters.RedirectUri);
        }

        public static void GetAccessToken(OAuth2Parameters parameters)
        {
            if (!DocumentsStore.Redeem(parameters.AccessCode))
                throw new InvalidCredentialsException();
            parameters.AccessToken = Guid.NewGuid().ToString("N");
            parameters.RefreshToken = Guid.NewGuid().ToString("N");
            parameters.TokenExpiry = DateTime.Now.AddHours(1);
        }
    }

    public class RequestSettings
    {
        public RequestSettings(string applicationName, OAuth2Parameters parameters)
        {
            Parameters = parameters;
        }

        internal OAuth2Parameters Parameters { get; private set; }
    }

    public abstract class Authenticator
    {
        /// <summary>
        /// No authorization header is added in this stub, unlike the library's authenticators,
        /// which attach their token or ClientLogin credentials to the request.
        /// </summary>
        public HttpWebRequest CreateHttpWebRequest(string method, Uri target)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
            request.Method = method;
            return request;
        }
    }

    public class ClientLoginAuthenticator : Authenticator
    {
        public ClientLoginAuthenticator(string applicationName, string serviceName, GDataCredentials credentials)
        {
        }
    }

    public class OAuth2Authenticator : Authenticator
    {
        public OAuth2Authenticator(string applicationName, OAuth2Parameters parameters)
        {
        }
    }

    /// <summary>
    /// The Documents service's entries, read from and written to the store.
    /// </summary>
    public class Service : IService
    {
        public Service()
        {
            Credentials = new GDataCredentials();
            RequestFactory = new GDataRequestFactory();
            DocumentsStore.EnsureService();
        }

        public IGDataRequestFactory RequestFactory { get; private set; }

        public GDataCredentials Credentials { get; private set; }

        public void setUserCredentials(string username, string password)
        {
            Credentials.Username = username;
            Credentials.Password = password;
        }

        /// <summary>
        /// ClientLogin: a token for the account the stand-in serves, else InvalidCredentialsException.
        /// </summary>
        public string QueryClientLoginToken()
        {
            if (Credentials.Username != null && (Credentials.Username != DocumentsStore.Account || Credentials.Password != DocumentsStore.Password))
                throw new InvalidCredentialsException();
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Creates the folder the entry describes in the folder of the uri, or at the top level.
        /// </summary>
        public TEntry Insert<TEntry>(Uri feedUri, TEntry entry) where TEntry : AtomEntry
        {
            StoredDocument created = DocumentsStore.Create(DocumentsListQuery.IdIn(feedUri.AbsolutePath), entry.Title.Text, true);
            if (created == null)
                throw new WebException("Documents: the folder could not be created");
            return (TEntry)(AtomEntry)new DocumentEntry(created);
        }

        /// <summary>
        /// The service's metadata, or the entry of a document; throws for an unknown document.
        /// </summary>
        public AtomEntry Get(string entryUri)
        {
            if (entryUri.EndsWith("/feeds/metadata/default"))
                return Metadata();
            StoredDocument document = DocumentsStore.Find(DocumentsListQuery.IdIn(new Uri(entryUri).AbsolutePath));
            if (document == null)
                throw new WebException("Documents: no such entry");
            return new DocumentEntry(document);
        }

        /// <summary>
        /// Stores the entry's title.
        /// </summary>
        public AtomEntry Update(AtomEntry entry)
        {
            DocumentEntry document = (DocumentEntry)entry;
            if (!DocumentsStore.Move(document.ResourceId, DocumentsStore.Find(document.ResourceId).ParentId, document.Title.Text))
                throw new WebException("Documents: the entry could not be updated");
            return entry;
        }

        /// <summary>
        /// The etag is ignored in this stub, so the delete goes ahead without the If-Match check
        /// the library sends.
        /// </summary>
        public void Delete(Uri uri, string etag)
        {
            if (!DocumentsStore.Delete(DocumentsListQuery.IdIn(uri.AbsolutePath)))
                throw new WebException("Documents: no such entry");
        }

        /// <summary>
        /// Applies the sharing changes of the feed to the document of the uri.
        /// </summary>
        public AtomFeed Batch(AtomFeed feed, Uri batchUri)
        {
            string resourceId = HttpUtility.UrlDecode(batchUri.AbsolutePath.Split('/')[5]);
            if (DocumentsStore.Find(resourceId) == null)
                throw new WebException("Documents: no such entry");
            foreach (AclEntry entry in feed.Entries.Cast<AclEntry>())
                DocumentsStore.Share(resourceId, entry.BatchData.Type.ToString(), entry.Role.Value, entry.Scope.Type, entry.Scope.Value);
            // The feed passed in comes back unchanged in this stub, unlike the library, which
            // returns the service's result feed with a status for each entry.
            return feed;
        }

        private static AtomEntry Metadata()
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<metadata xmlns:docs='http://schemas.google.com/docs/2007'>"
                + "<docs:importFormat source='application/msword' target='document'/>"
                + "<docs:importFormat source='text/plain' target='document'/>"
                + "<docs:exportFormat source='document' target='application/msword'/>"
                + "<docs:exportFormat source='spreadsheet' target='application/vnd.ms-excel'/>"
                + "<docs:feature>upload_any</docs:feature></metadata>");
            AtomEntry entry = new AtomEntry();
            foreach (XmlNode node in xml.DocumentElement.ChildNodes)
                entry.ExtensionElements.Add(new XmlExtension(node));
            return entry;
        }
    }
}

namespace Google.GData.Client.ResumableUpload
{
    public class ResumableUploader
    {
        public const string EditMediaRelation = "http://schemas.google.com/g/2005#resumable-edit-media";
        public const string CreateMediaRelation = "http://schemas.google.com/g/2005#resumable-create-media";

        public ResumableUploader() { }

        /// <summary>
        /// The chunk size is ignored in this stub; UploadStream sends everything at once.
        /// </summary>
        public ResumableUploader(int chunkSizeMb) { }

        public static Uri GetResumableEditUri(AtomLinkCollection links)
        {
            // Returns the first link whatever its relation, unlike the library, which looks for
            // the link with the resumable relation. GetResumableCreateUri below does the same.
            return new Uri(links.First().HRef);
        }

        public static Uri GetResumableCreateUri(AtomLinkCollection links)
        {
            return new Uri(links.First().HRef);
        }

        /// <summary>
        /// Sends the stream to the upload session.
        /// </summary>
        public WebResponse UploadStream(string httpMethod, Uri sessionUri, Authenticator authenticator, Stream stream, string contentType, object userData)
        {
            // The whole stream goes in one request in this stub, and userData is unused; the
            // library uploads in chunks.
            HttpWebRequest request = authenticator.CreateHttpWebRequest(httpMethod, sessionUri);
            request.ContentType = contentType;
            using (Stream body = request.GetRequestStream())
                stream.CopyTo(body);
            return request.GetResponse();
        }
    }
}

namespace Google.GData.Documents
{
    public class DocumentsService : Service
    {
        public DocumentsService(string applicationName) { }
    }

    public static class DocumentsListQuery
    {
        public static readonly string documentsBaseUri = DocumentsStore.Address + "/feeds/default/private/full";
        public static readonly string documentsAclUri = DocumentsStore.Address + "/feeds/default/private/expandAcl";
        public static readonly string foldersUriTemplate = DocumentsStore.Address + "/feeds/default/private/full/{0}/contents";

        /// <summary>
        /// The resource id a feed path names: "x" of ".../full/x" or of ".../full/x/contents",
        /// "" for the feed itself.
        /// </summary>
        internal static string IdIn(string absolutePath)
        {
            string[] parts = absolutePath.Split('/');
            return parts.Length > 5 ? HttpUtility.UrlDecode(parts[5]) : "";
        }
    }

    public class DocumentEntry : AtomEntry
    {
        public DocumentEntry()
        {
            ParentFolders = new List<AtomLink>();
        }

        internal DocumentEntry(StoredDocument document) : this()
        {
            ResourceId = document.ResourceId;
            Title.Text = document.Title;
            Updated = document.Updated;
            Etag = document.Updated.Ticks.ToString();
            if (document.ParentId != "")
                ParentFolders.Add(new AtomLink("application/atom+xml", "parent") { HRef = DocumentsListQuery.documentsBaseUri + "/" + HttpUtility.UrlEncode(document.ParentId) });
            AtomFeed acl = new AtomFeed(null, null);
            foreach (string[] share in document.Acl)
                acl.Entries.Add(new AclEntry { Role = new AclRole(share[0]), Scope = new AclScope { Type = share[1], Value = share[2] == "" ? null : share[2] } });
            ExtensionElements.Add(new FeedLink(acl));
        }

        /// <summary>
        /// Never set from the stored document in this stub, so it stays false for folders too,
        /// unlike the library, where it follows the entry's folder category.
        /// </summary>
        public bool IsFolder { get; set; }

        public string ResourceId { get; private set; }

        public List<AtomLink> ParentFolders { get; private set; }
    }
}

namespace Google.GData.Extensions
{
    /// <summary>
    /// The link from a document to its sharing list.
    /// </summary>
    public class FeedLink : IExtensionElementFactory
    {
        internal FeedLink(AtomFeed feed)
        {
            Feed = feed;
        }

        public string XmlName { get { return "feedLink"; } }

        public AtomFeed Feed { get; private set; }
    }
}

namespace Google.GData.AccessControl
{
    public class AclRole : IExtensionElementFactory
    {
        public AclRole(string value)
        {
            Value = value;
        }

        public string XmlName { get { return "role"; } }

        public string Value { get; private set; }
    }

    public class AclScope : IExtensionElementFactory
    {
        public string XmlName { get { return "scope"; } }

        public string Type { get; set; }

        public string Value { get; set; }
    }

    public class AclEntry : AtomEntry
    {
        private AclRole role;
        private AclScope scope;

        public AclRole Role
        {
            get { return role; }
            set { ExtensionElements.Remove(role); role = value; ExtensionElements.Add(value); }
        }

        public AclScope Scope
        {
            get { return scope; }
            set { ExtensionElements.Remove(scope); scope = value; ExtensionElements.Add(value); }
        }
    }
}

namespace Google.Documents
{
    public class Document
    {
        public enum DocumentType
        {
            Document,
            Spreadsheet,
            Presentation,
            PDF,
            Drawing,
            Unknown
        }

        public enum DownloadType
        {
            pdf,
            doc,
            xls,
            ppt
        }

        internal Document(StoredDocument document)
        {
            DocumentEntry = new DocumentEntry(document);
            LocalPath = document.LocalPath;
            QuotaBytesUsed = (ulong)document.Size;
        }

        internal string LocalPath { get; private set; }

        public DocumentEntry DocumentEntry { get; private set; }

        public string Title { get { return DocumentEntry.Title.Text; } }

        public string ResourceId { get { return DocumentEntry.ResourceId; } }

        public DateTime Updated { get { return DocumentEntry.Updated; } }

        public ulong QuotaBytesUsed { get; private set; }

        public List<AtomLink> ParentFolders { get { return DocumentEntry.ParentFolders; } }

        public DocumentType Type
        {
            get
            {
                switch (ResourceId.Substring(0, ResourceId.IndexOf(':')))
                {
                    case "document": return DocumentType.Document;
                    case "spreadsheet": return DocumentType.Spreadsheet;
                    case "presentation": return DocumentType.Presentation;
                    case "drawing": return DocumentType.Drawing;
                    case "pdf": return DocumentType.PDF;
                    default: return DocumentType.Unknown;
                }
            }
        }
    }

    public class DocumentsRequest
    {
        public DocumentsRequest(RequestSettings settings)
        {
            // The settings are ignored in this stub, so no OAuth2 parameters reach the service.
            Service = new DocumentsService("ZalneRio");
        }

        public DocumentsService Service { get; private set; }

        public string BaseUri { get { return DocumentsListQuery.documentsBaseUri; } }

        public IWebProxy Proxy { get; set; }

        /// <summary>
        /// The document the uri names; throws for an unknown one.
        /// </summary>
        public T Retrieve<T>(Uri uri) where T : Document
        {
            StoredDocument document = DocumentsStore.Find(DocumentsListQuery.IdIn(uri.AbsolutePath));
            if (document == null)
                throw new WebException("Documents: no such document");
            return (T)new Document(document);
        }

        /// <summary>
        /// Every document and folder of the account.
        /// </summary>
        public Feed<T> Get<T>(Uri uri) where T : Document
        {
            // The uri and any query in it are ignored in this stub, unlike the library, which
            // fetches the feed the uri names.
            return new Feed<T>(DocumentsStore.All().Select(d => (T)new Document(d)));
        }

        /// <summary>
        /// The document's content; the stand-in exports a native document as it is stored.
        /// </summary>
        public Stream Download(Document document, string exportFormat)
        {
            return new MemoryStream(File.ReadAllBytes(document.LocalPath));
        }

        /// <summary>
        /// Takes the document out of the folder of ".../full/folder/contents/document".
        /// </summary>
        public void Delete(Uri uri, string etag)
        {
            string resourceId = HttpUtility.UrlDecode(uri.AbsolutePath.Substring(uri.AbsolutePath.LastIndexOf('/') + 1));
            StoredDocument document = DocumentsStore.Find(resourceId);
            if (document == null || !DocumentsStore.Move(resourceId, "", document.Title))
                throw new WebException("Documents: the document could not be taken out of its folder");
        }
    }
}
