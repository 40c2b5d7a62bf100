Download wizard view of a file group (ViewFilegroup): Wait while it searches, Empty, or Main
(the found downloads as checkboxes ID; start_download starts the checked ones).

{{block Wait}}<p>Searching for the files of this file group... <a href="?view=wizard">Reload</a></p>
{{end}}

{{block Empty}}<p class="empty">No download was found for this file group.</p>
{{end}}

{{block Main}}<form id="f" name="f" method="post" action="?view=wizard">
{{list}}
<p><input type="submit" name="start_download" value="Start download"></p>
</form>
{{end}}
