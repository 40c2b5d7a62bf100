/*
 * Pairs a display name with a folder path; ToString shows the name, and equality and hashing use
 * both fields.
 */
using System;
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp.autodl {

    public class FolderTarget {

        public String Name;
        public String Path;

        public FolderTarget() { }


        public override string ToString() {
            return Name;
        }

        public override bool Equals(object obj) {
            FolderTarget o = obj as FolderTarget;
            return o != null && o.Name == Name && o.Path == Path;
        }

        public override int GetHashCode() {
            // Throws if Name or Path is null.
            return Name.GetHashCode() ^ Path.GetHashCode();
        }
    }

}
