Login page (ViewLogin). Fields: username, password, r (page to go to afterwards).
info holds the Failed block after a wrong login.

{{block Main}}{{contentBoxBegin}}
<form id="login" name="login" method="post" action="/login">
<input type="hidden" name="r" value="{{r}}">
{{info}}
<table class="form">
<tr><td><label for="username">User name</label></td><td><input type="text" name="username" id="username" autofocus></td></tr>
<tr><td><label for="password">Password</label></td><td><input type="password" name="password" id="password"></td></tr>
<tr><td></td><td><input type="submit" value="Login"></td></tr>
</table>
</form>
{{contentBoxEnd}}{{end}}

{{block Failed}}<p class="error">The user name or the password is wrong.</p>
{{end}}
