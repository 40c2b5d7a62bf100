Tabs (WebTabControl): Begin, per tab Item/ItemSelected (with icon class TabClass) or
ItemNoIcon/ItemNoIconSelected (TabLink, TabCaption), End.

{{block Begin}}<ul class="tabcontrol">
{{end}}

{{block Item}}<li><a href="{{TabLink}}" class="{{TabClass}}">{{TabCaption}}</a></li>
{{end}}

{{block ItemSelected}}<li class="current"><a href="{{TabLink}}" class="{{TabClass}}">{{TabCaption}}</a></li>
{{end}}

{{block ItemNoIcon}}<li><a href="{{TabLink}}">{{TabCaption}}</a></li>
{{end}}

{{block ItemNoIconSelected}}<li class="current"><a href="{{TabLink}}">{{TabCaption}}</a></li>
{{end}}

{{block End}}</ul>
{{end}}
