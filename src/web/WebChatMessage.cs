/*
 * Turns a plain chat message into HTML in four nested passes: links, then @nicknames, then
 * smileys, then escaped plain text. Each pass cuts its input at the first match, sends the text
 * before the match to the next pass, emits markup for the match and then continues with the rest.
 * The three public collections control the output: usernameToColor sets which nicknames are
 * recognised and how they are coloured, linkToFilegroup gives titles and icons for links, and
 * disabledLinks are printed as plain text.
 */
using System;
using System.Text;
using NntpApp.nntp;
using NntpApp.nntp.chat;
using NntpApp.util;

namespace NntpApp.web {
    public class WebChatMessage {
        
        /// <summary>
        /// The keys are the only nicknames FindNickname can match, and each value is a color index
        /// passed to WebNntpUtil.GetColor.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> usernameToColor = new System.Collections.Generic.Dictionary<string, int>();
        public System.Collections.Generic.Dictionary<string, Filegroup> linkToFilegroup = new System.Collections.Generic.Dictionary<string, Filegroup>();
        public Set<string> disabledLinks = new Set<string>();

        public WebChatMessage() {}

        public string Format(string msg) {
            // A null message yields an empty string.
            if (msg == null) return string.Empty;
            StringBuilder buf = new StringBuilder();
            FormatA(buf, msg);
            return buf.ToString();
        }

        private void FormatA(StringBuilder buf, string txt) {
            while(txt.Length>0) {
                int off, len;
                // FindLink returns the web form of the first link and sets its offset and length
                // in txt. For "see X now" with a link at offset 4 and length 1, "see " goes to
                // FormatB, X to AddLink, and the loop continues with " now".
                string link = FindLinkUtil.FindLink(txt, out off, out len);
                if (link==null) {
                    FormatB(buf, txt);
                    break;
                } else {
                    string origLink = txt.Substring(off, len);
                    FormatB(buf, txt.Substring(0, off));
                    AddLink(buf, origLink, link);
                    txt = txt.Substring(off+len);
                }
            }
        }
        /// <summary>
        /// Title precedence is: a disabled link is printed as escaped text only; otherwise a mapped
        /// filegroup's title and icon are used, then a search link's query text with the search
        /// icon, and finally the original link text.
        /// </summary>
        private void AddLink(StringBuilder buf, string origLink, string webLink) {
            string title = origLink;
            string icon = null;

            if (disabledLinks!=null && disabledLinks.Contains(origLink)) {
                buf.Append(util.HttpUtil.Escape(origLink));
                return;
            }

            if (icon==null && linkToFilegroup.ContainsKey(origLink)) {
                Filegroup fg = linkToFilegroup[origLink];
                if (fg!=null) {
                    title = fg.Title;
                    icon = WebNntpUtil.GetFilegroupIcon(fg);
                }
            }
            
            if (icon==null) {
                nntp.Link l = LinkFactory.Instance.ParseLink(origLink);
                if (l!=null && l.IsSearch) {
                    title = l.SearchQuery.SearchText;
                    icon = "search2.png";
                }
            }

            // The anchor is padded with a space on each side.
            buf.Append(" <a href=\""+util.HttpUtil.Escape(webLink)+"\">");
            if (icon!=null) buf.Append("<img src=\"/res/"+WebTheme.Current.ID+"/" + icon + "\" border=0> ");
            buf.Append(util.HttpUtil.Escape(title));
            buf.Append("</a> ");
        }
        

        private void FormatB(StringBuilder buf, string txt) {
            while(txt.Length>0) {
                int off,len;
                string nick = FindNickname(txt, out off, out len);
                if (nick!=null) {
                    this.FormatC(buf, txt.Substring(0, off));
                    // The nickname comes from this dictionary's keys, so the lookup always finds a
                    // value.
                    int color = usernameToColor[nick];
                    buf.Append("<font color=\""+WebNntpUtil.GetColor(color)+"\">@"+util.HttpUtil.Escape(nick)+"</font>");
                    txt = txt.Substring(off+len);
                } else {
                    this.FormatC(buf, txt);
                    break;
                }
            }
        }
        private void FormatC(StringBuilder buf, string txt) {
            while(txt.Length>0) {
                int off,len;
                string img = WebSmiley.Instance.FindSmiley(txt, out off, out len);
                if (img!=null) {
                    this.FormatD(buf, txt.Substring(0, off));
                    // The matched smiley text is passed along with the image name.
                    buf.Append(WebUtil.Image(img, txt.Substring(off, len)));
                    txt = txt.Substring(off+len);
                } else {
                    this.FormatD(buf, txt);
                    break;
                }
            }
        }
        private void FormatD(StringBuilder buf, string txt) {
            if (txt.Length==0) return;
            buf.Append(util.HttpUtil.Escape(txt));
        }


        private string FindNickname(string txt, out int off, out int len) {
            off = 0;
            len = 0;
            for(int i=0; i<txt.Length; i++) {
                if (txt[i]=='@') {
                    string txt2 = txt.Substring(i+1);
                    string nick = null;
                    foreach (string nick2 in usernameToColor.Keys) {
                        if (txt2.StartsWith(nick2)) {
                            if (nick==null || nick2.Length>nick.Length) nick=nick2;
                        }
                    }
                    if (nick!=null) {
                        off = i;
                        len = 1+nick.Length;
                        return nick;
                    }
                }
            }
            return null;
        }
    }
}
