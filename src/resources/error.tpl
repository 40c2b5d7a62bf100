Error page (ZalraDorServlet.ShowError): error = message, full = the whole exception.

{{block Main}}{{contentBoxBegin}}
<h2 class="error">{{error}}</h2>
<details>
<summary>Details</summary>
<pre class="error">{{full}}</pre>
</details>
{{contentBoxEnd}}{{end}}
