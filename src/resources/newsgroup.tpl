One newsgroup or category (ViewNewsgroup): Begin, one of Filegroups / Images / ImagesEmpty /
Files, End.

{{block Begin}}<div class="newsgroup">
{{viewTab}}
{{end}}

{{block Filegroups}}{{linkPage}}
{{table}}
{{linkPage}}
{{end}}

{{block Images}}{{dateLinks}}
{{pageLinks}}
{{images}}
{{pageLinks}}
{{end}}

{{block ImagesEmpty}}<p class="empty">There are no images for this newsgroup.</p>
{{end}}

{{block Files}}{{linkPages}}
<form id="f" name="f" method="post" action="">
{{files}}
<p><button type="submit" name="cmd" value="article.download">Download</button></p>
</form>
{{linkPages}}
{{end}}

{{block End}}</div>
{{end}}
