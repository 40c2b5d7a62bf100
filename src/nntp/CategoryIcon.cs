/*
 * Maps numeric category ids to one shared object per category, each giving a localized display
 * name and a matching image. GetById is the lookup; it returns one of the static instances, and
 * any id it does not know yields Other. The subclasses differ only in the resource key passed to
 * the shared "Category Types" resource and in the XImage they return.
 */
using NntpApp.util;
using System;
using System.Text;

namespace NntpApp.nntp
{
  public abstract class CategoryIcon
  {
    /// <summary>
    /// These values match the ids GetById accepts; Other is 0, and GetById also returns Other for
    /// any id outside 1 to 13.
    /// </summary>
    public enum Type
    {
      Other = 0,
      German = 1,
      English = 2,
      Video = 3,
      Music = 4,
      Games = 5,
      Software = 6,
      Books = 7,
      EroticImages = 8,
      EroticVideos = 9,
			French = 10,
			Italian = 11,
			Spanish = 12,
			Dutch = 13,
		}

		/// <summary>
		/// Used by every subclass's ToString; the string is looked up on each call, not stored when
		/// the object is created.
		/// </summary>
		public static XResource resources = new XResource("Category Types");

    /// <summary>
    /// GetById returns these shared instances, so two lookups of the same id yield the same object.
    /// </summary>
    public static readonly CategoryIcon Other = new CategoryIconOther();
    public static readonly CategoryIcon German = new CategoryIconGerman();
    public static readonly CategoryIcon English = new CategoryIconEnglish();
    public static readonly CategoryIcon Video = new CategoryIconVideo();
    public static readonly CategoryIcon Music = new CategoryIconMusic();
    public static readonly CategoryIcon Games = new CategoryIconGames();
    public static readonly CategoryIcon Software = new CategoryIconSoftware();
    public static readonly CategoryIcon Books = new CategoryIconBooks();
    public static readonly CategoryIcon EroticImages = new CategoryIconEroticImages();
    public static readonly CategoryIcon EroticVideos = new CategoryIconEroticVideos();
		public static readonly CategoryIcon French = new CategoryIconFrench();
		public static readonly CategoryIcon Italian = new CategoryIconItalian();
		public static readonly CategoryIcon Spanish = new CategoryIconSpanish();
		public static readonly CategoryIcon Dutch = new CategoryIconDutch();

		/// <summary>
		/// For example, GetById(7) returns Books, while GetById(0), GetById(-1) or GetById(42) all
		/// return Other.
		/// </summary>
		public static CategoryIcon GetById(int iconId)
    {
      switch (iconId)
      {
        case 1:
          return German;
        case 2:
          return English;
        case 3:
          return Video;
        case 4:
          return Music;
        case 5:
          return Games;
        case 6:
          return Software;
        case 7:
          return Books;
        case 8:
          return EroticImages;
        case 9:
          return EroticVideos;
				case 10:
					return French;
				case 11:
					return Italian;
				case 12:
					return Spanish;
				case 13:
					return Dutch;
				// Covers 0 and every unlisted id, so callers never get null.
				default:
          return Other;
      }
    }

    /// <summary>
    /// Each subclass returns its category's fixed image.
    /// </summary>
    public abstract XImage GetIcon();
  }

	public class CategoryIconOther : CategoryIcon
	{
		/// <summary>
		/// In every subclass the resource key equals the enum member's name.
		/// </summary>
		public override string ToString()
		{
			// The resource key is "Other", matching Type.Other.
			return resources.GetString("Other");
		}

		public override XImage GetIcon()
		{
			return XImage.BinOther;
		}
	}

	public class CategoryIconGerman : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("German");
		}
		public override XImage GetIcon()
		{
			return XImage.BinGerman;
		}
	}

	public class CategoryIconEnglish : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("English");
		}
		public override XImage GetIcon()
		{
			return XImage.BinEnglish;
		}
	}

	public class CategoryIconVideo : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("Video");
		}
		public override XImage GetIcon()
		{
			return XImage.BinVideo;
		}
	}

	public class CategoryIconMusic : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("Music");
		}
		public override XImage GetIcon()
		{
			return XImage.BinMusic;
		}
	}

	public class CategoryIconGames : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("Games");
		}
		public override XImage GetIcon()
		{
			return XImage.BinGames;
		}
	}

	public class CategoryIconSoftware : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("Software");
		}
		public override XImage GetIcon()
		{
			return XImage.BinSoftware;
		}
	}

	public class CategoryIconBooks : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("Books");
		}
		public override XImage GetIcon()
		{
			return XImage.BinBooks;
		}
	}

	public class CategoryIconEroticImages : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("EroticImages");
		}
		public override XImage GetIcon()
		{
			return XImage.BinEroticImages;
		}
	}

	public class CategoryIconEroticVideos : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("EroticVideos");
		}
		public override XImage GetIcon()
		{
			return XImage.BinEroticVideos;
		}
	}

	public class CategoryIconFrench : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("French");
		}
		public override XImage GetIcon()
		{
			return XImage.BinFrench;
		}
	}

	public class CategoryIconItalian : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("Italian");
		}
		public override XImage GetIcon()
		{
			return XImage.BinItalian;
		}
	}

	public class CategoryIconSpanish : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("Spanish");
		}
		public override XImage GetIcon()
		{
			return XImage.BinSpanish;
		}
	}

	/// <summary>
	/// Dutch is the highest id, 13.
	/// </summary>
	public class CategoryIconDutch : CategoryIcon
	{
		public override string ToString()
		{
			return resources.GetString("Dutch");
		}
		public override XImage GetIcon()
		{
			return XImage.BinDutch;
		}
	}
}
