/*
 * Defines predicates that decide whether a newsgroup belongs in a category view, each with a
 * display name and an icon. Shared instances for the fixed categories are created once as static
 * fields. NewsgroupFilterCategory instead matches a preset category ID against the group's
 * CategoryIDs. The music and movie filters use the group's assigned type when it is known, and
 * fall back to name patterns only for binary groups.
 */
using System;
using System.Drawing;

using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.nntp
{
	public abstract class NewsgroupFilter
	{
		public enum Type { Other, Applications, Audiobooks, Books, Movies, Music, 
		    Games, Pictures }
		
		public static XResource resources = new XResource("Newsgroup Types");
        
		public static readonly NewsgroupFilter AllBinaries = new NewsgroupFilterAllBinary();
		public static readonly NewsgroupFilter Applications = new NewsgroupFilterApplications();
		public static readonly NewsgroupFilter Books = new NewsgroupFilterBooks();
		public static readonly NewsgroupFilter Movies = new NewsgroupFilterMovies();
		public static readonly NewsgroupFilter Music = new NewsgroupFilterMusic();
		public static readonly NewsgroupFilter Games = new NewsgroupFilterGames();
		public static readonly NewsgroupFilter Pictures = new NewsgroupFilterPictures();
		public static readonly NewsgroupFilter Text = new NewsgroupFilterText();
		public static readonly NewsgroupFilter AllGroups = new NewsgroupFilterAllGroups();
		
		public abstract bool Filter(Newsgroup group, bool isSubscribed);
		
		public abstract XImage GetIcon();
		
		/// <summary>
		/// A case-sensitive test for "binaries" anywhere in the group name.
		/// </summary>
		protected bool IsBinary(Newsgroup group) {
			return group.Name.IndexOf("binaries") != -1;
		}
		
		/// <summary>
		/// A type counts as known unless it is the UNKNOWN or ALL server category.
		/// </summary>
		protected bool IsKnownType(Newsgroup group) {
			return group.NewsgroupType != ServerCategory.UNKNOWN.Code
			    && group.NewsgroupType != ServerCategory.ALL.Code;
		}
	}
	
	public class NewsgroupFilterAllBinary : NewsgroupFilter {
		public override bool Filter(Newsgroup group, bool isSubscribed) {
			return this.IsBinary(group);
		}
		public override String ToString() {
			return resources.GetString("all_binary");
		}
		public override XImage GetIcon() {
			return XImage.Folder;
		}
	}
	
	/// <summary>
	/// Equality and hash code use only the category ID, so two filters for the same category with
	/// different display names are equal.
	/// </summary>
	public class NewsgroupFilterCategory : NewsgroupFilter {
	    PresetGroupCategory category;
	    int categoryID;
	    string name;
	    
	    public NewsgroupFilterCategory(PresetGroupCategory category, string name) {
	        this.category = category;
	        this.categoryID = category.ID;
	        this.name = name;
	    }
		
		/// <summary>
		/// A group with null CategoryIDs matches no category.
		/// </summary>
		public override bool Filter(Newsgroup group, bool isSubscribed) {
		    if (group.CategoryIDs != null) {
		        foreach (int id in group.CategoryIDs) {
		            if (id == categoryID)
		                return true;
		        }
		    }
		    return false;
		}
		
		public override String ToString() {
		    return name;
		}
		
		public override XImage GetIcon() {
			return category.Icon;
		}
		
		public PresetGroupCategory Category {
		    get {
		        return category;
		    }
		}
		
		public int CategoryID {
		    get {
		        return categoryID;
		    }
		}
		
		public override bool Equals(object obj) {
		    return obj is NewsgroupFilterCategory 
		        && ((NewsgroupFilterCategory)obj).categoryID == categoryID;
		}
		
		public override int GetHashCode() {
		    return categoryID;
		}
	}
	
	/// <summary>
	/// The exact complement of NewsgroupFilterAllBinary.
	/// </summary>
	public class NewsgroupFilterText : NewsgroupFilter {
		public override bool Filter(Newsgroup group, bool isSubscribed) {
			return !this.IsBinary(group);
		}
		public override String ToString() {
			return resources.GetString("all_text");
		}
		public override XImage GetIcon() {
			return XImage.Text;
		}
	}
	
	public class NewsgroupFilterMusic : NewsgroupFilter {
		public override bool Filter(Newsgroup group, bool isSubscribed) {
		    // A known type decides alone, so a group typed as movies but named alt.binaries.mp3
		    // does not match music.
		    if (this.IsKnownType(group)) {
		        return group.NewsgroupType == ServerCategory.MUSIC.Code;
		    }
			if (!base.IsBinary(group))
				return false;
			string name = group.Name;
			// The "mp3" substring test also catches the alt.binaries.mp3 prefix; the prefix tests
			// add the music and sound hierarchies.
			return name.StartsWith("alt.binaries.mp3") 
				|| name.StartsWith("alt.binaries.music") 
				|| name.StartsWith("alt.binaries.sound") 
				|| name.IndexOf("mp3") != -1;
		}
		public override String ToString() {
			return resources.GetString("music");
		}
		public override XImage GetIcon() {
			return XImage.Audio;
		}
	}
	
	public class NewsgroupFilterMovies : NewsgroupFilter {
		public override bool Filter(Newsgroup group, bool isSubscribed) {
		    // As with music, a known type overrides every name pattern below.
		    if (this.IsKnownType(group)) {
		        return group.NewsgroupType == ServerCategory.MOVIE.Code;
		    }
			if (!this.IsBinary(group))
				return false;
			string name = group.Name;
			if (name.StartsWith("alt.binaries.movies") || name.StartsWith("alt.binaries.multimedia") || name.StartsWith("alt.binaries.tv")
				|| name.StartsWith("alt.binaries.vcd") || name.StartsWith("alt.binaries.mpeg") || name.StartsWith("alt.binaries.series.tv")) 
				return true;
			// dvd or divx anywhere in a binary group name matches, for example
			// alt.binaries.dvd.french.
			if (name.IndexOf("dvd") != -1)
				return true;
			if (name.IndexOf("divx") != -1)
				return true;
			return false;
		}
		public override String ToString() {
			return resources.GetString("videos");
		}
		public override XImage GetIcon() {
			return XImage.Movie;
		}
	}
}
