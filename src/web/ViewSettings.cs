/*
 * Renders the settings page with six tabs chosen by the `page` parameter, with the account tab as
 * the default. Print adds the template's Begin section, runs the chosen tab's View method and adds
 * that tab's section, then adds End and prints the page. Each View method first applies a
 * submitted form when `save` is present, writing to AppConfig and saving it, and then fills the
 * context values the template reads from the current configuration. Stored passwords are shown
 * only as a run of asterisks of the same length, and a submitted run of asterisks is not taken as
 * a new password. Saving the web tab ends in a redirect instead of rendering.
 */
using System;
using NntpApp.util;
using NntpApp.nntp;
using NntpApp.nntp.chat;
using NntpApp.nntp.proxy;
using NntpApp.nntp.server;

namespace NntpApp.web
{
	public class ViewSettings : WebPage
	{
		/// <summary>
		/// These identifiers appear in the `page` parameter and in the tab links, and Print
		/// compares them exactly and with case.
		/// </summary>
		private const string TabAccount			= "account";
		private const string TabDownload		= "download";
		private const string TabChat			= "chat";
		private const string TabMisc			= "misc";
		private const string TabProxyserver		= "proxyserver";
		private const string TabWeb				= "web";
	
		public ViewSettings()
		{
			SelectedTab = SelectedTabEnum.Settings;
		}
		
		public override void Print(WebContext ctx)
		{
			// Title and content box are set before the tab's own method runs.
			Title = ctx.GetResource("Config", "title");
			InitContentBox(ctx);
			
			Template tpl = ctx.GetTemplate("settings");
			
			string page = ctx.GetParam("page");
			if (StringUtil.IsEmpty(page))
				page = TabAccount;
			
			// The tab control marks the tab whose identifier equals the current page value.
			ctx.Set("tabs", GetTabs(ctx, page));
			
			Add(tpl.Get("Begin"));
			// Each branch fills the context first and then appends its template section. A page
			// value that matches no tab adds only Begin and End.
			if (page == TabAccount)
			{
				ViewAccount(ctx);
				Add(tpl.Get("Account"));
			}
			else if (page == TabDownload)
			{
				ViewDownload(ctx);
				Add(tpl.Get("Download"));
			}
			else if (page == TabChat)
			{
				ViewChat(ctx);
				Add(tpl.Get("Chat"));
			}
			else if (page == TabMisc)
			{
				ViewMisc(ctx);
				Add(tpl.Get("Misc"));
			}
			else if (page == TabProxyserver)
			{
				ViewProxyServer(ctx);
				Add(tpl.Get("Proxyserver"));
			}
			else if (page == TabWeb)
			{
				ViewWeb(ctx);
				Add(tpl.Get("Web"));
			}
			Add(tpl.Get("End"));
		
			base.Print(ctx);
		}
		
		private void ViewAccount(WebContext ctx)
		{
			if (ctx.IsParam("save"))
			{
				// The language is changed only when a non-empty value differs from the stored one.
				// It is saved at once, the resources are reinitialised and a restart notice is
				// shown.
				string language = ctx.GetParam("language");
				if (StringUtil.IsNotEmpty(language) &&
					AppConfig.Instance.GetLanguage() != language)
				{
					ctx.Set("infoRestart", ctx.GetResource("Config: Server", "labelLanguageInfo"));
					AppConfig.Instance.SetLanguage(language);
					AppConfig.Instance.Save();
					Settings.InitLanguage(language);
				}
				
				// A non-empty username is trimmed, while an empty or missing one is passed on as
				// it is.
				string username = ctx.GetParam("username");
				if (StringUtil.IsNotEmpty(username))
					username = username.Trim();
				
				string password = ctx.GetParam("password");
				if (StringUtil.IsNotEmpty(password))
				{
					password = password.Trim();
					// The field shows asterisks in place of the stored password, so asterisks
					// alone become null here. For example, a stored password of six characters
					// shows as `******`, and submitting that unchanged passes null to SetLogin.
					if (IsFillerPassword(password))
						password = null;
				}
				
				AppConfig.Instance.SetLogin(username, password);
				AppConfig.Instance.Save();

				SetSettingsSaved(ctx);
			}
      
			ctx.Set("labelAccount", Partner.Instance.TranslateAppName(ctx.GetResource("Config: Server", TabAccount), false));
      ctx.Set("username", AppConfig.Instance.GetLogin());
      // The asterisk count follows the length of the password from PlatformSpecific.
      ctx.Set("password", GetFillerPassword());
      ctx.Set("languages", GetLanguages(ctx, AppConfig.Instance.GetLanguage()));
		}
		
		private void ViewDownload(WebContext ctx)
		{      
      string folder;
			
	    if (ctx.IsParam("save"))
	    {				
	      folder = ctx.GetParam("folder");
	      // Folder options are applied only when the form carries a folder field, and the
	      // folder-changed event then fires even if the path is the same.
	      if (folder != null)
	      {
	        AppConfig.Instance.SetDownloadFolder(folder);
	        AppConfig.Instance.SetDownloadFolderNewsgroup(ctx.IsParam("checkBoxDownloadNewsgroup"));
	        AppConfig.Instance.SetDownloadFolderFilegroup(ctx.IsParam("checkBoxDownloadFilegroup"));
	        AppConfig.Instance.SetEnableSSL(ctx.IsParam("checkBoxEnableSSL"));
	        
	        AppEvents.FireDownloadFolderChanged(DownloadFolderMessage.DownloadFolderPathChanged);
	      }
	      AppConfig.Instance.SetSpeedLimitEnabled(ctx.IsParam("checkBoxLimitSpeed"));
	      // A missing value or unit becomes 0, where unit 0 is kbit/s and 1 is kbyte/s as in the
	      // combo below. InitDownloadSpeed runs after all three values are set.
	      AppConfig.Instance.SetSpeedLimitValue(ctx.GetParamInt("speedLimitValue", 0));
	      AppConfig.Instance.SetSpeedLimitUnit(ctx.GetParamInt("speedLimitUnit", 0));
	      AppConfig.Instance.InitDownloadSpeed();
	      
	      // Defaults to 5 connections when the field is missing; the combo below offers 1 to 30.
	      AppConfig.Instance.SetNntpConnections(ctx.GetParamInt("connections", 5));
	      
	      AppConfig.Instance.Save();

	      SetSettingsSaved(ctx);
	    }
	    
	    ctx.Set("folder", AppConfig.Instance.GetDownloadFolder());
      ctx.Set("checkBoxDownloadNewsgroup", new WebCheckbox("checkBoxDownloadNewsgroup", ctx.GetResource("Config: Download", "checkBoxDownloadNewsgroup"), AppConfig.Instance.GetDownloadFolderNewsgroup()));
      ctx.Set("checkBoxDownloadFilegroup", new WebCheckbox("checkBoxDownloadFilegroup", ctx.GetResource("Config: Download", "checkBoxDownloadThread"), AppConfig.Instance.GetDownloadFolderFilegroup()));

      // The SSL option is offered only when the server list reports SSL as available.
      if (NewsServerList.Instance.GetSSLAvailable())
        ctx.Set("checkBoxEnableSSL", new WebCheckbox("checkBoxEnableSSL", ctx.GetResource("Config: Download", "use_ssl"), AppConfig.Instance.GetEnableSSL()));
				
      ctx.Set("checkBoxLimitSpeed", new WebCheckbox("checkBoxLimitSpeed", ctx.GetResource("Config: Download", "checkBoxLimitSpeed"), AppConfig.Instance.GetSpeedLimitEnabled()));
      ctx.Set("speedLimitValue", AppConfig.Instance.GetSpeedLimitValue());
      WebComboBox comboSpeedLimit = new WebComboBox("speedLimitUnit");
      comboSpeedLimit.AddEntry("0", "kbit/s");
      comboSpeedLimit.AddEntry("1", "kbyte/s");
      // The stored unit is selected by its string form, so it must be "0" or "1" to match an
      // entry.
      comboSpeedLimit.SelectedID = AppConfig.Instance.GetSpeedLimitUnit().ToString(); 
      
      ctx.Set("speedLimitUnit", comboSpeedLimit);

      WebComboBox comboConnections = new WebComboBox("connections");
      // Entries run from 1 to 30, so a stored count outside that range selects no entry.
      for(int i = 1; i <= 30; i++)
        comboConnections.AddEntry(i.ToString(), i.ToString());
      
      comboConnections.SelectedID = AppConfig.Instance.GetNntpConnections().ToString(); 
      
      ctx.Set("comboConnections", comboConnections);
		}
		
		private void ViewMisc(WebContext ctx)
		{
			if (ctx.IsParam("save"))
			{
				// The thumbnail count is saved only when positive, so a missing or zero value
				// keeps the old one; the four checkboxes below are always overwritten.
				int thumbsPerPage = ctx.GetParamInt("thumbsPerPage", 0);
	      	if (thumbsPerPage > 0)
	        	AppConfig.Instance.SetThumbnailsPerPageWeb(thumbsPerPage);
	      	AppConfig.Instance.SetUseRecycleBin(ctx.IsParam("checkBoxRecycleBin"));
	      	AppConfig.Instance.SetFilterErotic(ctx.IsParam("checkBoxFilterErotic"));      
	      	AppConfig.Instance.SetAutoDLUnrar(ctx.IsParam("checkBoxDLWizardUnrar"));
		    AppConfig.Instance.SetFlatrateOptional(ctx.IsParam("checkBoxFlatrateOptional"));
		        
	      	AppConfig.Instance.Save();

	      	SetSettingsSaved(ctx);
			}
		      
	    	ctx.Set("thumbsPerPage", AppConfig.Instance.GetThumbnailsPerPageWeb()); 
		      
	    	CheckboxMisc(ctx, "checkBoxRecycleBin", AppConfig.Instance.GetUseRecycleBin());
	    	CheckboxMisc(ctx, "checkBoxFilterErotic", AppConfig.Instance.GetFilterErotic());          
	      	CheckboxMisc(ctx, "checkBoxDLWizardUnrar", AppConfig.Instance.GetAutoDLUnrar());
		    CheckboxMisc(ctx, "checkBoxFlatrateOptional", AppConfig.Instance.GetFlatrateOptional());
		}
	  
	    /// <summary>
	    /// True only for a non-empty string made entirely of '*': `***` is true, while `` and `**a`
	    /// are false.
	    /// </summary>
	    private bool IsFillerPassword(string str)
	    {
	      if (StringUtil.IsEmpty(str)) return false;
	      
	      for(int i = 0; i < str.Length; i++)
	      {
	        char chr = str[i];
	        if (chr != '*') return false;
	      }
	      
	      return true;
	    }
	    
	    private string GetFillerPassword()
	    {
	      return GetFillerPassword(PlatformSpecific.Instance.GetPassword());
	    }  

	    private string GetFillerPassword(string pwd)
	    {
	      // A null password gives an empty string, and any other gives as many '*' as it has
	      // characters.
	      int len = pwd == null ? 0 : pwd.Length;
	      return new string('*', len);
	    }  		
		
		private void ViewProxyServer(WebContext ctx)
		{
			ProxyConfig config = AppConfig.Instance.ProxyConfig;

			if (ctx.IsParam("save"))
			{
				// A missing port becomes 1080, and missing login and password become empty
				// strings.
				config.ProxyPort = ctx.GetParamInt("port", 1080);
				config.ProxyLogin = ctx.GetParam("username", String.Empty);
				string proxyPassword = ctx.GetParam("password", String.Empty);
				// A password made only of '*' is the placeholder this form shows, so the stored one is kept.
				if (!IsFillerPassword(proxyPassword)) config.ProxyPassword = proxyPassword;
				// Unknown or missing type names map to NoProxy.
				config.ProxyType = GetProxyTypeFromString(ctx.GetParam("proxytype"));

				string server = ctx.GetParam("server");
				// The server is replaced only when the field is present.
				if (server != null) config.ProxyServer = server;
				
				// A proxy type without a server shows an error message, but the settings above are
				// still saved.
				if (config.ProxyType != ProxyType.NoProxy && StringUtil.IsEmpty(server))
					SetError(ctx, ctx.GetResource("Config: Proxy", "missing_server"));
				else
					SetSettingsSaved(ctx);
					
				AppConfig.Instance.SaveProxyConfig();
				AppConfig.Instance.Save();
			}
			
		    ctx.Set("proxyserverType", GetComboProxyTypes(ctx));
		    ctx.Set("server", config.ProxyServer);
		    ctx.Set("port", config.ProxyPort.ToString());
		    ctx.Set("username", config.ProxyLogin);
		    ctx.Set("password", GetFillerPassword(config.ProxyPassword));
		}
		
		private void ViewWeb(WebContext ctx)
		{
			if (ctx.IsParam("save"))
			{
				AppConfig.Instance.SetWebserverEnabled(ctx.IsParam("enableServer"));
				
				// The port is stored only when it is in 1–65535; otherwise the old port stays.
				int port = ctx.GetParamInt("port", 0);
				if (port > 0 && port <= 65535)
					AppConfig.Instance.SetWebserverPort(port);

				// A missing theme ID reads as -1, and the theme changes only when GetByID finds
				// one.
				WebTheme theme = WebTheme.GetByID(ctx.GetParamInt("theme", -1));
				if (theme != null)
					WebConfig.SetTheme(theme);
					
				AppConfig.Instance.SetWebserverNetwork(ctx.IsParam("networkAccess"));
				
				SetSettingsSaved(ctx);
				AppConfig.Instance.Save();
				
				// Listeners are notified after Save has run.
				AppEvents.FireWebserverSettingsChanged();
				
				// Throwing the redirect ends rendering here; the `saved` flag in the target makes
				// the next request show the saved notice.
				throw new WebRedirect("/settings?page=web&saved");
			}
			
			if (ctx.IsParam("saved"))
			    SetSettingsSaved(ctx);
			
			ctx.Set("enableServer", new WebCheckbox("enableServer", ctx.GetResource("Config: Web", "enableServer"), AppConfig.Instance.GetWebserverEnabled()));			
			ctx.Set("port", AppConfig.Instance.GetWebserverPort());
			ctx.Set("networkAccess", new WebCheckbox("networkAccess", ctx.GetResource("Config: Web", "networkAccess"), AppConfig.Instance.GetWebserverNetwork()));
			
			WebComboBox combo = new WebComboBox("theme");
			combo.SelectedID = WebTheme.Current.ID.ToString();
			foreach (WebTheme theme in WebTheme.AllThemes)
				combo.AddEntry(theme.ID.ToString(), theme.TranslatedName);
			ctx.Set("themeCombo", combo);
		}
		
		private void ViewChat(WebContext ctx)
		{	
			if (ctx.IsParam("save"))
			{
				string nickname = ctx.GetParam("nickname");
				// The configuration is saved even when the nickname is rejected; the saved notice
				// appears only when SaveNickname returns true.
				bool register = ctx.IsParam("checkBoxRegister");
				
				if (SaveNickname(ctx, nickname, register))
				    SetSettingsSaved(ctx);
				
				AppConfig.Instance.Save();
			}
			
			ctx.Set("nickname", ChatUtil.GetNickname());
			// Value the template reads as the nickname length, passed as a long.
			ctx.Set("nicknameLen", 12L);
			ctx.Set("checkBoxRegister", new WebCheckbox("checkBoxRegister", ctx.GetResource("Config: Chat", "checkBoxRegister"), AppConfig.Instance.GetChatRegisterNickname()));
		}
		
		private bool SaveNickname(WebContext ctx, string nickname, bool register)
		{
			string oldNickname = ChatUtil.GetNickname();
			bool oldRegister = AppConfig.Instance.GetChatRegisterNickname();
		
			// A nickname that fails normalization produces an error and changes nothing.
			nickname = ChatUtil.NormalizeNickname(nickname);
			if (nickname == null)
			{
				SetError(ctx, ctx.GetResource("Config: Chat", "error_nickname"));
				return false;
			}
			
			nickname = ChatUtil.CheckNickname(nickname);
			// If CheckNickname returns null nothing is stored, yet the method still reports
			// success. Nickname and register flag are written only when either differs from the
			// current values.
			if (nickname != null) if (oldNickname != nickname || oldRegister != register)
			{
				AppConfig.Instance.SetChatRegisterNickname(register);
				ChatUtil.SetNickname(nickname);
				ChatUtil.SetServerNickname(nickname);
			}
			return true;
		}
		
		private void SetError(WebContext ctx, string errorMsg)
		{
			ctx.Set("errorMsg", errorMsg);
			// The message and the template's Error section are set together so the page can show
			// both.
			ctx.Set("errorInfo", ctx.GetTemplate("settings").Get("Error"));
		}
		
		private void SetSettingsSaved(WebContext ctx)
		{
			ctx.Set("savedInfo", ctx.GetTemplate("settings").Get("SavedInfo"));
		}	
	  
		private void CheckboxMisc(WebContext ctx, string name, bool isChecked)
		{
			ctx.Set(name, new WebCheckbox(name, ctx.GetResource("Config: Misc", name), isChecked));
		}

		private WebElement GetTabs(WebContext ctx, string page)
		{
			// Each tab links back to the settings page with its identifier and is marked selected
			// when it equals the current page.
			WebTabControl tabControl = new WebTabControl();
			tabControl.Add("tabnav-account", "/settings?page=account", ctx.GetResource("Config", "tabAccount"), page == TabAccount);
			tabControl.Add("tabnav-download", "/settings?page=download", ctx.GetResource("Config", "tabDownload"), page == TabDownload);
			tabControl.Add("tabnav-comments", "/settings?page=chat", ctx.GetResource("Config", "tabChat"), page == TabChat);
			tabControl.Add("tabnav-something", "/settings?page=misc", ctx.GetResource("Config", "tabMisc"), page == TabMisc);
			tabControl.Add("tabnav-application", "/settings?page=proxyserver", ctx.GetResource("Config", "tabProxyserver"), page == TabProxyserver);
			tabControl.Add("tabnav-world", "/settings?page=web", ctx.GetResource("Config", "tabWeb"), page == TabWeb);
			return tabControl;
		}
		
		private WebElement GetLanguages(WebContext ctx, string language)
		{
			// Fixed list of culture codes with localized names, with the stored language
			// preselected.
			WebComboBox combo = new WebComboBox("language");
			combo.SelectedID = language;
			combo.AddEntry("en-US", ctx.GetResource(string.Empty, "en_n"));
			combo.AddEntry("de-DE", ctx.GetResource(string.Empty, "de_n"));
			combo.AddEntry("fr-FR", ctx.GetResource(string.Empty, "fr_n"));
			combo.AddEntry("es-ES", ctx.GetResource(string.Empty, "es_n"));
			combo.AddEntry("it-IT", ctx.GetResource(string.Empty, "it_n"));
			combo.AddEntry("nl-NL", ctx.GetResource(string.Empty, "nl_n"));
			combo.AddEntry("ro-RO", ctx.GetResource(string.Empty, "ro_n"));
			combo.AddEntry("pt-PT", ctx.GetResource(string.Empty, "pt_n"));
			combo.AddEntry("tr-TR", ctx.GetResource(string.Empty, "tr_n"));
			combo.AddEntry("zh-ZH", ctx.GetResource(string.Empty, "zh_n"));
			return combo;
		}
		
		private WebComboBox GetComboProxyTypes(WebContext ctx)
		{
			WebComboBox combo = new WebComboBox("proxytype");
			combo.SelectedID = GetProxyTypeFromEnum(AppConfig.Instance.ProxyConfig.ProxyType);
			combo.AddEntry("proxy_none", ctx.GetResource("Config: Proxy", "proxy_none"));
			combo.AddEntry("proxy4", ctx.GetResource("Config: Proxy", "proxy4"));
			combo.AddEntry("proxy5", ctx.GetResource("Config: Proxy", "proxy5"));
			combo.AddEntry("http", ctx.GetResource("Config: Proxy", "http"));
			return combo;
		}
		
		/// <summary>
		/// Maps proxy types to the combo's entry IDs; GetProxyTypeFromString below does the
		/// reverse, and both fall back to no proxy for anything unknown.
		/// </summary>
		private string GetProxyTypeFromEnum(ProxyType proxyType)
		{
			if (proxyType == ProxyType.NoProxy) return "proxy_none";
			if (proxyType == ProxyType.Socks4) return "proxy4";
			if (proxyType == ProxyType.Socks5) return "proxy5";
			if (proxyType == ProxyType.Http) return "http";
			return "proxy_none";
		}
		
		private ProxyType GetProxyTypeFromString(string proxyType)
		{
			if (proxyType == "proxy_none") return ProxyType.NoProxy;
			if (proxyType == "proxy4") return ProxyType.Socks4;
			if (proxyType == "proxy5") return ProxyType.Socks5;
			if (proxyType == "http") return ProxyType.Http;
			return ProxyType.NoProxy;
		}		
	}
}
