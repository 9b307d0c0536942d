// Replacement for Google's GData .NET client (YouTube Data API v2), which no package registry here serves.
// It holds only the members that src/Youtuber.cs calls: YouTubeRequest.Get fetches the query's URL through
// WebRequest and parses the API's Atom feed or single entry; with AutoPaging it follows the feed's next links.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Google.GData.Extensions;
using Google.GData.Extensions.MediaRss;
using Google.GData.YouTube;

namespace Google.GData.Client
{
    public class FeedQuery
    {
        public string Uri;

        public FeedQuery(string uri)
        {
            Uri = uri;
        }
    }

    public class Feed<T> where T : Google.YouTube.Video, new()
    {
        private static readonly XNamespace Atom = Google.YouTube.Video.Atom;
        private readonly XElement firstPage;
        private readonly bool autoPaging;

        internal Feed(XElement firstPage, bool autoPaging)
        {
            this.firstPage = firstPage;
            this.autoPaging = autoPaging;
        }

        public IEnumerable<T> Entries
        {
            get
            {
                XElement page = firstPage;
                while (page != null)
                {
                    IEnumerable<XElement> entries = page.Name == Atom + "entry" ? new[] { page } : page.Elements(Atom + "entry");
                    foreach (XElement entry in entries)
                    {
                        T item = new T();
                        item.Load(entry);
                        yield return item;
                    }
                    XElement next = page.Elements(Atom + "link").FirstOrDefault(l => (string)l.Attribute("rel") == "next");
                    page = autoPaging && next != null ? Load((string)next.Attribute("href")) : null;
                }
            }
        }

        internal static XElement Load(string url)
        {
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            {
                return XDocument.Load(response.GetResponseStream()).Root;
            }
        }
    }
}

namespace Google.YouTube
{
    using Google.GData.Client;

    public class YouTubeRequestSettings
    {
        public int PageSize;
        public bool AutoPaging;

        /// <summary>
        /// Both arguments are ignored here, unlike the GData client, which keeps the application
        /// name and developer key and sends them with its requests.
        /// </summary>
        public YouTubeRequestSettings(string applicationName, string developerKey)
        {
        }
    }

    public class YouTubeRequest
    {
        private readonly YouTubeRequestSettings settings;

        public YouTubeRequest(YouTubeRequestSettings settings)
        {
            this.settings = settings;
        }

        public Feed<T> Get<T>(FeedQuery query) where T : Video, new()
        {
            string url = query.Uri;
            if (settings.PageSize > 0)
                url += (url.Contains("?") ? "&" : "?") + "max-results=" + settings.PageSize;
            return new Feed<T>(Feed<T>.Load(url), settings.AutoPaging);
        }
    }

    public class Video
    {
        internal static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";
        private static readonly XNamespace Yt = "http://gdata.youtube.com/schemas/2007";
        private static readonly XNamespace Gd = "http://schemas.google.com/g/2005";

        public string Title;
        public string Description;
        public string Keywords;
        public string Uploader;
        public int CommmentCount;
        public List<MediaCategory> Tags;
        public Uri WatchPage;
        public YouTubeEntry YouTubeEntry = new YouTubeEntry();

        internal void Load(XElement entry)
        {
            XElement group = entry.Element(Media + "group") ?? new XElement(Media + "group");
            Title = (string)entry.Element(Atom + "title");
            Uploader = (string)entry.Elements(Atom + "author").Elements(Atom + "name").FirstOrDefault();
            Description = (string)group.Element(Media + "description");
            Keywords = (string)group.Element(Media + "keywords");
            Tags = group.Elements(Media + "category").Select(c => new MediaCategory { Value = c.Value }).ToList();
            string player = (string)group.Elements(Media + "player").Attributes("url").FirstOrDefault();
            WatchPage = player == null ? null : new Uri(player);
            CommmentCount = (int?)entry.Elements(Gd + "comments").Elements(Gd + "feedLink").Attributes("countHint").FirstOrDefault() ?? 0;

            string published = (string)entry.Element(Atom + "published");
            if (published != null)
                YouTubeEntry.Published = DateTime.Parse(published, CultureInfo.InvariantCulture);
            XElement statistics = entry.Element(Yt + "statistics");
            if (statistics != null)
                YouTubeEntry.Statistics = new Statistics { ViewCount = (string)statistics.Attribute("viewCount"), FavoriteCount = (string)statistics.Attribute("favoriteCount") };
            XElement rating = entry.Element(Gd + "rating");
            if (rating != null)
                YouTubeEntry.Rating = new Rating { Average = (double)rating.Attribute("average") };
        }
    }
}

namespace Google.GData.YouTube
{
    public class YouTubeEntry
    {
        public Statistics Statistics;
        public Rating Rating;
        public DateTime Published;
    }

    public class Statistics
    {
        public string ViewCount;
        public string FavoriteCount;
    }
}

namespace Google.GData.Extensions
{
    public class Rating
    {
        public double Average;
    }
}

namespace Google.GData.Extensions.MediaRss
{
    public class MediaCategory
    {
        public string Value;
    }
}
