/*
 * Collects YouTube video, channel, keyword-volume and search-result data. It does this by querying
 * the YouTube GData feed API and a keyword-tool JSON endpoint, and by downloading and scanning
 * Google, Bing and YouTube result pages. Most instance methods follow one pattern: the caller
 * fills Parameters with the keys the method reads, runs the method, and then reads the outcome
 * from Result when Finished fires. Long loops also publish partial results through Updated.
 * GetWebPageData can route a request through one proxy picked at random from Proxies. Static
 * helpers parse watch-page URLs and turn the integer-typed VideoInfoInt rows into display strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using System.Web;
using System.Windows;
using System.Net;
using Google.GData.YouTube;
using Google.GData.Extensions;
using Google.GData.Extensions.MediaRss;
using Google.GData.Client;
using Google.YouTube;
using Functions;
using Extensions = Functions.Extensions;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tube_Detonator
{
    public class Youtuber
    {
        /// <summary>
        /// One suggested keyword with its broad, exact and phrase volumes. The volumes keep their
        /// default of 0 when the keyword tool sends no count object for that keyword.
        /// </summary>
        public class KeywordSimilar
        {
            public string Keyword;
            public int Volume_Broad;
            public int Volume_Exact;
            public int Volume_Phrase;
            public string VideoOnPage1;
        }
        /// <summary>
        /// Channel statistics read by GetUserInfo. Each count is 0 when the feed lacks the matching
        /// attribute. Videos stays null when the entry has no statistics element.
        /// </summary>
        public class UserChannelInfo
        {
            public int SubscriberCount;
            public int ViewCount;
            public int TotalVidViews;
            public Google.GData.Client.Feed<Video> Videos;
        }
        /// <summary>
        /// Display form of a video row, with every value already a string. ConvertToVidInfo builds
        /// these rows from VideoInfoInt.
        /// </summary>
        public class VideoInfo
        {
            public string Rank;
            public string Title;
            public string URL;
            public string ViewCount;
            public string CommentCount;
            public string FavoriteCount;
            public string Rating;
            public string Published;
            public string Keywords;
            public string Category;
            public string Description;
            public string Uploader;
        }
        public class ChannelInfo
        {
            public string URL;
            public int Views;
            public int Subscribers;
            public int Videos;
        }
        /// <summary>
        /// Typed video row filled from a GData Video entry by GetVidsForKeyword and
        /// GetSimKeywordsAndVid. Rank is the 1-based position in the feed.
        /// </summary>
        public class VideoInfoInt
        {
            public int Rank { get; set; }
            public string Title { get; set; }
            public string URL { get; set; }
            public int ViewCount { get; set; }
            public int CommentCount { get; set; }
            public int FavoriteCount { get; set; }
            public double Rating { get; set; }
            public DateTime Published { get; set; }
            public string Keywords { get; set; }
            public string Category { get; set; }
            public string Description { get; set; }
            public string Uploader { get; set; }
        }
        public class Keyword
        {
            public string Title { get; set; }
            public string Parent { get; set; }
            public string WordCount { get; set; }
            public string CharCount { get; set; }
            public string Broad { get; set; }
            public string Exact { get; set; }
            public string Phrase { get; set; }
            public string VidOnPage1 { get; set; }
        }
        /// <summary>
        /// Typed counterpart of Keyword. VidOnPage1 is nullable, so "not checked yet" can be told
        /// apart from yes and no.
        /// </summary>
        public class KeywordInt
        {
            public string Title { get; set; }
            public string Parent { get; set; }
            public int WordCount { get; set; }
            public int CharCount { get; set; }
            public int Broad { get; set; }
            public int Exact { get; set; }
            public int Phrase { get; set; }
            public bool? VidOnPage1 { get; set; }
        }
        public class Backlinks
        {
            public string Title;
            public string URL;
        }
        public class SortInfo
        {
            public string Property;
            public bool Ascending;
        }
        /// <summary>
        /// Result of one Google check in GetGoogPos1. Found is true only when the downloaded page
        /// contains both video markers.
        /// </summary>
        public class KeywordPos
        {
            public string Keyword;
            public bool Found;
        }
        /// <summary>
        /// Counts scraped by GetVideoBacklinkInfo. Both are 0 when the report page lacks the
        /// expected bold nodes or their text does not parse.
        /// </summary>
        public class VideoBacklinkStats
        {
            public int Linking_Domains;
            public int External_Backlinks;
        }
        /// <summary>
        /// Input and output of GetKeywordsRank. Rank is set to the 1-based feed position of the
        /// video, or 0 when the video is not among the first maxlimit entries.
        /// </summary>
        public class KeywordRank
        {
            public string Keyword;
            public int Rank;
        }
        /// <summary>
        /// Combined output of GetSimKeywordsAndVid, pairing the keyword-tool list with the video
        /// rows for the same query.
        /// </summary>
        public class KeywordsAndVideos
        {
            public SortableList<KeywordSimilar> Keywords;
            public SortableList<VideoInfoInt> Videos;
        }
        /// <summary>
        /// Filled by GetBingSearchCount from Bing pages. SearchCount holds the total result count
        /// and Top10Videos the number of video-pane spans, capped at 10.
        /// </summary>
        public class GoogleVideoResult
        {
            public long SearchCount;
            public int Top10Videos;
            public int Top100Videos;
        }


        /// <summary>
        /// Output slot shared by all asynchronous-style methods; its concrete type depends on the
        /// method that last ran. Examples are Feed&lt;Video&gt;, VideoBacklinkStats, an int rank, a
        /// "3-Yes" string or a report list. Readers must cast it to match the method they started.
        /// </summary>
        public object Result;
        /// <summary>
        /// Polled only inside GetDetonateData's clue loop and GetBingSearchCount's span loop.
        /// Setting it stops those loops early but does not abort other methods.
        /// </summary>
        public bool Cancel;
        public delegate void FinishedDelegate();
        /// <summary>
        /// Raised once when a method has put its final value in Result. CheckVidOnPage1 is the
        /// exception: it raises Finished after every keyword.
        /// </summary>
        public event FinishedDelegate Finished;
        /// <summary>
        /// Raised with a partial Result during long loops (GetGoogPos1, CheckVidOnPage1NoThread,
        /// GetDetonateData). Listeners receive the same growing list object each time.
        /// </summary>
        public event FinishedDelegate Updated;
        public bool UseProxy { get; set; }
        /// <summary>
        /// Newline-separated proxy entries in the form host, host:port or
        /// host:port(password|username). GetWebPageData uses them only when UseProxy is true and
        /// this string is non-empty.
        /// </summary>
        public string Proxies { get; set; }

        /// <summary>
        /// Inputs keyed by name. Each method reads its own keys, such as "keyword", "videoid",
        /// "keywords", "maxlimit", "videourl", "resultcount", "suggkeywords", "region" and
        /// "language". The method throws if a key it needs is missing.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; }
        /// <summary>
        /// Template whose [lang], [loc] and [keyword] placeholders GetClueWords replaces by plain
        /// string substitution; only the keyword is URL-encoded.
        /// </summary>
        public const string URL_GOOG_CLUE = "http://www.google.com/search?hl=[lang]&gl=[loc]&tbs=clue:1&q=[keyword]";

        public const string APPLICATION_NAME = "CynoVia";
        public const string DEV = "YOUR_DEVELOPER_KEY";

        /// <summary>
        /// Feed page size for keyword searches, and also the cap on rows GetVidsForKeyword returns.
        /// </summary>
        public const int PAGESIZE = 50;

        public Youtuber(bool useProxy, string proxies)
        {
            this.UseProxy = useProxy;
            this.Proxies = proxies;
        }

        /// <summary>
        /// Puts the auto-paging Feed&lt;Video&gt; for the "keyword" parameter into Result without
        /// reading its entries. With AutoPaging on, enumerating the feed can keep requesting
        /// further pages of 50.
        /// </summary>
        public void GetVideosForKeyword()
        { 
            string urlencodedkeyword = Parameters["keyword"].ToString();

            #region URLEncoding
            urlencodedkeyword = Extensions.URLEncode(urlencodedkeyword);
            #endregion

            #region YoutubeAPI
            String _feedUrl ="http://gdata.youtube.com/feeds/api/videos?q="+urlencodedkeyword;
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.PageSize = PAGESIZE;
            settings.AutoPaging = true;
            YouTubeRequest request = new YouTubeRequest(settings);
            this.Result = request.Get<Video>(new FeedQuery(_feedUrl));
            #endregion

            if (Finished != null) Finished();
        }

        /// <summary>
        /// The object parameter matches the ParameterizedThreadStart signature, and its ToString()
        /// is URL-encoded into a site-explorer report query. Result becomes a VideoBacklinkStats in
        /// every case, so listeners can always cast it.
        /// </summary>
        public void GetVideoBacklinkInfo(object paramurl)
        {
            string url = "http://www.majesticseo.com/reports/site-explorer?folder=&q="+Extensions.URLEncode(paramurl.ToString());
            HtmlWeb web = new HtmlWeb();
            HtmlDocument doc = web.Load(url);

            VideoBacklinkStats stats = new VideoBacklinkStats();
            // Reads the bold nodes under the content container by position: index 2 is taken as
            // external backlinks and index 4 as linking domains. The check requires more than five
            // nodes before either index is used.
            HtmlNodeCollection nodes = doc.DocumentNode.SelectNodes(@".//*[@id='content_container']//b");
            if(nodes != null && nodes.Count > 5){
                // TryParse with default integer styles rejects thousands separators, so text like
                // "1,234" leaves the field at 0 rather than 1234.
                int.TryParse(nodes[2].InnerText,out stats.External_Backlinks);
                int.TryParse(nodes[4].InnerText,out stats.Linking_Domains);
            }else{
                stats.External_Backlinks= 0;
                stats.Linking_Domains = 0;
            }
            Result = stats;
            if (Finished != null) Finished();
        }

        /// <summary>
        /// Loads the user's Atom entry and reads subscriberCount, totalUploadViews and viewCount
        /// from its statistics element. Each attribute that is absent becomes 0. The uploads feed
        /// is fetched only when the statistics element exists. A feed without an entry element
        /// throws on the chained Element call.
        /// </summary>
        public UserChannelInfo GetUserInfo(string username)
        {
            string url = @"http://gdata.youtube.com/feeds/api/users/"+username;

            XNamespace ns = "http://gdata.youtube.com/schemas/2007";
            XNamespace ns1 = "http://www.w3.org/2005/Atom";
            XDocument feed = XDocument.Load(url);
            UserChannelInfo uci = new UserChannelInfo();
            XElement element = feed.Element(ns1 + "entry").Element(ns + "statistics");
            if(element != null)
            {
                if (element.Attribute("subscriberCount") != null)
                    uci.SubscriberCount = Convert.ToInt32(element.Attribute("subscriberCount").Value);
                else
                    uci.SubscriberCount = 0;

                if (element.Attribute("totalUploadViews") != null)
                    uci.TotalVidViews = Convert.ToInt32(element.Attribute("totalUploadViews").Value);
                else
                    uci.TotalVidViews = 0;

                if (element.Attribute("viewCount") != null)
                    uci.ViewCount = Convert.ToInt32(element.Attribute("viewCount").Value);
                else
                    uci.ViewCount = 0;

                uci.Videos = GetUploaderVideos(username);
            }
            return uci;
        }

        /// <summary>
        /// Returns only the first page of at most 10 uploads, because AutoPaging is off.
        /// </summary>
        public Google.GData.Client.Feed<Video> GetUploaderVideos(string uploadername)
        {
            string _feedUrl = @"http://gdata.youtube.com/feeds/api/users/"+uploadername+"/uploads";
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.PageSize = 10;
            settings.AutoPaging = false;
            YouTubeRequest request = new YouTubeRequest(settings);
            return request.Get<Video>(new FeedQuery(_feedUrl));
        }

        /// <summary>
        /// Same query as GetVideoDetailsSync, but the feed goes to Result and Finished is raised
        /// without a null check, so a handler must be attached first.
        /// </summary>
        public void GetVideoDetails()
        {
            string videoid = Parameters["videoid"].ToString();

            #region YoutubeAPI
            String _feedUrl = "http://gdata.youtube.com/feeds/api/videos/" + videoid;
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.AutoPaging = false;
            YouTubeRequest request = new YouTubeRequest(settings);
            this.Result = request.Get<Video>(new FeedQuery(_feedUrl));
            #endregion
            Finished();
        }

        /// <summary>
        /// Synchronous variant of GetVideoDetails that returns the single-video feed to the caller
        /// instead of using Result and events.
        /// </summary>
        public Google.GData.Client.Feed<Video> GetVideoDetailsSync()
        {
            string videoid = Parameters["videoid"].ToString();

            #region YoutubeAPI
            String _feedUrl = "http://gdata.youtube.com/feeds/api/videos/" + videoid;
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.PageSize = 10;
            settings.AutoPaging = false;
            YouTubeRequest request = new YouTubeRequest(settings);
            return request.Get<Video>(new FeedQuery(_feedUrl));
            #endregion
        }

       /// <summary>
       /// Scans up to five YouTube search result pages and counts result items across all of them
       /// to get an overall rank. For example, if page 1 has 20 items and the video is the 3rd item
       /// on page 2, Result becomes 23. A match is any result item whose HTML contains the
       /// "videoid" text. Result stays 0 when no page contains it.
       /// </summary>
       public void GetVideoRankParse()
        {
            string searchKeyword = Parameters["keyword"].ToString();
            string videoID = Parameters["videoid"].ToString();
            int overallrank = 0;
            this.Result = 0;

            searchKeyword = Extensions.URLEncode(searchKeyword);
            for (int i = 1; i <= 5; i++)
            {
                string url = "http://www.youtube.com/results?search_query="+searchKeyword+"&page="+i;
                HtmlWeb web = new HtmlWeb();
                HtmlDocument doc = web.Load(url);

                // The XPath compares the class attribute with this exact literal string, asterisk
                // included, so only elements with exactly that class value are counted.
                HtmlNodeCollection search_results = doc.DocumentNode.SelectNodes("//div[@class=\"result-item *sr \"]");
                if (search_results != null)
                {
                    foreach (HtmlNode search in search_results)
                    {
                        overallrank++;
                        if (search.InnerHtml.Contains(videoID))
                        {
                            this.Result = overallrank;
                            Finished();
                            return;
                        }

                    }
                }
            }
            Finished();
            return;
        }

        /// <summary>
        /// Queries the keyword-tool endpoint for keywords similar to the "keyword" parameter in the
        /// given language. The response is parsed into parallel arrays: keywords[i] pairs with
        /// count[i].
        /// </summary>
        public void GetSimilarKeywords(object lang)
        {
            #region Properties

            string keyword = Parameters["keyword"].ToString();

            #endregion

            #region KeywordVolumes
            string url = "https://ads.youtube.com/keyword_tool_ajax?action_get_kw_by_score=1&query=" + Extensions.URLEncode(keyword) + "&lang=" + lang;
            string json = GetWebPageData(url);

            System.Web.Script.Serialization.JavaScriptSerializer dser = new System.Web.Script.Serialization.JavaScriptSerializer();

            Dictionary<string, object> values = (Dictionary<string, object>)dser.DeserializeObject(json);
            var keywords = (object[])values["keywords"];
            var volumes = (object[])values["count"];

            SortableList<KeywordSimilar> ks = new SortableList<KeywordSimilar>();
            // Each entry is built inside try/catch, so one bad entry (a non-dictionary count, a
            // missing key, or a count array shorter than the keyword array) is skipped without
            // stopping the rest. A null count object keeps the entry with all volumes 0.
            for (int i = 0; i <= keywords.Count() - 1; i++)
            {
                try
                {
                    KeywordSimilar k = new KeywordSimilar();
                    k.Keyword = keywords[i].ToString();

                    var obj = (Dictionary<string, object>)volumes[i];
                    if (obj != null)
                    {
                        k.Volume_Broad = Convert.ToInt32(obj["broad"]);
                        k.Volume_Exact = Convert.ToInt32(obj["exact"]);
                        k.Volume_Phrase = Convert.ToInt32(obj["phrase"]);
                    }
                    ks.Add(k);
                }
                catch { }
            }
            Result = ks;

            #endregion

            if (Finished != null) Finished();
        }

        /// <summary>
        /// Same parsing as GetSimilarKeywords, but asks the endpoint for keywords tied to the
        /// "videoid" parameter and sends no language.
        /// </summary>
        public void GetVideoKeywords()
        {
            #region Properties

            string videoid = Parameters["videoid"].ToString();

            #endregion

            #region KeywordVolumes
            string url = "https://ads.youtube.com/keyword_tool_ajax?action_get_kw_from_insight=1&query=" + Extensions.URLEncode(videoid);
            string json = GetWebPageData(url);

            System.Web.Script.Serialization.JavaScriptSerializer dser = new System.Web.Script.Serialization.JavaScriptSerializer();

            Dictionary<string, object> values = (Dictionary<string, object>)dser.DeserializeObject(json);
            var keywords = (object[])values["keywords"];
            var volumes = (object[])values["count"];

            SortableList<KeywordSimilar> ks = new SortableList<KeywordSimilar>();
            for (int i = 0; i <= keywords.Count() - 1; i++)
            {
                try
                {
                    KeywordSimilar k = new KeywordSimilar();
                    k.Keyword = keywords[i].ToString();

                    var obj = (Dictionary<string, object>)volumes[i];
                    if (obj != null)
                    {
                        k.Volume_Broad = Convert.ToInt32(obj["broad"]);
                        k.Volume_Exact = Convert.ToInt32(obj["exact"]);
                        k.Volume_Phrase = Convert.ToInt32(obj["phrase"]);
                    }
                    ks.Add(k);
                }
                catch { }
            }
            Result = ks;
            #endregion

            if (Finished != null) Finished();
        }

        /// <summary>
        /// Builds ranked VideoInfoInt rows from the auto-paging search feed for the "keyword"
        /// parameter and stores them in Result. The first entry is treated as the category.
        /// Statistics are copied only when present, and ratings default to 0 when absent.
        /// </summary>
        public void GetVidsForKeyword()
        {
            #region Properties

            string keyword = Extensions.URLEncode(Parameters["keyword"].ToString());
            #endregion
            #region INIT
            SortableList<VideoInfoInt> vidInfo = new SortableList<VideoInfoInt>();
            #endregion
            #region YoutubeAPI
            String _feedUrl = "http://gdata.youtube.com/feeds/api/videos?q="+keyword;
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.PageSize = PAGESIZE;
            settings.AutoPaging = true;
            YouTubeRequest request = new YouTubeRequest(settings);
            Feed<Video> videoFeed = request.Get<Video>(new FeedQuery(_feedUrl));
            
            int Rank = 1;
            foreach (Video aVideo in videoFeed.Entries)
            {
                VideoInfoInt vInfo = new VideoInfoInt();
                vInfo.Rank = Rank;
                vInfo.Category = aVideo.Tags[0].Value;
                vInfo.CommentCount = aVideo.CommmentCount;
                vInfo.Description = aVideo.Description;
                if (aVideo.YouTubeEntry.Statistics != null)
                {
                    vInfo.FavoriteCount = Convert.ToInt32(aVideo.YouTubeEntry.Statistics.FavoriteCount);
                    vInfo.ViewCount = Convert.ToInt32(aVideo.YouTubeEntry.Statistics.ViewCount);
                }
                // Without a keywords field, the tag values are joined as ", A, B", and
                // Substring(2) drops the leading separator to give "A, B".
                if (aVideo.Keywords == null)
                {
                    string tags = "";
                    foreach (MediaCategory tag in aVideo.Tags)
                    {
                        tags += ", " + tag.Value; 
                    }
                    vInfo.Keywords = tags.Substring(2);
                }
                else
                    vInfo.Keywords = aVideo.Keywords;
                vInfo.Published = aVideo.YouTubeEntry.Published;
	            vInfo.Rating = aVideo.YouTubeEntry.Rating != null ? aVideo.YouTubeEntry.Rating.Average : 0;
                vInfo.Title = aVideo.Title;
                vInfo.Uploader = aVideo.Uploader;
                // Removes the feed's tracking parameter so the stored URL is the plain watch link.
                vInfo.URL = aVideo.WatchPage.AbsoluteUri.Replace("&feature=youtube_gdata_player","");
                Rank ++;

                // The limit is checked before the add, so the list stops at exactly PAGESIZE rows.
                // Rank has already been incremented by then, but the extra row is never added.
                if (PAGESIZE <= vidInfo.Count)
                    break;

                vidInfo.Add(vInfo);
            }

            Result = vidInfo;
            #endregion

            if (Finished != null) Finished();
        }

        /// <summary>
        /// Takes a string array as an object and performs one Google search per keyword. Each
        /// keyword is marked Found when the page contains both "videobox" and a watch link. After
        /// each keyword it republishes the growing list through Result and Updated. A failed
        /// download returns "---" and so counts as not found.
        /// </summary>
        public void GetGoogPos1(object keyws)
        {
            string[] keywords = (string[])keyws;
            List<KeywordPos> r = new List<KeywordPos>();

            #region Search
            foreach (string keyword in keywords)
            {
                string url = "http://www.google.com/search?q=" + Extensions.URLEncode(keyword);
                string webpage = DownloadWebPage(url);
                KeywordPos keywordPos = new KeywordPos();
                keywordPos.Keyword = keyword;
                if (webpage.Contains("videobox") && webpage.Contains("youtube.com/watch"))
                {
                    keywordPos.Found = true;
                }
                else
                {
                    keywordPos.Found = false;
                }
                r.Add(keywordPos);
                Result = r;
                if (Updated != null) Updated();
            }
            #endregion
            Result = r;
            Finished();
        }

        /// <summary>
        /// Reports each keyword in the "keywords" list as a string "index-Yes" or "index-No" (for
        /// example "3-Yes") and raises Finished after every keyword. A listener must parse the
        /// index from Result, and must read it before the next keyword overwrites it.
        /// </summary>
        public void CheckVidOnPage1()
        {
            List<Keyword> ks = (List<Keyword>)Parameters["keywords"];
            for(int i = 0;i<= ks.Count-1;i++)
            {
                Keyword k = ks[i];
                string url = "http://www.google.com/search?q=" + Extensions.URLEncode(k.Title);
                string webpage = DownloadWebPage(url);
                if (webpage.Contains("videobox") && webpage.Contains("youtube.com/watch"))
                {
                    Result = i.ToString() + "-" + "Yes";
                }
                else
                {
                    Result = i.ToString() + "-" + "No";
                }
                Finished();
            }
        }

        /// <summary>
        /// Same check as CheckVidOnPage1, but Result holds the current index during the loop and
        /// Updated fires. At the end Result becomes a List&lt;bool&gt; aligned by position with the
        /// input keywords. Updated is invoked without a null check.
        /// </summary>
        public void CheckVidOnPage1NoThread()
        {
            List<Keyword> ks = (List<Keyword>)Parameters["keywords"];
            List<bool> r = new List<bool>();
            for (int i = 0; i <= ks.Count - 1; i++)
            {
                Keyword k = ks[i];
                string url = "http://www.google.com/search?q=" + Extensions.URLEncode(k.Title);
                string webpage = DownloadWebPage(url);
                if (webpage.Contains("videobox") && webpage.Contains("youtube.com/watch"))
                {
                    r.Add(true);
                }
                else
                {
                    r.Add(false);
                }
                Result = i;
                Updated();
            }
            Result = r;
            Finished();
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this requires a watch link together with at
        /// least one of three markers: "videobox", a vsc class, or the text "Videos for".
        /// </summary>
        public bool IsThereVideoOnGoog1(string keyword)
        {
            string url = "http://www.google.com/search?q=" + Extensions.URLEncode(keyword);
            string webpage = DownloadWebPage(url);
            if (webpage.Contains("youtube.com/watch") && webpage.Contains("videobox") || 
                (webpage.Contains("youtube.com/watch") && webpage.Contains("class=\"vsc\"")) || 
                (webpage.Contains("youtube.com/watch") && webpage.Contains("Videos for")))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Plain GET that returns the trimmed response body. When UseProxy is set and Proxies is
        /// non-empty, it delegates entirely to the proxy overload. Network errors propagate to the
        /// caller, unlike in DownloadWebPage.
        /// </summary>
        public string GetWebPageData(string strURL)
        {
            if (!string.IsNullOrEmpty(this.Proxies) && this.UseProxy)
            {
                return GetWebPageData(strURL, this.Proxies);
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strURL);
            req.Method = "GET";
            System.IO.StreamReader reader = new System.IO.StreamReader(req.GetResponse().GetResponseStream());
            string response = reader.ReadToEnd().Trim();
            reader.Close();
            return response;
        }

        /// <summary>
        /// Picks one proxy line at random, parses optional credentials and port, and sends the GET
        /// through it. The list must contain at least one non-empty line, because an empty list
        /// makes proxies[0] throw.
        /// </summary>
        public string GetWebPageData(string strURL, string proxy)
        {
            string response;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strURL);
            req.Method = "GET";

            //GenerateProxy
            string[] proxies = proxy.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (proxies.Count() == 1)
            {
                proxy = proxies[0];
            }
            else
            {
                int max = proxies.Count();
                Random rand = new Random();
                int rnd = rand.Next(max);
                proxy = proxies[rnd];
            }

            string password = "";
            string username = "";
            // For "host:8080(pass|user)", the text inside the parentheses is "pass|user". The
            // first part becomes the password and the second the username, and the proxy string is
            // cut back to "host:8080".
            if (proxy.Contains("(") && proxy.EndsWith(")"))
            {
                string extracted = proxy.Substring(proxy.IndexOf("(") + 1);
                extracted = extracted.Substring(0, extracted.Length - 1);
                string[] proxyUnPass = extracted.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                password = proxyUnPass[0];
                username = proxyUnPass[1];
                proxy = proxy.Substring(0, proxy.IndexOf("("));
            }

            // A port after a colon selects the host-and-port WebProxy constructor; a single part
            // is passed as the whole address string. Credentials are attached only when a username
            // was parsed.
            string[] proxyDetails = proxy.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            WebProxy proxyObject = new WebProxy();
            if (proxyDetails.Count() == 1)
            {
                proxyObject = new WebProxy(proxyDetails[0]);
            }
            else
            {
                proxyObject = new WebProxy(proxyDetails[0], Convert.ToInt32(proxyDetails[1]));
            }

            if (!string.IsNullOrEmpty(username))
            {
                NetworkCredential nc = new NetworkCredential(username, password);
                proxyObject.Credentials = nc;
            }
            req.Proxy = proxyObject;

            System.IO.StreamReader reader = new System.IO.StreamReader(req.GetResponse().GetResponseStream());
            response = reader.ReadToEnd().Trim();
            reader.Close();
            return response;
        }

        /// <summary>
        /// Returns the value of the last "v=" query parameter, or "" if there is none. For
        /// "watch?v=abc&amp;t=10" it keeps "v=abc&amp;t=10", splits on '&amp;' and returns "abc".
        /// Without a '?', IndexOf returns -1, so the whole string is treated as the query.
        /// </summary>
        public static string GetVideoIDFromUrl(string url)
        {
            url = url.Substring(url.IndexOf("?") + 1);
            string[] arrParams = url.Split(new char[] { '&' });
            string videoId = "";
            foreach (string param in arrParams)
            {
                if (param.StartsWith("v="))
                {
                    videoId = param.Substring(param.IndexOf("v=") + 2);
                }
            }
            return videoId;
        }

        /// <summary>
        /// Sends a GET with a fixed browser user-agent and returns the raw body. Any exception
        /// yields "---", which contains none of the markers the Google checks look for, so callers
        /// treat it as "no video".
        /// </summary>
        public string DownloadWebPage(string Url)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.2.2)";
                WebResponse res = req.GetResponse();
                System.IO.Stream s = res.GetResponseStream();
                System.IO.StreamReader rdr = new System.IO.StreamReader(s);
                string result = rdr.ReadToEnd();
                rdr.Close();
                s.Close();
                res.Close();
                return result;
            }
            catch
            {
                return "---";
            }
        }

        public static int StripNonNumeric(string str)
        {
            return Convert.ToInt32(Globals.ExtractNumbers(str));
        }

        /// <summary>
        /// Converts typed rows to display strings in the same order. A rating of 0 shows as "--".
        /// Other ratings use "#.##", so 4.567 becomes "4.57" and 4.0 becomes "4". Counts and dates
        /// go through Globals.FormatNum and GetRelativeTime.
        /// </summary>
        public static List<VideoInfo> ConvertToVidInfo(List<VideoInfoInt> vidints)
        {
            List<VideoInfo> r = new List<VideoInfo>();
            foreach(VideoInfoInt v in vidints){
                VideoInfo vInfo = new VideoInfo();
                vInfo.Rank = v.Rank.ToString();
                vInfo.Category = v.Category;
                vInfo.CommentCount = Globals.FormatNum(v.CommentCount);
                vInfo.Description = v.Description;
                vInfo.FavoriteCount = Globals.FormatNum(v.FavoriteCount);
                vInfo.Keywords = v.Keywords;
                vInfo.Published = Globals.GetRelativeTime(v.Published);
                vInfo.Rating = v.Rating != 0 ? v.Rating.ToString("#.##") : "--";
                vInfo.Title = v.Title;
                vInfo.Uploader = v.Uploader;
                vInfo.URL = v.URL;
                vInfo.ViewCount = Globals.FormatNum(v.ViewCount);
                r.Add(vInfo);
            }
            return r;
        }

        /// <summary>
        /// Scrapes a channel page. Videos is the number of result-item nodes, which is 0 when there
        /// are none. Subscribers and views come from the subscriber-count and view-count elements,
        /// so the page must contain both, or the InnerText access on a missing node throws.
        /// </summary>
        public static ChannelInfo GetChannelInfo(string url)
        {

            HtmlWeb web = new HtmlWeb();
            HtmlDocument doc = web.Load(url);

            var nodes = doc.DocumentNode.SelectNodes("//div[@class=\"result-item *sr \"]");
            ChannelInfo info = new ChannelInfo();
            info.URL = url;
            info.Videos = nodes != null ? nodes.Count : 0;
            info.Subscribers = StripNonNumeric(doc.DocumentNode.SelectSingleNode("//*[@class='subscriber-count']").InnerText);
            info.Views = StripNonNumeric(doc.DocumentNode.SelectSingleNode("//*[@class='view-count']").InnerText);
            return info;
        }

        /// <summary>
        /// Only checks the shape, not the host: there must be text after a '?', and some
        /// '&amp;'-separated parameter must start with "v=". For example, "watch?v=abc" is true,
        /// while "watch?list=x" and a URL with no '?' are both false.
        /// </summary>
        public static bool IsYoutubeURLValid(string url)
        {
            if (url.Length == 0)
                return false;

            string[] urlParts = url.Split(new char[]{'?'});
            if (urlParts.Length < 2)
                return false;
            string[] arrParams = urlParts[1].Split(new char[] { '&' });
            bool hasVideoId = false;
            foreach (string param in arrParams)
            {
                if (param.StartsWith("v="))
                {
                    hasVideoId = true;
                    break;
                }
            }
            return hasVideoId;
        }

        /// <summary>
        /// Keeps the part before '?' and re-appends only "v=" parameters. For example,
        /// "watch?feature=x&amp;v=abc" becomes "watch?v=abc". The input must contain a '?', because
        /// urlParts[1] is read unconditionally; IsYoutubeURLValid checks that first.
        /// </summary>
        public static string GetCleanURL(string url)
        {
            string[] urlParts = url.Split(new char[] { '?' });
            string cleanUrl = urlParts[0];
            string[] arrParams = urlParts[1].Split(new char[] { '&' });
            foreach (string param in arrParams)
            {
                if (param.StartsWith("v="))
                {
                    cleanUrl = cleanUrl + "?" + param;
                }
            }
            return cleanUrl;
        }

        /// <summary>
        /// For each KeywordRank in the "keywords" list, searches the feed for the keyword and
        /// records where the "videourl" text first appears in a watch URL. Ranks are written into
        /// the same objects in the same order, and Result is that same list.
        /// </summary>
        public void GetKeywordsRank()
        {
            #region Properties

                int maxLimit = Convert.ToInt32(Parameters["maxlimit"]);
                List<KeywordRank> keywordranks = (List<KeywordRank>)Parameters["keywords"];
                string videoURL = Parameters["videourl"].ToString();

            #endregion

            #region YoutubeAPI
            int rank = 0;
            int count = 0;
            foreach (KeywordRank keyword in keywordranks)
            {
                rank = 0;

                #region URLEncoding
                string urlencodedkeyword = keyword.Keyword;
                urlencodedkeyword = Extensions.URLEncode(urlencodedkeyword);
                #endregion
                
                String _feedUrl = "http://gdata.youtube.com/feeds/api/videos?q=" + urlencodedkeyword;
                YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
                settings.PageSize = maxLimit;
                settings.AutoPaging = true;
                YouTubeRequest request = new YouTubeRequest(settings);
                Feed<Video> videoFeed = request.Get<Video>(new FeedQuery(_feedUrl));

                // The counter advances only after a miss, and the loop stops once it passes
                // maxLimit. With maxLimit 3, entries 1 to 3 are checked, i reaches 4 after the
                // third miss, and the rank is 0.
                int i = 1;
                foreach (Video video in videoFeed.Entries)
                {
                    if (video.WatchPage.AbsoluteUri.Contains(videoURL))
                    {
                        rank = i;
                        break;
                    }
                    i++;
                    if (i > maxLimit)
                    {
                        rank = 0;
                        break;
                    }
                }

                keywordranks[count].Rank = rank;
                count++;
            }
            Result = keywordranks;

            Finished();
            return;
            #endregion
        }

        /// <summary>
        /// Combines GetSimilarKeywords and GetVidsForKeyword for one keyword. The "keyword"
        /// parameter is URL-encoded once and reused in both URLs, and the video list is capped by
        /// the "resultcount" parameter instead of PAGESIZE.
        /// </summary>
        public void GetSimKeywordsAndVid()
        {
            KeywordsAndVideos kandv = new KeywordsAndVideos();
            string keyword = Extensions.URLEncode(Parameters["keyword"].ToString());
            int resultcount = Convert.ToInt32(Parameters["resultcount"]);

            #region KeywordVolumes
            string url = "https://ads.youtube.com/keyword_tool_ajax?action_get_kw_by_score=1&query=" + keyword;
            string json = GetWebPageData(url);
            
            System.Web.Script.Serialization.JavaScriptSerializer dser = new System.Web.Script.Serialization.JavaScriptSerializer();

            Dictionary<string, object> values = (Dictionary<string, object>)dser.DeserializeObject(json);
            var keywords = (object[])values["keywords"];
            var volumes = (object[])values["count"];
            
            SortableList<KeywordSimilar> ks = new SortableList<KeywordSimilar>();
            for (int i = 0; i <= keywords.Count() - 1; i++)
            {
                try
                {
                    KeywordSimilar k = new KeywordSimilar();
                    k.Keyword = keywords[i].ToString();
                                        
                    var obj = (Dictionary<string, object>)volumes[i];
                    if (obj != null)
                    {
                        k.Volume_Broad = Convert.ToInt32(obj["broad"]);
                        k.Volume_Exact = Convert.ToInt32(obj["exact"]);
                        k.Volume_Phrase = Convert.ToInt32(obj["phrase"]);
                    }
                    ks.Add(k);
                }
                catch { }
            }
            kandv.Keywords = ks;

            #endregion

            SortableList<VideoInfoInt> vidInfo = new SortableList<VideoInfoInt>();

            #region YoutubeAPI
            url = "http://gdata.youtube.com/feeds/api/videos?q=" + keyword;
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.PageSize = PAGESIZE;
            settings.AutoPaging = true;
            YouTubeRequest request = new YouTubeRequest(settings);
            Feed<Video> videoFeed = request.Get<Video>(new FeedQuery(url));

            int Rank = 1;
            foreach (Video aVideo in videoFeed.Entries)
            {
                VideoInfoInt vInfo = new VideoInfoInt();
                vInfo.Rank = Rank;
                vInfo.Category = aVideo.Tags[0].Value;
                vInfo.CommentCount = aVideo.CommmentCount;
                vInfo.Description = aVideo.Description;
                if (aVideo.YouTubeEntry.Statistics != null)
                {
                    vInfo.FavoriteCount = Convert.ToInt32(aVideo.YouTubeEntry.Statistics.FavoriteCount);
                    vInfo.ViewCount = Convert.ToInt32(aVideo.YouTubeEntry.Statistics.ViewCount);
                }
                if (aVideo.Keywords == null)
                {
                    string tags = "";
                    foreach (MediaCategory tag in aVideo.Tags)
                    {
                        tags += ", " + tag.Value;
                    }
                    vInfo.Keywords = tags.Substring(2);
                }
                else
                    vInfo.Keywords = aVideo.Keywords;
                vInfo.Published = aVideo.YouTubeEntry.Published;
                vInfo.Rating = aVideo.YouTubeEntry.Rating != null ? aVideo.YouTubeEntry.Rating.Average : 0;
                vInfo.Title = aVideo.Title;
                vInfo.Uploader = aVideo.Uploader;
                vInfo.URL = aVideo.WatchPage.AbsoluteUri.Replace("&feature=youtube_gdata_player", "");
                Rank++;

                // As in GetVidsForKeyword, the cap is checked before adding, so at most
                // resultcount rows are kept. A resultcount of 0 or less yields an empty list.
                if (resultcount <= vidInfo.Count)
                    break;

                vidInfo.Add(vInfo);
            }
            kandv.Videos = vidInfo;
            Result = kandv;

            #endregion

            if (Finished != null) Finished();
        }

        /// <summary>
        /// Builds a report of per-keyword dictionaries. The first entry is always the "keyword"
        /// parameter. When "suggkeywords" is true, one entry follows for each suggested keyword
        /// from GetClueWords, HTML-decoded first. Result points at the same growing list after each
        /// entry and Updated fires. Cancel is checked before each suggested keyword.
        /// </summary>
        public void GetDetonateData()
        {
            #region Properties

            string keyword = Parameters["keyword"].ToString();

            bool suggKeywords = Convert.ToBoolean(Parameters["suggkeywords"]);
            string region = Parameters["region"].ToString();
            string language = Parameters["language"].ToString();

            #endregion

            #region Init
            List<Dictionary<string, object>> report = new List<Dictionary<string, object>>();
            #endregion

            #region 1- Get Keyword Data
            //search results
            Dictionary<string, object> keywordData = GetKeywordDetoData(keyword, language, region);
            report.Add(keywordData);
            Result = report;
            if (Updated != null) Updated();
            // Pauses for a random interval between requests; Globals.GetRandomNum supplies the
            // millisecond value passed to Thread.Sleep.
            Thread.Sleep(Globals.GetRandomNum(150, 600));

            #region 2- Get Clue Keywords
            if (suggKeywords)
            {
                List<string> clueKeywords = GetClueWords(keyword, language, region);
                foreach(string key in clueKeywords)
                {
                    if (Cancel)
                        break;

                    Dictionary<string, object> clueKeywordData = GetKeywordDetoData(Extensions.HtmlDecode(key), language, region);
                    report.Add(clueKeywordData);

                    Thread.Sleep(Globals.GetRandomNum(100, 250));
                    Result = report;
                    if (Updated != null) Updated();
                }
            }
            #endregion
            if (Finished != null) Finished();
            #endregion
        }

        /// <summary>
        /// Fills the clue search template and loads the result HTML. It reads the anchor texts
        /// inside the div with id tbt5, or the div with id brs when the first is absent. An empty
        /// list comes back when neither div exists or it has no links.
        /// </summary>
        public static List<string> GetClueWords(string parentkeyword, string lang, string loc)
        {
            string source = Globals.GetWebPageData(Youtuber.URL_GOOG_CLUE.Replace("[keyword]", Extensions.URLEncode(parentkeyword)).Replace("[lang]", lang).Replace("[loc]", loc), Globals.GetRandomBrowserAgent(), "");
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(source);
            HtmlNode livesearch = doc.DocumentNode.SelectSingleNode("//div[@id='tbt5']");
            if (livesearch == null)
            {
                //clue
                livesearch = doc.DocumentNode.SelectSingleNode("//div[@id='brs']");
            }

            if (livesearch != null)
            {
                HtmlNodeCollection suggs = livesearch.SelectNodes(".//a");
                List<string> keywords = new List<string>();
                if (suggs != null)
                    foreach (HtmlNode node in suggs)
                    {
                        keywords.Add(node.InnerText);
                    }
                return keywords;
            }
            return new List<string>();
        }

        /// <summary>
        /// Gathers four counts for one keyword: Bing broad and Bing exact-phrase results, then
        /// YouTube plain and quoted result counts. They are returned under the keys gsrchcount,
        /// gclocount, ytcount, ytcountclosed plus the keyword itself, with the Bing values stored
        /// as GoogleVideoResult objects.
        /// </summary>
        private Dictionary<string, object> GetKeywordDetoData(string keyword, string lang, string region)
        {
           GoogleVideoResult bingBroad = GetBingSearchCount(keyword, lang, region, false);
            Thread.Sleep(Globals.GetRandomNum(100, 250));
            GoogleVideoResult bingExact = GetBingSearchCount(keyword, lang, region, true);

            long ytcount = GetYoutubeResultCount(keyword);
            long ytcountclosed = GetYoutubeResultCountClosed(keyword);

            Dictionary<string, object> dict = new Dictionary<string, object>()
            {
                {"gsrchcount", bingBroad},
                {"gclocount", bingExact},
                {"ytcount", ytcount},
                {"ytcountclosed", ytcountclosed},
                {"keyword", keyword}
            };
            return dict;
        }

        /// <summary>
        /// Reads the YouTube results header text and takes its second space-separated word. For
        /// example, "About 1,230,000 results" gives "1,230,000", which becomes 1230000 once the
        /// commas are removed. Missing header text returns 0.
        /// </summary>
        private long GetYoutubeResultCount(string keyword)
        {
            string webpage = Functions.Functions.GetWebPageData("https://www.youtube.com/results?search_query=" + Extensions.URLEncode(keyword), "");
            var query = CsQuery.CQ.Create(webpage);
            string resultcount = query[".first-focus"].Text();
            if (string.IsNullOrEmpty(resultcount))
            {
                return 0;
            }

            return Convert.ToInt64(resultcount.Split(new char[] { ' ' })[1].Replace(",", ""));
        }

        /// <summary>
        /// Same parsing as GetYoutubeResultCount, but the keyword is wrapped in double quotes
        /// before encoding, which makes it a phrase search.
        /// </summary>
        private long GetYoutubeResultCountClosed(string keyword)
        {
            string webpage = Functions.Functions.GetWebPageData("http://www.youtube.com/results?search_query=" + Extensions.URLEncode("\"" + keyword + "\""), "");
            var query = CsQuery.CQ.Create(webpage);
            string resultcount = query[".first-focus"].Text();
            if (string.IsNullOrEmpty(resultcount))
            {
                return 0;
            }

            return Convert.ToInt64(resultcount.Split(new char[] { ' ' })[1].Replace(",", ""));
        }

        /// <summary>
        /// Only the keyword (quoted when exact) is URL-encoded. setlang and cc are appended as
        /// separate parameters, and the same query string is reused for the video search.
        /// </summary>
        private GoogleVideoResult GetBingSearchCount(string keyword, string lang, string region, bool exact)
        {
            GoogleVideoResult gvr = new GoogleVideoResult();
            //search total results
            string query = Extensions.URLEncode(exact ? "\"" + keyword + "\"" : keyword) + "&setlang=" + lang + "&cc=" + region;
            var url = "https://www.bing.com/search?q=" + query;
            var web = new HtmlWeb();
            var doc = web.Load(url);
            var node = doc.DocumentNode.SelectSingleNode(".//*[@class='sb_count']");
            if (node != null)
            {
                var countWords = node.InnerText.Split(new char[] { ' ' });
                if (countWords.Count() > 1)
                {
                    
                    // Tries the second word first, for text like "About 1,230 results". When that
                    // does not parse, it falls back to the first word, so "1,230 results" still
                    // gives 1230. The fallback throws if the first word is not numeric either.
                    if (!long.TryParse(Globals.ExtractNumbers(countWords[1].Replace(",", "")), out gvr.SearchCount))
                        gvr.SearchCount =Convert.ToInt64(countWords[0].Replace(",", ""));

                    url = "https://www.bing.com/videos/search?q=" + query;

                    var videoPane = web.Load(url).DocumentNode.SelectSingleNode(".//*[@id='rfPaneIn']");
                    if (videoPane != null)
                    {
                        int i = 0;
                        int count = 10;

                        // Counts spans in the video pane, capped at 10. With 4 spans the count is
                        // 4, and with 25 it is 10. Cancel can stop the count early, leaving a
                        // smaller Top10Videos.
                        var spans = videoPane.SelectNodes(".//span");
                        if (spans == null || spans.Count < count)
                            count = spans != null ? spans.Count : 0;

                        for (int k = 0; k < count; k++)
                        {
                            if (Cancel)
                                break;
                            i++;
                        }
                        gvr.Top10Videos = i;
                    }
                    return gvr;
                }
                else
                {
                    // No count text with at least two words means an empty result with every count
                    // at 0, the same as when the count node is missing entirely.
                    return new GoogleVideoResult();
                }
            }
            return new GoogleVideoResult();
        }
    }
}
