Search page (ViewSearch). Fields: q, type (hidden, id "type", switched by the searchType tabs
through switchView), category, search (present = run the search). Result lists with
checkboxes sit in form f, which the article toolbar submits.

{{block Main}}{{contentBoxBegin}}
<form id="searchform" name="searchform" method="get" action="/search">
<input type="hidden" name="type" id="type" value="{{type}}">
<input type="hidden" name="search" value="">
{{searchType}}
<p><input type="text" name="q" value="{{search}}" size="50"> {{category}} <input type="submit" value="Search"></p>
</form>
<form id="f" name="f" method="post" action="">
{{results}}
</form>
{{contentBoxEnd}}{{end}}

{{block Image Search}}{{contentBoxBegin}}
<form id="searchform" name="searchform" method="get" action="/search">
<input type="hidden" name="type" id="type" value="{{type}}">
<input type="hidden" name="search" value="">
{{searchType}}
<p><input type="text" name="q" value="{{search}}" size="50"> <input type="submit" value="Search"></p>
</form>
{{results}}
{{contentBoxEnd}}{{end}}

{{block Image Search Results}}{{paging}}
{{thumbnails}}
{{paging}}
{{end}}

{{block No Results}}<div class="noresults">
<p>{{no_results1}}</p>
<p>{{no_results2}}</p>
<p>{{no_results3}}</p>
</div>
{{end}}
