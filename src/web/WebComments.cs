/*
 * Renders a list of comments through the "comments" template, sharing one WebChatMessage formatter
 * across all of them.
 */
using System;
using System.Collections.Generic;

using NntpApp.nntp;
using NntpApp.nntp.server;

using NntpApp.util;

namespace NntpApp.web
{
  public class WebComments : WebElement
  {
    //--- Members ---
    private List<Comment> comments;

    //--- Constructors ---
    public WebComments(List<Comment> comments)
    {
      this.comments = comments;
    }

    //--- Methods ---
    public override void Print(WebContext ctx)
    {
      Template template = ctx.GetTemplate("comments");
      template.Get("Begin").Print(ctx);

      WebElement tComment = template.Get("Comment");
      WebChatMessage wcm = new WebChatMessage();
      // All author colors are registered before any text is formatted, so every comment's text is
      // formatted with the full set of authors.
      foreach (Comment c in comments)
      {
        if (StringUtil.IsNotEmpty(c.Author)) wcm.usernameToColor[c.Author] = c.UserColor;
      }
      foreach (Comment c in comments)
      {
        // Filegroup links and disabled links accumulate instead, so each comment is formatted with
        // its own and those of the comments before it.
        if (c.Filegroups != null)
        {
          foreach (String key in c.Filegroups.Keys) wcm.linkToFilegroup[key] = c.Filegroups[key];
        }
        if (c.SpamLinks != null)
        {
          foreach (string key in c.SpamLinks) wcm.disabledLinks.Add(key);
        }
        // The same context keys are overwritten for each comment just before tComment prints.
        ctx.Set("commentColor", WebNntpUtil.GetColor(c.UserColor));
        ctx.Set("commentUser", c.Author);
        ctx.SetNoEsc("commentDate", WebNntpUtil.FormatDate(c.Created));
        ctx.SetNoEsc("commentRating", WebNntpUtil.FormatRating(c.Rating));
        ctx.SetNoEsc("commentText", wcm.Format(c.Text));

        tComment.Print(ctx);
      }

      template.Get("End").Print(ctx);
    }
  }
}
