Comment list (WebComments): Begin, Comment per comment, End.

{{block Begin}}<div class="comments">
{{end}}

{{block Comment}}<div class="comment">
<div class="comment-head"><b style="color: {{commentColor}}">{{commentUser}}</b> {{commentDate}} {{commentRating}}</div>
<div class="comment-text">{{commentText}}</div>
</div>
{{end}}

{{block End}}</div>
{{end}}
