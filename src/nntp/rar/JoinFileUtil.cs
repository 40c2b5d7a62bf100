namespace NntpApp.nntp.rar {
    public static class JoinFileUtil {

        /// <summary>
        /// A piece of a file split into numbered parts: "name.ext.001", "name.ext.002" ... (the
        /// name ends in a dot and three digits).
        /// </summary>
        public static bool IsSplitFile(string filename)
        {
            if (filename == null || filename.Length < 5)
                return false;
            int n = filename.Length;
            return filename[n - 4] == '.' && char.IsDigit(filename[n - 3])
                && char.IsDigit(filename[n - 2]) && char.IsDigit(filename[n - 1]);
        }
    }
}
