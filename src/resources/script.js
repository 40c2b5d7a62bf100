// Functions the pages call (toolbar and tab links of the web views).

// Checkboxes of a form field (f.ID): none, one element or a list.
function boxes(field)
{
	if (!field)
		return [];
	if (field.length === undefined)
		return [field];
	return field;
}

// Checks every box, or clears them all when all are checked already.
function checkAll(field)
{
	var list = boxes(field);
	var all = true;
	for (var i = 0; i < list.length; i++)
		if (!list[i].checked)
			all = false;
	for (var i = 0; i < list.length; i++)
		list[i].checked = !all;
}

// Checks the boxes between the first and the last checked one.
function checkRange(field)
{
	var list = boxes(field);
	var first = -1, last = -1;
	for (var i = 0; i < list.length; i++)
		if (list[i].checked)
		{
			if (first == -1)
				first = i;
			last = i;
		}
	for (var i = first; i != -1 && i <= last; i++)
		list[i].checked = true;
}

// Search page: shows the results of the same query as the given type (filegroup, file, img).
function switchView(type)
{
	var url = "/search?type=" + encodeURIComponent(type);
	var q = document.getElementsByName("q")[0];
	var category = document.getElementsByName("category")[0];
	if (category && category.value)
		url += "&category=" + encodeURIComponent(category.value);
	if (q && q.value)
		url += "&q=" + encodeURIComponent(q.value) + "&search";
	location.href = url;
}
