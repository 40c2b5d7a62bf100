Newsgroups page (ViewNewsgroups): categories, the newsgroups of the category, and the view.

{{block Main}}<div class="columns">
<div class="column-left">
<ul class="list">
{{categories}}
</ul>
{{newsgroupList}}
</div>
<div class="column-main">
{{newsgroupView}}
</div>
</div>
{{end}}

{{block NewsgroupList}}<ul class="list">
{{newsgroups}}
</ul>
{{end}}

{{block Browser}}<iframe class="browser" src="{{link}}" width="100%" height="600" frameborder="0"></iframe>
{{end}}
