Page links (WebPaging): Begin or BeginNoBox, Previous/NoPrevious and Next/NoNext (link),
Item/ItemSelected (link, caption) with Skipped for gaps, End or EndNoBox.

{{block Begin}}<div class="paging box">{{end}}

{{block BeginNoBox}}<div class="paging">{{end}}

{{block Previous}}<a href="{{link}}" class="previous">&laquo;</a> {{end}}

{{block NoPrevious}}<span class="previous">&laquo;</span> {{end}}

{{block Next}}<a href="{{link}}" class="next">&raquo;</a> {{end}}

{{block NoNext}}<span class="next">&raquo;</span> {{end}}

{{block Skipped}}<span class="skipped">&hellip;</span> {{end}}

{{block Item}}<a href="{{link}}">{{caption}}</a> {{end}}

{{block ItemSelected}}<b class="current">{{caption}}</b> {{end}}

{{block End}}</div>
{{end}}

{{block EndNoBox}}</div>
{{end}}
