Navigation of WebPage: Begin, one Item/ItemSelected per entry (Link, Class, Caption), End.

{{block Begin}}<ul class="navigation">
{{end}}

{{block Item}}<li><a href="{{Link}}" class="{{Class}}">{{Caption}}</a></li>
{{end}}

{{block ItemSelected}}<li class="current"><a href="{{Link}}" class="{{Class}}">{{Caption}}</a></li>
{{end}}

{{block End}}</ul>
{{end}}
