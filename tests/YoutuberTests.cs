using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Functions;
using Google.GData.Client;
using Google.YouTube;
using Stubs;
using Xunit;

namespace Tube_Detonator.Tests
{
    // Every job of Youtuber as a caller runs it, against the stand-in serving stubs/catalogue.xml.
    public class YoutuberTests
    {
        /// <summary>
        /// This is the watch URL of the first row that GetVidsForKeyword returns for "dog
        /// training".
        /// </summary>
        private const string DogTraining1 = "http://www.youtube.com/watch?v=dogTrain001";

        /// <summary>
        /// A static constructor runs once, before the class is first used, so the listener and the
        /// host rewrites are set up a single time for every test.
        /// </summary>
        static YoutuberTests()
        {
            StandIn.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.xml"));
        }

        /// <summary>
        /// The arguments alternate name and value, as in Job("keyword", "dog training"). An odd
        /// count makes parameters[i + 1] run past the end and throw IndexOutOfRangeException.
        /// </summary>
        private static Youtuber Job(params object[] parameters)
        {
            Youtuber youtuber = new Youtuber(false, "");
            youtuber.Parameters = new Dictionary<string, object>();
            for (int i = 0; i < parameters.Length; i += 2)
                youtuber.Parameters[(string)parameters[i]] = parameters[i + 1];
            return youtuber;
        }

        [Fact]
        public void VideosForKeyword()
        {
            Youtuber youtuber = Job("keyword", "dog training");
            int finished = 0;
            youtuber.Finished += () => finished++;
            youtuber.GetVideosForKeyword();
            Assert.Equal(new[] { "Dog Training Basics", "Advanced Dog Training Tricks", "Leash Training for Stubborn Dogs" },
                ((Feed<Video>)youtuber.Result).Entries.Select(v => v.Title));

            // This reuses the same parameters and turns the feed into ranked rows. A finished
            // count of 2 shows Finished fired once per call.
            youtuber.GetVidsForKeyword();
            Assert.Equal(2, finished);
            List<Youtuber.VideoInfoInt> rows = (SortableList<Youtuber.VideoInfoInt>)youtuber.Result;
            Assert.Equal(new[] { 1, 2, 3 }, rows.Select(r => r.Rank));
            Youtuber.VideoInfoInt first = rows[0];
            Assert.Equal(DogTraining1, first.URL);
            Assert.Equal("Pets", first.Category);
            Assert.Equal("dog training, puppy training, sit", first.Keywords);
            Assert.Equal(152340, first.ViewCount);
            Assert.Equal(320, first.CommentCount);
            Assert.Equal(1500, first.FavoriteCount);
            Assert.Equal(4.8, first.Rating);
            Assert.Equal("pawsacademy", first.Uploader);
            // DateTime.Parse converts the feed's published time to local time, so the check
            // compares in UTC to stay independent of the machine's time zone.
            Assert.Equal(new DateTime(2025, 6, 1, 10, 0, 0, DateTimeKind.Utc), first.Published.ToUniversalTime());
        }

        [Fact]
        public void VideoDetails()
        {
            Youtuber youtuber = Job("videoid", "guitarLes04");
            youtuber.Finished += () => { };
            youtuber.GetVideoDetails();
            Video video = ((Feed<Video>)youtuber.Result).Entries.Single();
            Assert.Equal("Beginner Guitar Lesson", video.Title);
            Assert.Equal("stringtheory", video.Uploader);
            Assert.Null(video.YouTubeEntry.Rating);
            Assert.Equal("1204500", video.YouTubeEntry.Statistics.ViewCount);
            Assert.Equal("Your first three chords.", youtuber.GetVideoDetailsSync().Entries.Single().Description);
        }

        [Fact]
        public void UserInfo()
        {
            Youtuber.UserChannelInfo info = Job().GetUserInfo("pawsacademy");
            Assert.Equal(12000, info.SubscriberCount);
            Assert.Equal(340000, info.ViewCount);
            Assert.Equal(152340 + 48200, info.TotalVidViews);
            Assert.Equal(new[] { "Dog Training Basics", "Advanced Dog Training Tricks" }, info.Videos.Entries.Select(v => v.Title));
        }

        [Fact]
        public void ChannelInfo()
        {
            Youtuber.ChannelInfo info = Youtuber.GetChannelInfo("http://www.youtube.com/user/stringtheory");
            Assert.Equal("http://www.youtube.com/user/stringtheory", info.URL);
            Assert.Equal(95000, info.Subscribers);
            Assert.Equal(2500000, info.Views);
            // Videos counts the result items on the channel page, one for each upload of
            // stringtheory.
            Assert.Equal(1, info.Videos);
        }

        [Fact]
        public void VideoRankParse()
        {
            Youtuber youtuber = Job("keyword", "dog training", "videoid", "dogTrain002");
            youtuber.Finished += () => { };
            youtuber.GetVideoRankParse();
            // dogTrain002 is the second result on the results page for the keyword, so its rank is
            // 2. A video absent from the results gives 0 instead.
            Assert.Equal(2, youtuber.Result);

            youtuber.Parameters["videoid"] = "sourdough05";
            youtuber.GetVideoRankParse();
            Assert.Equal(0, youtuber.Result);
        }

        [Fact]
        public void KeywordsRank()
        {
            List<Youtuber.KeywordRank> keywords = new List<Youtuber.KeywordRank>
            {
                new Youtuber.KeywordRank { Keyword = "leash" },
                new Youtuber.KeywordRank { Keyword = "dog training" }
            };
            // maxlimit 2 caps how deep a rank is looked for, and leashDogs03 is first for "leash".
            Youtuber youtuber = Job("maxlimit", 2, "keywords", keywords, "videourl", "http://www.youtube.com/watch?v=leashDogs03");
            youtuber.Finished += () => { };
            youtuber.GetKeywordsRank();
            // third for "dog training", past the limit of 2
            Assert.Equal(new[] { 1, 0 }, ((List<Youtuber.KeywordRank>)youtuber.Result).Select(k => k.Rank));
        }

        [Fact]
        public void SimilarKeywords()
        {
            Youtuber youtuber = Job("keyword", "dog training");
            youtuber.GetSimilarKeywords("en");
            List<Youtuber.KeywordSimilar> keywords = (SortableList<Youtuber.KeywordSimilar>)youtuber.Result;
            // The catalogue keywords that share a word with the query come back in catalogue
            // order, the query itself included.
            Assert.Equal(new[] { "dog training", "puppy training", "dog training tips", "leash training" }, keywords.Select(k => k.Keyword));
            // The broad, exact and phrase volumes come from the keyword tool's count entry at the
            // same position.
            Assert.Equal(new[] { 90500, 22200, 40500 }, new[] { keywords[0].Volume_Broad, keywords[0].Volume_Exact, keywords[0].Volume_Phrase });
        }

        [Fact]
        public void VideoKeywords()
        {
            Youtuber youtuber = Job("videoid", "dogTrain001");
            youtuber.GetVideoKeywords();
            List<Youtuber.KeywordSimilar> keywords = (SortableList<Youtuber.KeywordSimilar>)youtuber.Result;
            Assert.Equal(new[] { "dog training", "puppy training", "sit" }, keywords.Select(k => k.Keyword));
            // The keywords are the video's tags split at commas and trimmed. "puppy training" has
            // a count entry, so its broad volume is filled in.
            Assert.Equal(60500, keywords[1].Volume_Broad);
            // the keyword tool has no volumes for "sit"
            Assert.Equal(new[] { 0, 0, 0 }, new[] { keywords[2].Volume_Broad, keywords[2].Volume_Exact, keywords[2].Volume_Phrase });
        }

        [Fact]
        public void SimKeywordsAndVid()
        {
            // resultcount 2 limits how many videos come back alongside the keywords.
            Youtuber youtuber = Job("keyword", "dog training", "resultcount", 2);
            youtuber.GetSimKeywordsAndVid();
            Youtuber.KeywordsAndVideos result = (Youtuber.KeywordsAndVideos)youtuber.Result;
            // These are the broad volumes of the same four related keywords that SimilarKeywords
            // lists.
            Assert.Equal(new[] { 90500, 60500, 8100, 5400 }, result.Keywords.Select(k => k.Volume_Broad));
            Assert.Equal(new[] { DogTraining1, "http://www.youtube.com/watch?v=dogTrain002" }, result.Videos.Select(v => v.URL));

            youtuber.Parameters["keyword"] = "sourdough bread";
            youtuber.GetSimKeywordsAndVid();
            // no keywords on the video: its categories stand in
            Assert.Equal("Howto", ((Youtuber.KeywordsAndVideos)youtuber.Result).Videos.Single().Keywords);
        }

        [Fact]
        public void VideoOnGooglePage1()
        {
            Youtuber youtuber = Job("keywords", new List<Youtuber.Keyword> { new Youtuber.Keyword { Title = "guitar lesson" }, new Youtuber.Keyword { Title = "cat food" } });
            int updated = 0;
            List<object> finished = new List<object>();
            youtuber.Updated += () => updated++;
            youtuber.Finished += () => finished.Add(youtuber.Result);

            youtuber.GetGoogPos1(new[] { "dog training", "cat food" });
            Assert.Equal(new[] { true, false }, ((List<Youtuber.KeywordPos>)finished.Last()).Select(k => k.Found));
            // CheckVidOnPage1 reads the keywords parameter and raises Finished once per keyword
            // with an index-and-answer string, which gives the two entries after the first.
            youtuber.CheckVidOnPage1();
            Assert.Equal(new object[] { "0-Yes", "1-No" }, finished.Skip(1));
            // The no-thread variant finishes once, with a list of booleans in keyword order.
            youtuber.CheckVidOnPage1NoThread();
            Assert.Equal(new[] { true, false }, (List<bool>)finished.Last());
            // Updated is counted across all three jobs together.
            Assert.Equal(4, updated);
            Assert.True(youtuber.IsThereVideoOnGoog1("sourdough"));
            Assert.False(youtuber.IsThereVideoOnGoog1("cat food"));
        }

        [Fact]
        public void DetonateData()
        {
            Youtuber youtuber = Job("keyword", "dog training", "suggkeywords", true, "region", "us", "language", "en");
            int updated = 0, finished = 0;
            youtuber.Updated += () => updated++;
            youtuber.Finished += () => finished++;
            // The test expects one Updated per keyword report, four here, and one Finished for the
            // whole job.
            youtuber.GetDetonateData();
            List<Dictionary<string, object>> reports = (List<Dictionary<string, object>>)youtuber.Result;
            Assert.Equal(new[] { "dog training", "puppy training", "dog training tips", "leash training" }, reports.Select(r => r["keyword"]));
            Assert.Equal(new[] { 4, 1 }, new[] { updated, finished });
            // ytcount is the "About 3 results" figure of the results page. ytcountclosed comes
            // from the quoted phrase, which only two of the videos contain.
            Assert.Equal(3L, reports[0]["ytcount"]);
            Assert.Equal(2L, reports[0]["ytcountclosed"]);
            // This value comes from Bing: SearchCount is the web result count and Top10Videos is
            // the number of titles in the video pane.
            Youtuber.GoogleVideoResult bing = (Youtuber.GoogleVideoResult)reports[0]["gsrchcount"];
            Assert.Equal(3L, bing.SearchCount);
            Assert.Equal(3, bing.Top10Videos);
            // quoted: "Leash Training for Stubborn Dogs" has both words, not the phrase
            Assert.Equal(2L, ((Youtuber.GoogleVideoResult)reports[0]["gclocount"]).SearchCount);
            // Google's related searches leave out the query itself, so "leash training" yields the
            // other three keywords that share a word with it.
            Assert.Equal(new[] { "dog training", "puppy training", "dog training tips" }, Youtuber.GetClueWords("leash training", "en", "us"));
        }

        /// <summary>
        /// No related searches come back for "sourdough bread", so the report covers that keyword
        /// alone.
        /// </summary>
        [Fact]
        public void DetonateDataWithoutRelatedSearches()
        {
            Youtuber youtuber = Job("keyword", "sourdough bread", "suggkeywords", true, "region", "us", "language", "en");
            youtuber.GetDetonateData();
            Assert.Equal("sourdough bread", ((List<Dictionary<string, object>>)youtuber.Result).Single()["keyword"]);

            // Bing's video pane with no videos in it
            youtuber.Parameters["keyword"] = "cat food";
            youtuber.GetDetonateData();
            Assert.Equal(0, ((Youtuber.GoogleVideoResult)((List<Dictionary<string, object>>)youtuber.Result).Single()["gsrchcount"]).Top10Videos);
        }

        [Fact]
        public void VideoBacklinkInfo()
        {
            Youtuber youtuber = Job();
            youtuber.GetVideoBacklinkInfo(DogTraining1);
            Youtuber.VideoBacklinkStats stats = (Youtuber.VideoBacklinkStats)youtuber.Result;
            // Three link URLs on two distinct hosts give 3 external backlinks and 2 linking
            // domains.
            Assert.Equal(3, stats.External_Backlinks);
            Assert.Equal(2, stats.Linking_Domains);

            // An unknown video id gets the report page with "No data", which the test expects to
            // read as zero.
            youtuber.GetVideoBacklinkInfo("http://www.youtube.com/watch?v=unknown0000");
            Assert.Equal(0, ((Youtuber.VideoBacklinkStats)youtuber.Result).External_Backlinks);
            // no report at all for a page that is not a video's
            youtuber.GetVideoBacklinkInfo("http://www.youtube.com/user/pawsacademy");
            Assert.Equal(0, ((Youtuber.VideoBacklinkStats)youtuber.Result).Linking_Domains);
        }

        [Fact]
        public void WebPageDataDirectAndThroughProxies()
        {
            string url = "http://www.youtube.com/results?search_query=guitar";
            string proxy = "localhost:" + StandIn.Port;
            Assert.Contains("About 1 results", new Youtuber(false, proxy).GetWebPageData(url));
            // Here the proxy string holds three entries separated by line breaks, with the first
            // constructor argument true.
            Assert.Contains("About 1 results", new Youtuber(true, proxy + "\r\n" + proxy + "\r\n" + proxy).GetWebPageData(url));
            Assert.Contains("About 1 results", Job().GetWebPageData(url, proxy + "(secret|someone)"));
            Assert.Contains("About 1 results", Job().DownloadWebPage(url));
        }

        [Fact]
        public void YoutubeUrlHelpers()
        {
            Assert.True(Youtuber.IsYoutubeURLValid("http://www.youtube.com/watch?feature=related&v=dogTrain001"));
            Assert.False(Youtuber.IsYoutubeURLValid("http://www.youtube.com/watch"));
            Assert.False(Youtuber.IsYoutubeURLValid(""));
            // GetCleanURL keeps only the v parameter, dropping feature and t, and rebuilds the
            // plain watch URL.
            Assert.Equal(DogTraining1, Youtuber.GetCleanURL("http://www.youtube.com/watch?feature=related&v=dogTrain001&t=10"));
            Assert.Equal("dogTrain001", Youtuber.GetVideoIDFromUrl("http://www.youtube.com/watch?feature=related&v=dogTrain001"));
            Assert.Equal(12345, Youtuber.StripNonNumeric("12,345 views"));
        }

        [Fact]
        public void ConvertToVidInfo()
        {
            List<Youtuber.VideoInfoInt> rows = new List<Youtuber.VideoInfoInt>
            {
                new Youtuber.VideoInfoInt { Rank = 1, ViewCount = 1204500, CommentCount = 2210, FavoriteCount = 18000, Rating = 4.8567, Published = DateTime.Now.AddDays(-3).AddHours(-1) },
                new Youtuber.VideoInfoInt { Rank = 2, Rating = 0, Published = DateTime.Now.AddMinutes(-70) }
            };
            List<Youtuber.VideoInfo> info = Youtuber.ConvertToVidInfo(rows);
            // Counts gain thousands separators and the rating is rounded to two decimals, so
            // 4.8567 gives "4.86". A date 3 days and 1 hour back reads "3 days ago".
            Assert.Equal(new[] { "1,204,500", "2,210", "18,000", "4.86", "3 days ago" }, new[] { info[0].ViewCount, info[0].CommentCount, info[0].FavoriteCount, info[0].Rating, info[0].Published });
            // A zero rating shows as "--", and a date 70 minutes back reads "1 hour ago".
            Assert.Equal(new[] { "2", "--", "1 hour ago" }, new[] { info[1].Rank, info[1].Rating, info[1].Published });
        }
    }
}
