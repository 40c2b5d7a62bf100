Files page (ViewFiles).

{{block Main}}<div class="contentbox">
<p>Downloaded files are saved in the download folder, which is set under
<a href="/settings?page=download">Settings</a>. The <a href="/transferlist">transfer list</a>
shows the downloads in progress.</p>
</div>
{{end}}
