namespace NntpApp.nntp.rar {
    /// <summary>
    /// Windows uses the same unrar.dll calls as the Mac implementation.
    /// </summary>
    public class UnrarImplWindows : UnrarImplMacOSX {

        public UnrarImplWindows()
        {
        }
    }
}
