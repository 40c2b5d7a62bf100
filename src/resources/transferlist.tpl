Transfer list (ViewTransferList). The toolbar buttons submit form f with cmd and the checked IDs.

{{block Main}}<form id="f" name="f" method="post" action="/transferlist">
{{list}}
</form>
{{end}}
