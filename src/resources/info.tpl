Start view of the newsgroups page (ViewInfo): search form (q, category, do_search) and status.

{{block Main}}{{contentBoxBegin}}
<h2>{{appName}} {{version}}</h2>
<form id="infosearch" name="infosearch" method="get" action="/newsgroups">
<input type="text" name="q" size="40"> {{category}}
<input type="submit" name="do_search" value="Search">
</form>
<table class="info">
<tr><th>Account</th><td>{{accountStatus}}</td></tr>
<tr><th>Received</th><td>{{sizeReceived}}</td></tr>
<tr><th>Progress (%)</th><td>{{progress}}</td></tr>
<tr><th>Left to download</th><td>{{sizeLeft}}</td></tr>
<tr><th>Speed</th><td>{{speed}}</td></tr>
<tr><th>Time left</th><td>{{timeLeft}}</td></tr>
</table>
{{contentBoxEnd}}{{end}}
