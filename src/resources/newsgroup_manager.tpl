Category editor (ViewNewsgroupManager). Commands (cmd): new_category, delete_category, save,
cancel. Fields: categoryName, filter, search, lastFilter and lastSearch (the filter of the list
shown, for save), ID (checked newsgroups).

{{block Main}}<div class="columns">
<div class="column-left">
<ul class="list">
{{categories}}
</ul>
<form id="categorycmd" name="categorycmd" method="post" action="">
<button type="submit" name="cmd" value="new_category">New category</button>
{{buttonDelete}}
</form>
</div>
<div class="column-main">
{{contentBoxBegin}}
{{viewNewsgroup}}
{{contentBoxEnd}}
</div>
</div>
{{end}}

{{block ViewNewsgroup}}<form id="f" name="f" method="post" action="">
<input type="hidden" name="lastFilter" value="{{lastFilter}}">
<input type="hidden" name="lastSearch" value="{{lastSearch}}">
<p><label for="categoryName">Name</label> <input type="text" name="categoryName" id="categoryName" value="{{categoryName}}"></p>
<p>{{filters}} <input type="text" name="search" value="{{search}}"> <button type="submit" name="show" value="1">Show</button></p>
{{newsgroups}}
<p><button type="submit" name="cmd" value="save">Save</button> <button type="submit" name="cmd" value="cancel">Cancel</button></p>
</form>
{{end}}

{{block ButtonDelete}}<button type="submit" name="cmd" value="delete_category" onclick="return confirm('Delete this category?')">Delete category</button>
{{end}}

{{block ButtonDeleteDisabled}}<button type="button" disabled>Delete category</button>
{{end}}
