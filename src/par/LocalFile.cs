/*
 * Stores a local file path passed to the constructor, plus two public check flags and an MD5Hash
 * field that start unset.
 */
using System.IO;
// MD5
using System.Security.Cryptography;
namespace NntpApp.par {
    public class LocalFile {
        public string Path;
        public bool CheckedData;
        public bool CheckedPar;
        public MD5Hash Hash16k;

        public LocalFile(string path) {
            this.Path = path;
        }
    }
}
