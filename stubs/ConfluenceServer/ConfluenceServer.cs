// Replacement for a Confluence server, for the tests and the example: a small in-memory service on
// System.Net.HttpListener, listening on 127.0.0.1 only, that answers just the REST calls the
// ConfluenceAPI client makes (sign-in, pages, search, attachments and their downloads). It is not
// the real server. Start: mono ConfluenceServer.exe <port> <user>:<password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ConfluenceServer
{
    public class Server : IDisposable
    {
        class Attachment
        {
            public string id, title, comment, mediaType;
            public byte[] data;
            public int version;
        }

        class Page
        {
            public string id, type, status, title, space, value, representation;
            public int version;
            public List<Attachment> attachments = new List<Attachment>();
        }

        class Part
        {
            public string name, filename, contentType;
            public byte[] content;
        }

        class Reply
        {
            public int status;
            public string contentType = "application/json";
            public byte[] body;
        }

        const string ApiPath = "/rest/api/content";
        /// <summary>
        /// Downloads here are addressed by page id and attachment id. Download links from the real
        /// Confluence server end in the attachment's file name instead.
        /// </summary>
        const string DownloadPath = "/download/attachments/";

        readonly HttpListener listener = new HttpListener();
        readonly string baseUri;
        readonly string credential;
        readonly List<Page> pages = new List<Page>();
        readonly HashSet<string> sessions = new HashSet<string>();
        int nextId = 1;

        public Server(int port, string userAndPassword)
        {
            baseUri = "http://127.0.0.1:" + port + "/";
            credential = Convert.ToBase64String(Encoding.UTF8.GetBytes(userAndPassword));
            listener.Prefixes.Add(baseUri);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("Listening on " + server.baseUri);
            Thread.Sleep(Timeout.Infinite);
        }

        // Requests are answered one at a time, so the stored pages need no lock.
        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }

                Reply reply;
                try
                {
                    reply = Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    reply = Error(400, e.Message);
                }

                try
                {
                    context.Response.StatusCode = reply.status;
                    context.Response.ContentType = reply.contentType;
                    context.Response.ContentLength64 = reply.body.Length;
                    context.Response.OutputStream.Write(reply.body, 0, reply.body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }

        Reply Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!SignIn(request, response))
            {
                return Error(401, "Unauthorized");
            }

            string path = Regex.Replace(request.Url.AbsolutePath, "/+", "/");
            string method = request.HttpMethod;
            if (path.StartsWith(DownloadPath) && method == "GET")
            {
                string[] ids = path.Substring(DownloadPath.Length).Split('/');
                Attachment attachment = FindAttachment(FindPage(ids[0]), ids.Length > 1 ? ids[1] : null);
                return attachment == null ? Error(404, "No attachment at " + path)
                    : new Reply { status = 200, contentType = attachment.mediaType, body = attachment.data };
            }
            if (path != ApiPath && !path.StartsWith(ApiPath + "/"))
            {
                return Error(404, "Nothing at " + path);
            }

            string[] parts = path.Substring(ApiPath.Length).Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 && method == "GET")
            {
                // Lists every stored page and ignores filters such as spaceKey, title and type,
                // which the real content endpoint applies.
                return Paged(pages.Select(PageJson), request);
            }
            if (parts.Length == 0 && method == "POST")
            {
                return CreatePage(ReadJson(request));
            }
            if (parts.Length == 1 && parts[0] == "search" && method == "GET")
            {
                return Search(request);
            }

            Page page = parts.Length > 0 ? FindPage(parts[0]) : null;
            if (page == null)
            {
                return Error(404, "No content found with id " + (parts.Length > 0 ? parts[0] : ""));
            }
            if (parts.Length == 1 && method == "GET")
            {
                return Json(200, PageJson(page));
            }
            if (parts.Length == 1 && method == "PUT")
            {
                return UpdatePage(page, ReadJson(request));
            }
            if (parts.Length >= 3 && parts[1] == "child" && parts[2] == "attachment")
            {
                if (parts.Length == 3 && method == "GET")
                {
                    string title = request.QueryString["title"];
                    return Paged(page.attachments.Where(a => title == null || a.title == title).Select(a => AttachmentJson(page, a)), request);
                }
                if (method == "POST" && request.Headers["X-Atlassian-Token"] != "no-check")
                {
                    return Error(403, "XSRF check failed");
                }
                if (parts.Length == 3 && method == "POST")
                {
                    return StoreAttachment(page, null, ReadParts(request));
                }
                if (parts.Length == 5 && parts[4] == "data" && method == "POST")
                {
                    Attachment attachment = FindAttachment(page, parts[3]);
                    return attachment == null ? Error(404, "No attachment with id " + parts[3])
                        : StoreAttachment(page, attachment, ReadParts(request));
                }
            }
            return Error(404, "Nothing at " + method + " " + path);
        }

        // Accepts a known session cookie, or Basic auth for the configured user, which opens a new
        // session.
        bool SignIn(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Sessions here last as long as the process runs, whereas real Confluence sessions
            // time out.
            Cookie session = request.Cookies["JSESSIONID"];
            if (session != null && sessions.Contains(session.Value))
            {
                return true;
            }
            if (request.Headers["Authorization"] != "Basic " + credential)
            {
                return false;
            }
            string id = Guid.NewGuid().ToString("N");
            sessions.Add(id);
            response.AppendHeader("Set-Cookie", "JSESSIONID=" + id + "; Path=/");
            return true;
        }

        Reply CreatePage(JObject json)
        {
            // A page is accepted here with any title, even one already used in its space, and with
            // no space at all; the real server rejects both.
            Page page = new Page
            {
                id = (nextId++).ToString(),
                type = (string)json["type"] ?? "page",
                status = "current",
                title = (string)json["title"],
                space = (string)json.SelectToken("space.key"),
                value = (string)json.SelectToken("body.storage.value") ?? "",
                representation = (string)json.SelectToken("body.storage.representation") ?? "storage",
                version = 1
            };
            pages.Add(page);
            return Json(200, PageJson(page));
        }

        Reply UpdatePage(Page page, JObject json)
        {
            int number = (int?)json.SelectToken("version.number") ?? 0;
            if (number != page.version + 1)
            {
                return Error(409, "Version must be incremented on update. Current version is: " + page.version);
            }
            page.version = number;
            page.title = (string)json["title"] ?? page.title;
            page.type = (string)json["type"] ?? page.type;
            page.value = (string)json.SelectToken("body.storage.value") ?? page.value;
            page.representation = (string)json.SelectToken("body.storage.representation") ?? page.representation;
            return Json(200, PageJson(page));
        }

        // Reads the CQL the client writes: title="…" (\" for a quote), macro = NAME, and space = KEY AND macro = NAME.
        Reply Search(HttpListenerRequest request)
        {
            string cql = request.QueryString["cql"] ?? "";
            Match title = Regex.Match(cql, "^\\s*title\\s*=\\s*\"(.*)\"\\s*$");
            Match macro = Regex.Match(cql, @"^\s*(?:space\s*=\s*(\S+)\s+AND\s+)?macro\s*=\s*(\S+)\s*$");
            IEnumerable<Page> found;
            if (title.Success)
            {
                found = pages.Where(p => p.title == title.Groups[1].Value.Replace("\\\"", "\""));
            }
            else if (macro.Success)
            {
                Regex hasMacro = new Regex("<ac:structured-macro\\b[^>]*\\bac:name=\"" + Regex.Escape(macro.Groups[2].Value) + "\"");
                found = pages.Where(p => (!macro.Groups[1].Success || p.space == macro.Groups[1].Value) && hasMacro.IsMatch(p.value));
            }
            else
            {
                // Any other CQL is refused here with 400, whereas the real search endpoint
                // evaluates the full query language.
                return Error(400, "Could not parse cql : " + cql);
            }
            return Paged(found.Select(PageJson), request);
        }

        // Adds a new attachment, or with one given replaces its data and comment.
        Reply StoreAttachment(Page page, Attachment attachment, Dictionary<string, Part> parts)
        {
            Part file, comment;
            if (!parts.TryGetValue("file", out file))
            {
                return Error(400, "No file part in the request");
            }
            bool added = attachment == null;
            if (added && page.attachments.Any(a => a.title == file.filename))
            {
                return Error(400, "Cannot add a new attachment with same file name as an existing attachment: " + file.filename);
            }
            if (added)
            {
                attachment = new Attachment { id = "att" + nextId++, title = file.filename };
                page.attachments.Add(attachment);
            }
            attachment.data = file.content;
            attachment.mediaType = file.contentType ?? "application/octet-stream";
            attachment.comment = parts.TryGetValue("comment", out comment) ? Encoding.UTF8.GetString(comment.content) : "";
            attachment.version++;
            JObject json = AttachmentJson(page, attachment);
            return Json(200, added ? new JObject { ["results"] = new JArray(json) } : json);
        }

        Page FindPage(string id)
        {
            return pages.FirstOrDefault(p => p.id == id);
        }

        static Attachment FindAttachment(Page page, string id)
        {
            return page == null ? null : page.attachments.FirstOrDefault(a => a.id == id);
        }

        /// <summary>
        /// Page replies here always carry body.storage and version, whereas the real server
        /// includes them only when the expand parameter asks for them.
        /// </summary>
        JObject PageJson(Page page)
        {
            return new JObject
            {
                ["id"] = page.id,
                ["type"] = page.type,
                ["status"] = page.status,
                ["title"] = page.title,
                ["body"] = new JObject { ["storage"] = new JObject { ["value"] = page.value, ["representation"] = page.representation } },
                ["version"] = new JObject { ["number"] = page.version },
                ["_links"] = new JObject { ["base"] = baseUri.TrimEnd('/') }
            };
        }

        static JObject AttachmentJson(Page page, Attachment attachment)
        {
            return new JObject
            {
                ["id"] = attachment.id,
                ["type"] = "attachment",
                ["title"] = attachment.title,
                ["version"] = new JObject { ["number"] = attachment.version },
                ["extensions"] = new JObject { ["mediaType"] = attachment.mediaType, ["comment"] = attachment.comment },
                ["_links"] = new JObject { ["download"] = DownloadPath + page.id + "/" + attachment.id }
            };
        }

        /// <summary>
        /// Results here carry no _links.next, which the real server adds while more results remain.
        /// </summary>
        static Reply Paged(IEnumerable<JObject> items, HttpListenerRequest request)
        {
            int start, limit;
            if (!int.TryParse(request.QueryString["start"], out start)) start = 0;
            if (!int.TryParse(request.QueryString["limit"], out limit)) limit = 25;
            JArray results = new JArray(items.Skip(start).Take(limit));
            return Json(200, new JObject { ["results"] = results, ["start"] = start, ["limit"] = limit, ["size"] = results.Count });
        }

        static Reply Json(int status, JObject json)
        {
            return new Reply { status = status, body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None)) };
        }

        static Reply Error(int status, string message)
        {
            return Json(status, new JObject { ["statusCode"] = status, ["message"] = message });
        }

        static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        static JObject ReadJson(HttpListenerRequest request)
        {
            return JObject.Parse(Encoding.UTF8.GetString(ReadBody(request)));
        }

        // Splits a multipart/form-data body into its parts by name. Lines may end in \r\n or \n.
        static Dictionary<string, Part> ReadParts(HttpListenerRequest request)
        {
            byte[] body = ReadBody(request);
            string boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            List<int> marks = new List<int>();
            for (int i = 0; i + delimiter.Length <= body.Length; i++)
            {
                int j = 0;
                while (j < delimiter.Length && body[i + j] == delimiter[j]) j++;
                if (j == delimiter.Length)
                {
                    marks.Add(i);
                    i += j - 1;
                }
            }

            Dictionary<string, Part> parts = new Dictionary<string, Part>();
            for (int m = 0; m + 1 < marks.Count; m++)
            {
                int to = marks[m + 1];
                Part part = new Part();
                string line;
                // skip the rest of the delimiter's line, then read headers up to a blank line
                int from = NextLine(body, marks[m], to, out line);
                while (from < to)
                {
                    from = NextLine(body, from, to, out line);
                    if (line.Length == 0)
                    {
                        break;
                    }
                    if (line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
                    {
                        part.name = Regex.Match(line, "\\bname=\"([^\"]*)\"").Groups[1].Value;
                        Match filename = Regex.Match(line, "\\bfilename=\"([^\"]*)\"");
                        part.filename = filename.Success ? filename.Groups[1].Value : null;
                    }
                    else if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    {
                        part.contentType = line.Substring("Content-Type:".Length).Trim();
                    }
                }
                // the line break before the next delimiter belongs to the delimiter
                if (to > from && body[to - 1] == '\n') to--;
                if (to > from && body[to - 1] == '\r') to--;
                part.content = new byte[Math.Max(0, to - from)];
                Array.Copy(body, Math.Min(from, to), part.content, 0, part.content.Length);
                if (part.name != null)
                {
                    parts[part.name] = part;
                }
            }
            return parts;
        }

        // Reads the line starting at from, without its line break, and returns where the next begins.
        static int NextLine(byte[] body, int from, int to, out string line)
        {
            int end = Array.IndexOf(body, (byte)'\n', from, to - from);
            end = end < 0 ? to : end;
            line = Encoding.UTF8.GetString(body, from, end - from).TrimEnd('\r');
            return end + 1;
        }
    }
}
