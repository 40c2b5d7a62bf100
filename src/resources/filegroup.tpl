File group page (ViewFilegroup): Begin, the block of the view (Files, Info, Images, Comments,
or filegroup_wizard's), End. The comment form posts cmd=send_comment, rating (+ o -),
imageQuality, audioQuality (1-5) and comment.

{{block Begin}}{{contentBoxBegin}}
{{filegroupInfo}}
{{switchViewTab}}
{{end}}

{{block FilegroupInfo}}<div class="filegroup-info"><a href="/newsgroup/{{newsgroup}}">{{newsgroup}}</a> &middot; {{sizeInfo}} {{rating}}</div>
{{end}}

{{block Files}}<form id="f" name="f" method="post" action="">
{{files}}
</form>
{{end}}

{{block Info}}<pre class="nfo">{{infoText}}</pre>
{{end}}

{{block Images}}{{linkPages}}
{{thumbnails}}
{{linkPages}}
{{end}}

{{block Comments}}{{viewRating}}
{{comments}}
<div class="commentinfo">{{commentInfo}}</div>
{{newComment}}
{{end}}

{{block Rating}}<div class="rating">{{viewRatingMain}} {{viewRatingAudio}} {{viewRatingImage}}</div>
{{end}}

{{block RatingText}}<span class="rating-main">Rating: {{ratingMain}} / 5</span>{{end}}

{{block RatingAudio}}<span class="rating-audio">Audio: {{ratingAudio}} / 5</span>{{end}}

{{block RatingImage}}<span class="rating-image">Image: {{ratingImage}} / 5</span>{{end}}

{{block Configure Nickname}}<p>To write comments, choose a nickname under <a href="/settings?page=chat">Settings</a>.</p>
{{end}}

{{block New Comment}}<form id="comment" name="comment" method="post" action="?view=comments">
<input type="hidden" name="cmd" value="send_comment">
<p>Rating:
<label><input type="radio" name="rating" value="+"> good</label>
<label><input type="radio" name="rating" value="o"> average</label>
<label><input type="radio" name="rating" value="-"> bad</label>
</p>
{{newCommentRatingImage}}
{{newCommentRatingAudio}}
<p><textarea name="comment" rows="5" cols="60"></textarea></p>
<p><input type="submit" value="Send"></p>
</form>
{{end}}

{{block NewCommentRatingImage}}<p><label for="imageQuality">Image quality</label>
<select name="imageQuality" id="imageQuality"><option value="">-</option><option>1</option><option>2</option><option>3</option><option>4</option><option>5</option></select></p>
{{end}}

{{block NewCommentRatingAudio}}<p><label for="audioQuality">Audio quality</label>
<select name="audioQuality" id="audioQuality"><option value="">-</option><option>1</option><option>2</option><option>3</option><option>4</option><option>5</option></select></p>
{{end}}

{{block End}}{{contentBoxEnd}}{{end}}
