/*
 * Chooses text encodings for news articles, either from newsgroup name patterns or from the
 * charset parameter of a Content-Type header. It also re-decodes text that was read one byte per
 * character into a target encoding. The static encodings are resolved once; any the runtime cannot
 * supply falls back to ISO-8859-1, or to Encoding.Default if that fails too.
 */
using NntpApp.util;

namespace NntpApp.nntp
{
	using System;
	using System.Text;
	public class NewsgroupEncoding
	{
	    private static Encoding ISO_8859_1 = GetEncoding("ISO-8859-1", true);
	    private static Encoding ISO_8859_5 = GetEncoding("ISO-8859-5", true);
	    private static Encoding GB2312 = GetEncoding("GB2312", true);
	    private static Encoding Big5 = GetEncoding("BIG5", true);
	    private static Encoding ISO_2022_JP = GetEncoding("ISO-2022-JP", true);
	    private static Encoding EUC_KR = GetEncoding("EUC-KR", true);

	    /// <summary>
	    /// The checks run in order and the first match wins, so a name matching both the Chinese
	    /// and Japanese rules gets GB2312. The Japanese rule tests ".jp" with no trailing dot, so
	    /// any name containing that text matches it.
	    /// </summary>
	    public static Encoding GetEncodingForNewsgroup(string newsgroup) {
            if (StringUtil.IsEmpty(newsgroup))
                return ISO_8859_1;
            // chinese group names
            if (newsgroup.StartsWith("cn.") || newsgroup.Contains(".cn.") 
                || newsgroup.Contains("chinese") || newsgroup.Contains("china"))
                return GB2312;
            // hongkong group names
            if (newsgroup.StartsWith("hk.") || newsgroup.Contains(".hk."))
                return Big5;
            // taiwan group names			
            if (newsgroup.StartsWith("tw.") || newsgroup.Contains(".tw."))
                return Big5;
            // russian group names
            if (newsgroup.StartsWith("ru.") || newsgroup.Contains(".ru."))
                return ISO_8859_5;
            // japan group names	
            if (newsgroup.StartsWith("jp.") || newsgroup.Contains(".jp") || newsgroup.Contains("japan"))
                return ISO_2022_JP;
            // Korean groups are recognised only by the word korea in the name.
            if (newsgroup.Contains("korea")) 
                return EUC_KR;
            return ISO_8859_1;
	    }
	    
	    /// <summary>
	    /// Parses the headers from the start of the article and lowercases the Content-Type.
	    /// 'text/plain; charset="UTF-8"' yields utf-8, and 'charset=koi8-r; format=flowed' yields
	    /// koi8-r. Returns null when there is no charset, when it is an empty quoted value, or when
	    /// GetEncoding rejects the name, which is logged.
	    /// </summary>
	    public static Encoding GetEncodingFromHeader(string[] article) {
	        Encoding result = null;
			try {
			    MailHeader head = new MailHeader();
			    head.Parse(article, 0);
			    string charset = null;
			    string contentType = head.Get("content-type");
			    if (contentType != null) {
			        contentType = contentType.ToLower();
			    	int i = contentType.IndexOf("charset=");
			    	if (i != -1) {
			    	    contentType = contentType.Substring(i + "charset=".Length).Trim();
			    	    if (contentType.StartsWith("\"")) {
			    	        i = contentType.IndexOf("\"", 1);
			    	        if (i >= 2)
			    	            charset = contentType.Substring(1, i-1);
			    	    } else {
			    	        i = contentType.IndexOfAny(new char[] {' ', '\t', '\r', '\n', ';', ','});
			    	        if (i >= 1)
			    	            charset = contentType.Substring(0, i);
			    	        else if (i == -1 && contentType.Length >= 1)
			    	            charset = contentType;
			    	    }
			    	}
			    }
			    if (charset != null)
			        result = Encoding.GetEncoding(charset);
	        } catch (Exception e) {
                AppLog.Log(e);
	        }
	        return result;
	    }
	    
	    public static string ConvertArticleEncoding(string articleText, Encoding targetEncoding) {
	        // The check compares against the cached ISO_8859_1 instance by reference, so only that
	        // object skips conversion.
	        if (articleText == null || targetEncoding == null || targetEncoding == ISO_8859_1)
	            return articleText;
	        
	        // first encode string to 8-bit character stream because the encodings
	        // expect ISO-8859-1 encoded chars when converting
	        int count = articleText.Length;
	        byte[] data = new byte[count];
	        // Each char is cast to a byte, which keeps only its low 8 bits.
	        for (int i = 0; i < count; i++)
	            data[i] = (byte)articleText[i];
	        // Now decode the bytes with the target encoding
	        return targetEncoding.GetString(data, 0, count);
	    }
	    
	    // Convenience method that allows returning null or "Default" encoding when
	    // encoding is not supported instead of throwing an exception
	    private static Encoding GetEncoding(string name, bool useDefault) {
            // With useDefault false, an unknown name returns null; every static field here passes
            // true.
            Encoding e;
	        try {
	            e = Encoding.GetEncoding(name);
	        } catch {
	            if (!useDefault)
	                return null;
	            try {
	                e = Encoding.GetEncoding("ISO-8859-1");
	            } catch {
	                e = Encoding.Default;
	            }
	        }
	        return e;
	    }
	}
}
