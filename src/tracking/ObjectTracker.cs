/*
 * Defines tracking items that pair a main object with an optional sub-object and part name, and a
 * list type that wraps plain objects into such items. The logging hooks are compiled into callers
 * only when the TRACKING symbol is defined.
 */
using System.Collections.Generic;
using NntpApp.nntp;

namespace NntpApp.tracking
{
	public struct TrackingItem
	{
        public object Main;		
		public object Sub;
        public string Part;
        
        public TrackingItem(object main) { Main = main; Sub = null; Part = null; }
        /// <summary>
        /// Chains through the (main, sub) constructor, which in turn chains to (main), and then
        /// sets Part.
        /// </summary>
        public TrackingItem(object main, string part, object sub) : this(main, sub) { Part = part; }
        public TrackingItem(object main, object sub) : this(main) { Sub = sub; }

        public static TrackingItem None = new TrackingItem(null, string.Empty, null);

        public override int GetHashCode()
        {
            // The hash XORs Main's hash with those of Sub and Part when they are set.
            int hc = Main.GetHashCode();
            if (Sub != null) hc = hc ^ Sub.GetHashCode();
            if (Part != null) hc = hc ^ Part.GetHashCode();
            return hc;
        }	
	}

    public class TrackingItems : List<TrackingItem>
    {
        public TrackingItems()
        {
        }
        public void Add(object item, object subItem)
        {
            Add(new TrackingItem(item, subItem));
        }
        public void Add(object item)
        {
            // An object that is already a TrackingItem is added as it is instead of being wrapped
            // again.
            if(item is TrackingItem) base.Add((TrackingItem)item); 
            else base.Add(new TrackingItem(item));
        }
        public void Add(object item, string part, object subItem)
        {
            Add(new TrackingItem(item, part, subItem));
        }
    }

	public class TrackingLog
	{
        [System.Diagnostics.Conditional("TRACKING")]
        public static void Initialize()
        {
        }

        [System.Diagnostics.Conditional("TRACKING")]
        public static void Log(TrackingEntryType type, string msg)
        {
        }
	}
}
