Settings (ViewSettings): Begin, the block of the tab (each a form posting "save" to its page),
End. errorInfo (Error block) and savedInfo (SavedInfo block) show the outcome.

{{block Begin}}{{contentBoxBegin}}
{{tabs}}
{{errorInfo}}
{{savedInfo}}
{{end}}

{{block End}}{{contentBoxEnd}}{{end}}

{{block Error}}<p class="error">{{errorMsg}}</p>
{{end}}

{{block SavedInfo}}<p class="info">The settings have been saved.</p>
{{end}}

{{block Account}}<form id="settings" name="settings" method="post" action="/settings?page=account">
<h3>{{labelAccount}}</h3>
<table class="form">
<tr><td><label for="username">User name</label></td><td><input type="text" name="username" id="username" value="{{username}}"></td></tr>
<tr><td><label for="password">Password</label></td><td><input type="password" name="password" id="password" value="{{password}}"></td></tr>
<tr><td><label for="language">Language</label></td><td>{{languages}} {{infoRestart}}</td></tr>
</table>
<p><input type="submit" name="save" value="Save"></p>
</form>
{{end}}

{{block Download}}<form id="settings" name="settings" method="post" action="/settings?page=download">
<table class="form">
<tr><td><label for="folder">Download folder</label></td><td><input type="text" name="folder" id="folder" value="{{folder}}" size="50"></td></tr>
<tr><td></td><td>{{checkBoxDownloadNewsgroup}}</td></tr>
<tr><td></td><td>{{checkBoxDownloadFilegroup}}</td></tr>
<tr><td></td><td>{{checkBoxEnableSSL}}</td></tr>
<tr><td></td><td>{{checkBoxLimitSpeed}} <input type="text" name="speedLimitValue" value="{{speedLimitValue}}" size="6"> {{speedLimitUnit}}</td></tr>
<tr><td><label for="connections">Connections</label></td><td>{{comboConnections}}</td></tr>
</table>
<p><input type="submit" name="save" value="Save"></p>
</form>
{{end}}

{{block Chat}}<form id="settings" name="settings" method="post" action="/settings?page=chat">
<table class="form">
<tr><td><label for="nickname">Nickname</label></td><td><input type="text" name="nickname" id="nickname" value="{{nickname}}" maxlength="{{nicknameLen}}"></td></tr>
<tr><td></td><td>{{checkBoxRegister}}</td></tr>
</table>
<p><input type="submit" name="save" value="Save"></p>
</form>
{{end}}

{{block Misc}}<form id="settings" name="settings" method="post" action="/settings?page=misc">
<table class="form">
<tr><td><label for="thumbsPerPage">Thumbnails per page</label></td><td><input type="text" name="thumbsPerPage" id="thumbsPerPage" value="{{thumbsPerPage}}" size="4"></td></tr>
<tr><td></td><td>{{checkBoxRecycleBin}}</td></tr>
<tr><td></td><td>{{checkBoxFilterErotic}}</td></tr>
<tr><td></td><td>{{checkBoxDLWizardUnrar}}</td></tr>
<tr><td></td><td>{{checkBoxFlatrateOptional}}</td></tr>
</table>
<p><input type="submit" name="save" value="Save"></p>
</form>
{{end}}

{{block Proxyserver}}<form id="settings" name="settings" method="post" action="/settings?page=proxyserver">
<table class="form">
<tr><td><label for="proxytype">Proxy type</label></td><td>{{proxyserverType}}</td></tr>
<tr><td><label for="server">Server</label></td><td><input type="text" name="server" id="server" value="{{server}}"></td></tr>
<tr><td><label for="port">Port</label></td><td><input type="text" name="port" id="port" value="{{port}}" size="6"></td></tr>
<tr><td><label for="username">User name</label></td><td><input type="text" name="username" id="username" value="{{username}}"></td></tr>
<tr><td><label for="password">Password</label></td><td><input type="password" name="password" id="password" value="{{password}}"></td></tr>
</table>
<p><input type="submit" name="save" value="Save"></p>
</form>
{{end}}

{{block Web}}<form id="settings" name="settings" method="post" action="/settings?page=web">
<table class="form">
<tr><td></td><td>{{enableServer}}</td></tr>
<tr><td><label for="port">Port</label></td><td><input type="text" name="port" id="port" value="{{port}}" size="6"></td></tr>
<tr><td></td><td>{{networkAccess}}</td></tr>
<tr><td><label for="theme">Theme</label></td><td>{{themeCombo}}</td></tr>
</table>
<p><input type="submit" name="save" value="Save"></p>
</form>
{{end}}
