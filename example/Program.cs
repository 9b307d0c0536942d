// Example: starts the stand-in for the outside servers on stubs/catalogue.xml, then lists the videos for the
// keyword given on the command line, ranked, as a caller of Youtuber gets them.
using System;
using System.Collections.Generic;
using System.IO;
using Tube_Detonator;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Stubs.StandIn.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.xml"));

            Youtuber youtuber = new Youtuber(false, "");
            youtuber.Parameters = new Dictionary<string, object> { { "keyword", string.Join(" ", args) } };
            youtuber.Finished += () =>
            {
                foreach (Youtuber.VideoInfo video in Youtuber.ConvertToVidInfo((List<Youtuber.VideoInfoInt>)youtuber.Result))
                {
                    Console.WriteLine("{0}. {1} by {2} ({3})", video.Rank, video.Title, video.Uploader, video.URL);
                    Console.WriteLine("   {0} views, {1} comments, {2} favorites, rating {3}, published {4}", video.ViewCount, video.CommentCount, video.FavoriteCount, video.Rating, video.Published);
                }
            };
            youtuber.GetVidsForKeyword();
        }
    }
}
