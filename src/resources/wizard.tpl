Download wizard tasks (ViewWizard). The toolbar buttons submit form f with cmd and the checked IDs.

{{block Main}}<form id="f" name="f" method="post" action="/wizard">
{{list}}
</form>
{{end}}
