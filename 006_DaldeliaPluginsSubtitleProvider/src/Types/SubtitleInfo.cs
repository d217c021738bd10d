using System;

namespace Daldelia.Plugins.SubtitleProvider.Types
{
    /// <summary>
    /// Search is declared to return the base type, so an element of its result may or may not be a
    /// SubtitleInfo, and a caller needs a type check before reading these fields.
    /// </summary>
    public class SubtitleInfo : SubtitleBasicInfo
    {
        /// <summary>
        /// Each field starts at a value that its Is...Set property reads as unset, so a provider
        /// only needs to assign what it actually knows.
        /// </summary>
        public SubtitleInfo()
        {
            // These must be assigned here because an enum field's default is its first member
            // (zero), which reads as set: without this line FPS would start as FPS_23_976 and
            // MovieType as Movie.
            FPS = FPS.NotSet;
            MovieType = MovieType.Unknown;
            MediaFormat = MediaFormat.Unknown;
            // Season counts as set only above zero, so both -1 and 0 read as unset.
            Season = -1;
            // Episode counts as set from zero upwards, so 0 is a valid episode and only negative
            // values read as unset.
            Episode = -1;
            // Year counts as set only above 1900, so -1, 0 and 1900 itself all read as unset.
            Year = -1;
            // MediaCount is a byte, so 0 is its only unset value and a set count is between 1 and
            // 255.
            MediaCount = 0;
            // Zero or any negative size reads as unset. Being an int, a size can be at most
            // 2,147,483,647 bytes, just under 2 GB.
            DownloadSize = 0;
            // MinValue is earlier than MinPublishDate, so the date reads as unset until a provider
            // assigns a date on or after that threshold.
            PublishDate = DateTime.MinValue;
        }

        /// <summary>
        /// The unique Internet Movie Database (IMDB) Identification of the suggested subtitle. (in the
        /// format of 'tt0123456').
        /// </summary>
        public string Imdb { get; set; }

        // Daldelia.Plugins.SubtitleProvider-provider to specify if the Imdb is set.
        public bool IsImdbSet { get { return !string.IsNullOrEmpty(Imdb); } }

        /// <summary>
        /// The year of the movie this Subtitle is related to
        /// </summary>
        public int Year { get; set; }

        // Daldelia.Plugins.SubtitleProvider-provider to specify if the Year is set.
        public bool IsYearSet { get { return Year > 1900; } }

        /// <summary>
        /// Specifies the media source FPS (Frames Per Second).
        /// </summary>
        public FPS FPS { get; set; }

        // Daldelia.Plugins.SubtitleProvider-provider to specify if the FPS is set.
        public bool IsFPSSet { get { return FPS != FPS.NotSet; } }

        /// <summary>
        /// String with a release name of the suggested release. this field will be non-empty when
        /// the release name isn't recognizable.
        /// </summary>
        public string Release { get; set; }

        /// <summary>
        /// All known releases names from one provider. When available by the provider
        /// </summary>
        public string[] Releases {get;set;}
        
        // Daldelia.Plugins.SubtitleProvider-provider to specify if the Release is set.
        public bool IsReleaseSet { get { return !string.IsNullOrEmpty(Release); } }

        /// <summary>
        /// Specifies the media source Type.
        /// </summary>
        public MovieType MovieType { get; set; }
        
        // Daldelia.Plugins.SubtitleProvider-provider to specify if the MovieType is set.
        public bool IsMovieTypeSet { get { return MovieType != MovieType.Unknown; } }

        /// <summary>
        /// Specifies the media source Format.
        /// </summary>
        public MediaFormat MediaFormat { get; set; }
                        
        // Daldelia.Plugins.SubtitleProvider-provider to specify if the MediaFormat is set.
        public bool IsMediaFormatSet { get { return MediaFormat != MediaFormat.Unknown; } }

        /// <summary>
        /// Specifies the amount of media files (video/audio) included inside of the suggested
        /// subtitle download package.
        /// </summary>
        public byte MediaCount { get; set; }

        // Daldelia.Plugins.SubtitleProvider-provider to specify if the MediaCount is set.
        public bool IsMediaCountSet { get { return MediaCount > 0; } }

        /// <summary>
        /// Specifies the size of the suggested subtitle download package in bytes.
        /// </summary>
        public int DownloadSize { get; set; }

        // Daldelia.Plugins.SubtitleProvider-provider to specify if the Size is set.
        public bool IsDownloadSizeSet { get { return DownloadSize > 0; } }


        /// <summary>
        /// The season suggested subtitle i related to
        /// </summary>
        public short Season { get; set; }

        // Subltight client to specify if the Season is set.
        public bool IsSeasonSet { get { return Season > 0; } }

        /// <summary>
        /// The episode number of the suggested subtitle is related to.
        /// </summary>
        public short Episode { get; set; }

        // Subltight client to specify if the Episode is set.
        public bool IsEpisodeSet { get { return Episode >= 0; } }

        /// <summary>
        /// The subtitle publisher/uploader
        /// </summary>
        public string Publisher { get; set; }
        
        // Daldelia.Plugins.SubtitleProvider-provider to specify if the Publisher is set.
        public bool IsPublisherSet { get { return !string.IsNullOrEmpty(Publisher); } }

        /// <summary>
        /// Subtitle publish date and time
        /// </summary>
        public DateTime PublishDate { get; set; }
        
        // Daldelia.Plugins.SubtitleProvider-provider to specify if the PublishDate is set.
        static readonly DateTime MinPublishDate = new DateTime(1990,1,1);
        /// <summary>
        /// The comparison is inclusive, so a date exactly equal to MinPublishDate counts as set.
        /// </summary>
        public bool IsPublishDateSet { get { return PublishDate >= MinPublishDate; } }

        /// <summary>
        /// How many times the subtitle was downloaded, where the provider tells it.
        /// </summary>
        public int? Downloads { get; set; }

        /// <summary>
        /// The subtitle's rating from 1 to 5, where the provider tells it.
        /// </summary>
        public float? Rating { get; set; }

        /// <summary>
        /// This is a place on the SubtitleInfo object where a third party plugin can keep some
        /// information for later and internal usage. The SubtitleProvider interface or the
        /// libray that the object was originally obtained from is not intended to use this field
        /// in any way.
        /// </summary>
        public object Tag { get; set; }
    }
}
