/*
 * Helpers for fetching pages and for formatting numbers and the ages of dates.
 * Functions.GetWebPageData forwards to Globals.GetWebPageData with no user agent. Globals fetches
 * a URL synchronously, with an optional user agent and proxy, and returns the whole body as one
 * string. The browser-agent picker draws from one static Random that every caller shares under a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;

namespace Functions
{
    public class SortableList<T> : List<T>
    {
    }

    public static class Extensions
    {
        public static string URLEncode(string text)
        {
            return HttpUtility.UrlEncode(text);
        }

        public static string HtmlDecode(string text)
        {
            return HttpUtility.HtmlDecode(text);
        }
    }

    public static class Functions
    {
        public static string GetWebPageData(string url, string proxy)
        {
            return Globals.GetWebPageData(url, "", proxy);
        }
    }

    public static class Globals
    {
        private static readonly Random random = new Random();
        private static readonly string[] browserAgents =
        {
            "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:20.0) Gecko/20100101 Firefox/20.0",
            "Mozilla/5.0 (Windows NT 6.1) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.64 Safari/537.31",
            "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; Trident/6.0)"
        };

        public static string GetWebPageData(string url, string userAgent, string proxy)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            if (!string.IsNullOrEmpty(userAgent))
                req.UserAgent = userAgent;
            if (!string.IsNullOrEmpty(proxy))
                req.Proxy = new WebProxy(proxy);
            // GetResponse throws a WebException for an error status, so a failed fetch never
            // returns text. The using blocks close the response and the reader either way.
            using (WebResponse res = req.GetResponse())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(res.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        public static string GetRandomBrowserAgent()
        {
            // Next's upper bound is exclusive, so passing Length yields an index from 0 to 2.
            return browserAgents[GetRandomNum(0, browserAgents.Length)];
        }

        public static int GetRandomNum(int min, int max)
        {
            // Random is not thread-safe, so concurrent callers share the one instance only under
            // this lock.
            lock (random)
            {
                return random.Next(min, max);
            }
        }

        public static string ExtractNumbers(string text)
        {
            // This removes every non-digit, signs and decimal points included: "12,345 views"
            // gives "12345" and "-1.5" gives "15".
            return Regex.Replace(text, @"\D", "");
        }

        public static string FormatNum(int number)
        {
            return number.ToString("N0", CultureInfo.InvariantCulture);
        }

        public static string GetRelativeTime(DateTime date)
        {
            TimeSpan span = DateTime.Now - date;
            // Years and months count as 365 and 30 days and are truncated, so 45 days gives "1
            // month ago" and 3 days 1 hour gives "3 days ago". A future date gives a negative
            // span, which falls through to the seconds branch with a negative count.
            if (span.TotalDays >= 365)
                return Ago((int)(span.TotalDays / 365), "year");
            if (span.TotalDays >= 30)
                return Ago((int)(span.TotalDays / 30), "month");
            if (span.TotalDays >= 1)
                return Ago(span.Days, "day");
            if (span.TotalHours >= 1)
                return Ago(span.Hours, "hour");
            if (span.TotalMinutes >= 1)
                return Ago(span.Minutes, "minute");
            return Ago(span.Seconds, "second");
        }

        private static string Ago(int count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s") + " ago";
        }
    }
}
