Inline views of ViewServlet: Image (link), NFO (nfo), Verify (files), Article (from, subject,
date, text).

{{block Image}}{{contentBoxBegin}}
<p><a href="{{link}}"><img src="{{link}}" border="0"></a></p>
{{contentBoxEnd}}{{end}}

{{block NFO}}{{contentBoxBegin}}
<pre class="nfo">{{nfo}}</pre>
{{contentBoxEnd}}{{end}}

{{block Verify}}{{contentBoxBegin}}
{{files}}
{{contentBoxEnd}}{{end}}

{{block Article}}{{contentBoxBegin}}
<table class="article-header">
<tr><th>From</th><td>{{from}}</td></tr>
<tr><th>Subject</th><td>{{subject}}</td></tr>
<tr><th>Date</th><td>{{date}}</td></tr>
</table>
<pre class="article">{{text}}</pre>
{{contentBoxEnd}}{{end}}
