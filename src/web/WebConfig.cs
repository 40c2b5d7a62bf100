/*
 * Reads and stores the web theme in AppConfig.
 */
using NntpApp.util;
using NntpApp.nntp;

namespace NntpApp.web
{
  public static class WebConfig
  {
    private const string CfgTheme = "Theme";

    //--- Static Methods ---
    public static WebTheme GetTheme()
    {
      WebTheme theme = WebTheme.GetByID(AppConfig.Instance.GetInt(CfgTheme, -1));
      // With no stored ID (-1) or an unknown one, the platform default is chosen and saved so
      // later calls find it.
      if (theme == null)
      {
        if(PlatformSpecific.Instance.IsMac)
          theme = WebTheme.ThemeMac;
        else
          theme = WebTheme.ThemeVista;

        SetTheme(theme);
      }
      return theme;
    }

    public static void SetTheme(WebTheme theme)
    {
      if (theme != null) AppConfig.Instance.Set(CfgTheme, theme.ID);
    }
  }
}
