/*
 * Maps image identifiers to image file names. Named constants give the file of each icon, and Get
 * turns an XImage value into one of them. Small values index straight into XImageLookup, while
 * larger ones are tested flag by flag. Several constants share a file, such as Compressed and
 * CompressedPar, Delete and AdminDelete, or the plain and _S ratings, so they show the same image.
 */
using NntpApp.nntp;

using NntpApp.util;

namespace NntpApp.web
{
  public class WebImages
  {
    // --- Image IDs ---
    // State icons
    public const string Downloaded = "downloaded.png";
    /// <summary>
    /// Get returns Incomplete for both FlagIncomplete and FlagDownloadedIncomplete.
    /// </summary>
    public const string Incomplete = "incomplete3.png";
    public const string Refresh = "arrow_refresh_small.png";
    /// <summary>
    /// ViewWizard.GetIcon also uses Requested for tasks that are downloading, repairing or
    /// post-processing.
    /// </summary>
    public const string Requested = "requested2.png";

    // Toolbar
    public const string Folder = "folder.png";
    public const string PauseSmall = "pause_small.png";
    public const string Pause = "pause.png";
    public const string Delete = "delete2.png";
    public const string Comments = "comments2.png";

    // TypeX
    public const string PAR = "type_par.png";
    public const string NZB = "type_nzb.png";
    public const string Audio = "audio.gif";
    public const string Compressed = "compress.gif";
    public const string CompressedPar = "compress.gif";
    public const string Game = "type_game.png";
    public const string Image = "picture.gif";
    public const string Movie = "film.gif";
    public const string Newsgroup = "type_newsgroup.png";
    public const string Info = "comment.gif";
    public const string TypeText = "type_text.png";
    public const string TypeUnknown = "type_unknown.png";
    public const string TypeApplication = "type_app.png";
    public const string TypeBook = "type_book.png";
    public const string TypeMovieErotic = "type_movie_xxx.png";

    // Ratings
    public const string RatingX = "rating_x.png";
    public const string Rating1 = "rating_1.png";
    public const string Rating2 = "rating_2.png";
    public const string Rating3 = "rating_3.png";
    public const string Rating4 = "rating_4.png";
    public const string Rating5 = "rating_5.png";
    public const string RatingComments = "rating_comments.png";
    public const string RatingGood = "rating_good.png";
    public const string RatingBad = "rating_bad.png";
    public const string RatingNeutral = "rating_neutral.png";

    // Search
    public const string Search = "search2.png";
    public const string SearchSmall = "search_small.png";

    // Marks
    public const string ArrowLeftGreen = "arrow_left_green.png";
    public const string ArrowRightGreen = "arrow_right_green.png";
    public const string ArrowUpGreen = "arrow_up_green.png";
    public const string ArrowDownGreen = "arrow_down_green.png";
    public const string SelectAll = "check2.png";
    public const string SelectRange = "nav_down_green.gif";
    public const string Download = "disk_blue.png";

    public const string Scroll = "scroll.png";
    public const string ScrollAdd = "scroll_add.png";
    public const string ScrollRun = "scroll_run.png";

    // Wizard
    public const string Wizard = "wizard.png";
    
    // Other
    public const string CheckBoxOn = "checkbox_on.png";

    // Newsgroups Big
    public const string NewsgroupBBooks = "nw_b_books.png";
    public const string NewsgroupBXXXImages = "nw_b_xxximages.png";
    public const string NewsgroupBXXXMovies = "nw_b_xxxmovies.png";
    public const string NewsgroupBGames = "nw_b_games.png";
    public const string NewsgroupBMusic = "nw_b_music.png";
    public const string NewsgroupBSoftware = "nw_b_software.png";
    public const string NewsgroupBMovies = "nw_b_movies.png";
    public const string NewsgroupBGerman = "nw_b_german.png";
    public const string NewsgroupBFrench = "nw_b_french.png";
    public const string NewsgroupBDutch = "nw_b_dutch.png";
    public const string NewsgroupBItalian = "nw_b_italian.png";
    public const string NewsgroupBSpanish = "nw_b_spanish.png";

    // Newsgroups Tiny
    public const string NewsgroupTEconomy = "nw_t_economy2.png";
    public const string NewsgroupTComputer = "nw_t_computer2.png";
    public const string NewsgroupTCulture = "nw_t_culture.png";
    public const string NewsgroupTGerman = "nw_t_german.png";
    public const string NewsgroupTPolitics = "nw_t_politics.png";
    public const string NewsgroupTRecreation = "nw_t_recreation.png";
    public const string NewsgroupTScience = "nw_t_science2.png";
    public const string NewsgroupTSports = "nw_t_sports2.png";

    public const string FlagDE_Small = "flag_de_small.png";
    public const string FlagFR_Small = "flag_fr_small.png";
    public const string FlagNL_Small = "flag_nl_small.png";
    public const string FlagIT_Small = "flag_it_small.png";
    public const string FlagES_Small = "flag_es_small.png";

    // Admin
    public const string AdminDelete = "delete2.png";

    // FolderUp 
    public const string FolderUp = "folder_up.png";

    // File icons
    public const string AudioPar = "audio.gif";

    // Ratings Small
    public const string RatingX_S = "rating_x.png";
    public const string RatingComments_S = "rating_comments.png";
    public const string Rating1_S = "rating_1.png";
    public const string Rating2_S = "rating_2.png";
    public const string Rating3_S = "rating_3.png";
    public const string Rating4_S = "rating_4.png";
    public const string Rating5_S = "rating_5.png";

    // Playerstyle
    public const string ArrowRightBlue = "arrow_right_blue.png";
    public const string ArrowRightRed = "arrow_right_red.png";

    //--- Constructors ---
    public WebImages()
    {
    }

    //--- Methods ---
    private static readonly string[] XImageLookup =
    {
      null, CheckBoxOn, Folder, TypeText, Audio, Movie, Image, Compressed, Game, Scroll,
      TypeApplication, TypeBook, TypeMovieErotic,
      FlagDE_Small, FlagFR_Small, FlagNL_Small, FlagIT_Small, FlagES_Small, Delete,

      // XImage.TypeX
      PAR, Info, TypeText, TypeUnknown, NZB, FolderUp, Audio, Compressed, Newsgroup,
      // 28
      RatingX, RatingComments, Rating1, Rating2, Rating3, Rating4, Rating5,
      RatingX, RatingComments, Rating1, Rating2, Rating3, Rating4, Rating5,
      // 42
      RatingBad, RatingNeutral, RatingGood,

      //45
      ArrowRightBlue, ArrowRightRed, Search,
    };

    /// <summary>
    /// XImageLookup holds 48 entries whose position equals the numeric XImage value: 0 is null, 1
    /// to 18 the general types, flags and Delete, 19 to 27 the TypeX icons, 28 to 41 the ratings
    /// listed twice (Rating1 to Rating5 at 30 to 34 and 37 to 41), 42 to 44 bad, neutral and good,
    /// and 45 to 47 the two arrows and Search. Inserting or removing an entry shifts every later
    /// index.
    /// </summary>
    public static string Get(XImage image)
    {
      int i = (int)image;
      // In-range values are answered from the table alone, so 0 returns null and no flag test runs
      // for them.
      if (i >= 0 && i < XImageLookup.Length) return XImageLookup[i];

      // Otherwise flags are tested in this order and the first set one decides, so a value with
      // both FlagIncomplete and FlagDownloaded gets Incomplete.
      if ((image & XImage.FlagIncomplete) != 0) return Incomplete;
      if ((image & XImage.FlagDownloaded) != 0) return Downloaded;
      if ((image & XImage.FlagRequested) != 0) return Requested;
      if ((image & XImage.FlagWorking) != 0) return Refresh;
      if ((image & XImage.FlagDownloadedIncomplete) != 0) return Incomplete;
      // An upload flag is resolved by looking up again the part of the value kept by FlagMask.
      if ((image & XImage.FlagUpload) != 0) return Get(image & XImage.FlagMask);

      // Values matching no flag give null.
      return null;
    }
  }
}
