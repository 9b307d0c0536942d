// Stand-in for the outside servers that src/Youtuber.cs calls, none of which is reachable here: the YouTube Data API v2
// (gdata.youtube.com), YouTube's results and channel pages (www.youtube.com), YouTube's keyword tool (ads.youtube.com),
// Google search, Bing search and Majestic SEO's site explorer. Start(catalogue) serves them on a free localhost port and
// points http:// and https:// of those hosts at it with WebRequest.RegisterPrefix, so the code keeps its URLs.
// Every answer is computed from the request and the catalogue's videos, users and keywords.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace Stubs
{
    public static class StandIn
    {
        private static readonly string[] Hosts = { "gdata.youtube.com", "www.youtube.com", "ads.youtube.com", "www.google.com", "www.bing.com", "www.majesticseo.com" };
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";
        private static readonly XNamespace Yt = "http://gdata.youtube.com/schemas/2007";
        private static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        private static XElement catalogue;

        public static int Port { get; private set; }

        public static void Start(string cataloguePath)
        {
            catalogue = XElement.Load(cataloguePath);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + Port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Answer(context));
                }
            }) { IsBackground = true }.Start();

            foreach (string host in Hosts)
            {
                // Both schemes go to the plain-HTTP listener, so calls the code makes over https
                // are answered without TLS, unlike the real hosts.
                WebRequest.RegisterPrefix("http://" + host + "/", new Rewriter());
                WebRequest.RegisterPrefix("https://" + host + "/", new Rewriter());
            }
        }

        private class Rewriter : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateDefault(new Uri("http://localhost:" + Port + "/" + uri.Host + uri.PathAndQuery));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            // the path is /HOST/PATH of the URL that the code asked for
            string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            string[] rest = path.Skip(1).ToArray();
            NameValueCollection query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            string body;
            try
            {
                switch (path[0])
                {
                    case "gdata.youtube.com": body = Api(rest, query); break;
                    case "www.youtube.com": body = rest[0] == "user" ? Channel(rest[1]) : Results(query["search_query"], int.Parse(query["page"] ?? "1")); break;
                    case "ads.youtube.com": body = KeywordTool(query); break;
                    case "www.google.com": body = Google(query); break;
                    case "www.bing.com": body = Bing(rest[0] == "videos", query["q"]); break;
                    default: body = Backlinks(query["q"]); break;
                }
                context.Response.StatusCode = body == null ? 404 : 200;
            }
            catch (Exception e)
            {
                body = e.ToString();
                context.Response.StatusCode = 500;
            }
            context.Response.ContentType = path[0] == "gdata.youtube.com" ? "application/atom+xml; charset=utf-8" : path[0] == "ads.youtube.com" ? "application/json; charset=utf-8" : "text/html; charset=utf-8";
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "Not found");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        #region Catalogue

        private static string Attr(XElement element, string name)
        {
            return (string)element.Attribute(name) ?? "";
        }

        private static string[] Words(string text)
        {
            return text.ToLowerInvariant().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static IEnumerable<XElement> Videos()
        {
            return catalogue.Elements("video");
        }

        private static XElement Video(string id)
        {
            return Videos().FirstOrDefault(v => Attr(v, "id") == id);
        }

        private static List<XElement> Uploads(string name)
        {
            return Videos().Where(v => Attr(v, "uploader") == name).ToList();
        }

        private static XElement User(string name)
        {
            return catalogue.Elements("user").FirstOrDefault(u => Attr(u, "name") == name);
        }

        // a video matches when each word of the query is in its title, description or tags; a quoted query is one phrase
        private static List<XElement> Matches(string query)
        {
            query = query.Trim().ToLowerInvariant();
            string[] words = query.Length > 1 && query.StartsWith("\"") && query.EndsWith("\"") ? new[] { query.Trim('"') } : Words(query);
            return Videos().Where(v => words.All(w => new[] { "title", "description", "tags" }.Any(f => Attr(v, f).ToLowerInvariant().Contains(w)))).ToList();
        }

        // the catalogue's keywords that share a word with the query
        private static List<string> Related(string query)
        {
            string[] words = Words(query);
            return catalogue.Elements("keyword").Select(k => Attr(k, "text")).Where(k => Words(k).Intersect(words).Any()).ToList();
        }

        private static string Number(long number)
        {
            return number.ToString("N0", CultureInfo.InvariantCulture);
        }

        private static string Page(string body)
        {
            return "<html><head><title>Stand-in</title></head><body>" + body + "</body></html>";
        }

        private static string Items(IEnumerable<XElement> videos)
        {
            return string.Concat(videos.Select(v => "<div class=\"result-item *sr \"><a href=\"/watch?v=" + Attr(v, "id") + "\">" + HttpUtility.HtmlEncode(Attr(v, "title")) + "</a></div>"));
        }

        #endregion

        #region gdata.youtube.com

        // feeds/api/videos?q=, feeds/api/videos/ID, feeds/api/users/NAME and feeds/api/users/NAME/uploads
        private static string Api(string[] path, NameValueCollection query)
        {
            string url = "http://gdata.youtube.com/" + string.Join("/", path);
            // Only q, start-index and max-results shape the answer. Other parameters of the real
            // v2 API, such as orderby, are ignored here.
            if (path[2] == "videos")
            {
                if (path.Length == 3)
                    return Feed(Matches(query["q"]), url, query);
                XElement video = Video(path[3]);
                return video == null ? null : Entry(video).ToString();
            }
            XElement user = User(path[3]);
            if (user == null)
                return null;
            List<XElement> uploads = Uploads(path[3]);
            if (path.Length == 5)
                return Feed(uploads, url, query);
            return new XElement(Atom + "entry",
                new XElement(Atom + "title", path[3]),
                new XElement(Yt + "statistics",
                    new XAttribute("subscriberCount", Attr(user, "subscribers")),
                    new XAttribute("viewCount", Attr(user, "views")),
                    new XAttribute("totalUploadViews", uploads.Sum(v => (long)v.Attribute("views"))))).ToString();
        }

        /// <summary>
        /// The feed carries only a title, the entries and a next link. The real API's feeds also
        /// report total and paging counts, which are absent here.
        /// </summary>
        private static string Feed(List<XElement> videos, string url, NameValueCollection query)
        {
            int start = int.Parse(query["start-index"] ?? "1");
            int max = int.Parse(query["max-results"] ?? "25");
            XElement feed = new XElement(Atom + "feed", new XElement(Atom + "title", "Videos"), videos.Skip(start - 1).Take(max).Select(Entry));
            if (start - 1 + max < videos.Count)
            {
                query["start-index"] = (start + max).ToString();
                feed.Add(new XElement(Atom + "link", new XAttribute("rel", "next"), new XAttribute("href", url + "?" + query)));
            }
            return feed.ToString();
        }

        private static XElement Entry(XElement video)
        {
            string tags = Attr(video, "tags");
            return new XElement(Atom + "entry",
                new XElement(Atom + "id", "http://gdata.youtube.com/feeds/api/videos/" + Attr(video, "id")),
                new XElement(Atom + "published", Attr(video, "published")),
                new XElement(Atom + "title", Attr(video, "title")),
                new XElement(Atom + "author", new XElement(Atom + "name", Attr(video, "uploader"))),
                new XElement(Media + "group",
                    new XElement(Media + "description", Attr(video, "description")),
                    tags == "" ? null : new XElement(Media + "keywords", tags),
                    new XElement(Media + "category", Attr(video, "category")),
                    new XElement(Media + "player", new XAttribute("url", "http://www.youtube.com/watch?v=" + Attr(video, "id") + "&feature=youtube_gdata_player"))),
                new XElement(Yt + "statistics", new XAttribute("viewCount", Attr(video, "views")), new XAttribute("favoriteCount", Attr(video, "favorites"))),
                Attr(video, "rating") == "" ? null : new XElement(Gd + "rating", new XAttribute("average", Attr(video, "rating"))),
                new XElement(Gd + "comments", new XElement(Gd + "feedLink", new XAttribute("countHint", Attr(video, "comments")))));
        }

        #endregion

        #region www.youtube.com and ads.youtube.com

        private static string Results(string searchQuery, int page)
        {
            List<XElement> found = Matches(searchQuery);
            return Page("<p class=\"num-results first-focus\">About " + Number(found.Count) + " results</p>" + Items(found.Skip((page - 1) * 20).Take(20)));
        }

        private static string Channel(string name)
        {
            XElement user = User(name);
            if (user == null)
                return null;
            return Page("<span class=\"subscriber-count\">" + Number((long)user.Attribute("subscribers")) + " subscribers</span>"
                + "<span class=\"view-count\">" + Number((long)user.Attribute("views")) + " views</span>"
                + Items(Uploads(name)));
        }

        // by score: the catalogue's keywords that share a word with the query; from insight: the tags of the video
        private static string KeywordTool(NameValueCollection query)
        {
            List<string> keywords;
            if (query["action_get_kw_by_score"] != null)
            {
                keywords = Related(query["query"]);
            }
            else
            {
                XElement video = Video(query["query"]);
                keywords = video == null ? new List<string>() : Attr(video, "tags").Split(',').Select(t => t.Trim()).Where(t => t != "").ToList();
            }
            List<Dictionary<string, object>> counts = keywords.Select(text => catalogue.Elements("keyword").FirstOrDefault(k => Attr(k, "text") == text && k.Attribute("broad") != null))
                .Select(k => k == null ? null : new Dictionary<string, object> { { "broad", (long)k.Attribute("broad") }, { "exact", (long)k.Attribute("exact") }, { "phrase", (long)k.Attribute("phrase") } })
                .ToList();
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "keywords", keywords }, { "count", counts } });
        }

        #endregion

        #region www.google.com, www.bing.com and www.majesticseo.com

        // a video box when a video matches; with tbs=clue:1, the related searches: the other keywords that share a word
        private static string Google(NameValueCollection query)
        {
            string q = query["q"];
            if (query["tbs"] == "clue:1")
            {
                List<string> related = Related(q).Where(k => !k.Equals(q.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                if (related.Count == 0)
                    return Page("<p>No related searches</p>");
                return Page("<div id=\"brs\">" + string.Concat(related.Select(k => "<p><a href=\"/search?q=" + HttpUtility.UrlEncode(k) + "\">" + HttpUtility.HtmlEncode(k) + "</a></p>")) + "</div>");
            }
            XElement video = Matches(q).FirstOrDefault();
            if (video == null)
                return Page("<p>No videos for " + HttpUtility.HtmlEncode(q) + "</p>");
            return Page("<div class=\"videobox\"><a href=\"http://www.youtube.com/watch?v=" + Attr(video, "id") + "\">" + HttpUtility.HtmlEncode(Attr(video, "title")) + "</a></div>");
        }

        private static string Bing(bool videos, string q)
        {
            List<XElement> found = Matches(q);
            if (videos)
                return Page("<div id=\"rfPaneIn\">" + string.Concat(found.Select(v => "<span>" + HttpUtility.HtmlEncode(Attr(v, "title")) + "</span>")) + "</div>");
            return Page("<span class=\"sb_count\">" + Number(found.Count) + " results</span>");
        }

        // the external backlinks and linking domains of the video at the watch URL q; no report for another URL
        private static string Backlinks(string q)
        {
            Match id = Regex.Match(q, "[?&]v=([^&]*)");
            if (!id.Success)
                return Page("<p>No report for " + HttpUtility.HtmlEncode(q) + "</p>");
            XElement video = Video(id.Groups[1].Value);
            string head = "<div id=\"content_container\"><b>" + HttpUtility.HtmlEncode(q) + "</b>";
            if (video == null)
                return Page(head + "<b>No data</b></div>");
            string[] links = Attr(video, "links").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int domains = links.Select(l => new Uri(l).Host).Distinct().Count();
            return Page(head + "<b>External Backlinks</b><b>" + links.Length + "</b><b>Referring Domains</b><b>" + domains + "</b><b>Backlinks</b>"
                + string.Concat(links.Select(l => "<p><a href=\"" + l + "\">" + l + "</a></p>")) + "</div>");
        }

        #endregion
    }
}
