using System.Collections.Generic;
using System.Text;
using NntpApp.util;
using NntpApp.util.httpd;

namespace NntpApp.web
{
	/// <summary>
	/// State of one request: its parameters, the template variables and the page output. Output
	/// is buffered until Flush, so a redirect or an error can still drop what was written.
	/// </summary>
	public class WebContext
	{
		public HttpRequest Request;
		public HttpResponse Response;
		/// <summary>
		/// Base URL of the current list, which paging links extend with "&amp;page=N".
		/// </summary>
		public string Params;

		private Dictionary<string, WebElement> variables = new Dictionary<string, WebElement>();
		private StringBuilder output = new StringBuilder();

		//--- Parameters ---

		/// <summary>
		/// Null when the request has no such parameter; a bare "?name" gives the empty string.
		/// </summary>
		public string GetParam(string name)
		{
			return Request.Params.Get(name);
		}

		public string GetParam(string name, string def)
		{
			string value = GetParam(name);
			return value == null ? def : value;
		}

		public int GetParamInt(string name, int def)
		{
			return StringUtil.ToInt(GetParam(name), def);
		}

		/// <summary>
		/// Repeated parameters arrive joined with ',' (QueryStringParser), so the value is split
		/// there; an absent parameter gives an empty array.
		/// </summary>
		public string[] GetParamList(string name)
		{
			string value = GetParam(name);
			if (StringUtil.IsEmpty(value))
				return new string[0];
			return value.Split(',');
		}

		/// <summary>
		/// The list values that are numbers; others are left out.
		/// </summary>
		public List<long> GetParamLongList(string name)
		{
			List<long> list = new List<long>();
			foreach (string value in GetParamList(name)) {
				long l;
				if (StringUtil.GetLong(value.Trim(), out l))
					list.Add(l);
			}
			return list;
		}

		public bool IsParam(string name)
		{
			return GetParam(name) != null;
		}

		//--- Templates and texts ---

		public Template GetTemplate(string name)
		{
			return WebUtil.GetTemplate(name, WebTheme.Current.Name);
		}

		public string GetResource(string section, string key)
		{
			return XResource.Section(section).Get(key);
		}

		public string GetResource(string section, string key, string def)
		{
			return XResource.Section(section).Get(key, def);
		}

		//--- Variables ---

		/// <summary>
		/// The value prints HTML-escaped; null unsets the variable.
		/// </summary>
		public void Set(string name, string value)
		{
			Set(name, value == null ? null : new TemplateElementTextEsc(value));
		}

		public void Set(string name, long value)
		{
			Set(name, new TemplateElementText(value.ToString()));
		}

		/// <summary>
		/// The element prints where the variable is used, each time, with the variables of that
		/// moment.
		/// </summary>
		public void Set(string name, WebElement value)
		{
			variables[name] = value;
		}

		/// <summary>
		/// The value prints as it is, so it may hold HTML.
		/// </summary>
		public void SetNoEsc(string name, string value)
		{
			Set(name, value == null ? null : new TemplateElementText(value));
		}

		/// <summary>
		/// Null for a variable that was never set.
		/// </summary>
		internal WebElement GetVariable(string name)
		{
			WebElement value;
			variables.TryGetValue(name, out value);
			return value;
		}

		//--- Output ---

		public void Write(string s)
		{
			output.Append(s);
		}

		/// <summary>
		/// Sends what was written so far; with nothing written the response is left untouched.
		/// </summary>
		public void Flush()
		{
			if (output.Length == 0)
				return;
			Response.Writer.Write(output.ToString());
			Response.Writer.Flush();
			output.Length = 0;
		}

		public void ClearOutput()
		{
			output.Length = 0;
		}
	}
}
