// Stand-in for the SOAP update service (not the real one): serves a folder over SOAP 1.1 and plain GET
// on 127.0.0.1, so that the update client runs against it here. It shares the client's data classes,
// as the client's proxy was made from the service's contract.
//
// Folder layout (<root> is the folder it is given):
//   <root>/<AppId>/[<debug>/]...        the application's files; GetUpdate lists them, GetFile sends them gzipped
//   <root>/<AppId>/[<debug>/]update.xml manifest: a serialized cUpdate whose Plugin and Run entries are sent
//   <root>/<AppId>/plugins/...          plugin installers, left out of the file list; also served by GET
//   <root>/uploads/<AppId>/<CustId>/    where UploadEnd stores each uploaded zip
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using BrariVia.de.dalmemex.soap;

namespace BrariVia.Update.Stubs
{
    public class UpdateService
    {
        public const string Manifest = "update.xml";
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string SessionCookie = "UploadSession";

        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        private readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();

        private class Upload
        {
            public string AppId;
            public string CustId;
            public SortedDictionary<int, byte[]> Blocks = new SortedDictionary<int, byte[]>();
        }

        public UpdateService(string root, int port)
        {
            this.root = Path.GetFullPath(root);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: UpdateService.exe <folder> <port>");
                Environment.Exit(2);
            }
            new UpdateService(args[0], int.Parse(args[1])).Start();
            Console.WriteLine("Update service stand-in: serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                if (context.Request.HttpMethod == "GET")
                {
                    string file = Resolve(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath));
                    if (!File.Exists(file))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        return;
                    }
                    context.Response.Close(File.ReadAllBytes(file), false);
                    return;
                }
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlElement call = null;
                foreach (XmlNode node in request.GetElementsByTagName("Body", SoapNamespace)[0].ChildNodes)
                {
                    if (node is XmlElement) { call = (XmlElement)node; break; }
                }
                Answer(context, 200, call.LocalName, Call(context, call));
            }
            catch (Exception e)
            {
                try { Answer(context, 500, null, e.Message); }
                catch (Exception) { }
            }
        }

        /// <summary>Runs one SOAP call and returns what goes into its Result element (null for none).</summary>
        private object Call(HttpListenerContext context, XmlElement call)
        {
            switch (call.LocalName)
            {
                case "GetUpdate":
                    return GetUpdate(AppDir(Param(call, "AppId")), Param(call, "debug"));
                case "GetFile":
                    string file = Resolve(Resolve(AppDir(Param(call, "AppId")), Param(call, "DebugPfad")), Param(call, "FileName"));
                    if (!File.Exists(file)) throw new FileNotFoundException("No such file: " + Param(call, "FileName"));
                    MemoryStream gzipped = new MemoryStream();
                    using (GZipStream gzip = new GZipStream(gzipped, CompressionMode.Compress))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        gzip.Write(data, 0, data.Length);
                    }
                    return gzipped.ToArray();
                case "UploadStart":
                    string session = Guid.NewGuid().ToString("N");
                    lock (uploads) uploads[session] = new Upload { CustId = Param(call, "CustId"), AppId = Param(call, "AppId") };
                    context.Response.AppendHeader("Set-Cookie", SessionCookie + "=" + session + "; path=/");
                    return null;
                case "UploadData":
                    Upload upload = OpenUpload(context, false);
                    lock (upload) upload.Blocks[int.Parse(Param(call, "Index"))] = Convert.FromBase64String(Param(call, "Data"));
                    return null;
                case "UploadEnd":
                    upload = OpenUpload(context, true);
                    string dir = Resolve(root, "uploads\\" + upload.AppId + "\\" + upload.CustId);
                    Directory.CreateDirectory(dir);
                    using (FileStream zip = File.Create(Path.Combine(dir, DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".zip")))
                    {
                        foreach (byte[] block in upload.Blocks.Values) zip.Write(block, 0, block.Length);
                    }
                    return null;
                default:
                    throw new InvalidOperationException("Unknown method: " + call.LocalName);
            }
        }

        private cUpdate GetUpdate(string appDir, string debug)
        {
            string dir = Resolve(appDir, debug);
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("No such debug folder: " + debug);
            cUpdate update = new cUpdate();
            string manifest = Path.Combine(dir, Manifest);
            if (File.Exists(manifest))
            {
                using (FileStream stream = File.OpenRead(manifest)) update = (cUpdate)Serializer(typeof(cUpdate), "cUpdate").Deserialize(stream);
            }
            List<cFile> files = new List<cFile>(update.Files ?? new cFile[0]);
            string plugins = Path.Combine(appDir, "plugins") + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                if (file == manifest || file.StartsWith(plugins)) continue;
                cFile entry = new cFile();
                entry.Name = file.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '\\');
                using (MD5 md5 = MD5.Create())
                using (FileStream stream = File.OpenRead(file))
                {
                    entry.MD5HASH = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                }
                // in whole seconds: Mono on Linux sets write times to the microsecond only
                DateTime written = File.GetLastWriteTime(file);
                entry.LastWriteTime = written.AddTicks(-(written.Ticks % TimeSpan.TicksPerSecond));
                files.Add(entry);
            }
            update.Files = files.ToArray();
            foreach (cPlugin plugin in update.Plugin ?? new cPlugin[0])
            {
                plugin.IsInstalled = plugin.IsInstalled ?? new cIsInstalled[0];
                plugin.Run = plugin.Run ?? new cRun[0];
            }
            return update;
        }

        private string AppDir(string appId)
        {
            string dir = Resolve(root, int.Parse(appId).ToString());
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Unknown AppId: " + appId);
            return dir;
        }

        private Upload OpenUpload(HttpListenerContext context, bool close)
        {
            Cookie cookie = context.Request.Cookies[SessionCookie];
            lock (uploads)
            {
                Upload upload;
                if (cookie == null || !uploads.TryGetValue(cookie.Value, out upload)) throw new InvalidOperationException("No upload is open");
                if (close) uploads.Remove(cookie.Value);
                return upload;
            }
        }

        private static string Param(XmlElement call, string name)
        {
            XmlNodeList nodes = call.GetElementsByTagName(name, UpService.Namespace);
            return nodes.Count == 0 ? null : nodes[0].InnerText;
        }

        /// <summary>Joins a relative path (with \ or /) to a folder; refuses one that reaches outside it.</summary>
        private static string Resolve(string dir, string relative)
        {
            string path = Path.GetFullPath(Path.Combine(dir, (relative ?? "").Replace('\\', '/').Trim('/')));
            if (path != dir && !path.StartsWith(dir + Path.DirectorySeparatorChar)) throw new UnauthorizedAccessException("Outside the service's folder: " + relative);
            return path.TrimEnd(Path.DirectorySeparatorChar);
        }

        private static XmlSerializer Serializer(Type type, string root)
        {
            return new XmlSerializer(type, new XmlRootAttribute(root) { Namespace = UpService.Namespace });
        }

        private static void Answer(HttpListenerContext context, int status, string method, object result)
        {
            MemoryStream body = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("soap", "Envelope", SoapNamespace);
                writer.WriteStartElement("soap", "Body", SoapNamespace);
                if (status != 200)
                {
                    writer.WriteStartElement("soap", "Fault", SoapNamespace);
                    writer.WriteElementString("faultcode", "soap:Server");
                    writer.WriteElementString("faultstring", (string)result);
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteStartElement(method + "Response", UpService.Namespace);
                    if (result is byte[])
                    {
                        writer.WriteElementString(method + "Result", UpService.Namespace, Convert.ToBase64String((byte[])result));
                    }
                    else if (result != null)
                    {
                        Serializer(result.GetType(), method + "Result").Serialize(writer, result);
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.Close(body.ToArray(), false);
        }
    }
}
