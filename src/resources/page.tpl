Page frame (WebPage). Variables: htmlTag, WindowTitle, rssLink (ImageRssServlet.SetRSSLink),
Navigation, PageTitle, Toolbar. ContentBox* are set as contentBoxBegin/End/Filler by
WebPage.InitContentBox for the content templates.

{{block Header}}<!DOCTYPE html>
{{htmlTag}}
<head>
<meta charset="utf-8">
<title>{{WindowTitle}}</title>
<link rel="stylesheet" type="text/css" href="/res/{{theme}}/style.css">
<script type="text/javascript" src="/res/{{theme}}/script.js"></script>
{{rssLink}}
</head>
<body>
<div id="navigation">
{{Navigation}}
</div>
<div id="page">
<div id="header">
<h1>{{PageTitle}}</h1>
{{Toolbar}}
</div>
<div id="content">
{{end}}

{{block Footer}}
</div>
</div>
</body>
</html>
{{end}}

{{block ContentBoxBegin}}<div class="contentbox">
{{end}}

{{block ContentBoxEnd}}</div>
{{end}}

{{block ContentBoxFiller}}<div class="contentbox-filler"></div>
{{end}}
