/*
 * One diagnosis result: its severity and the text shown for it.
 */
namespace NntpApp.nntp.server {
public class ErrorDiagnosisMessage {
     public ErrorType ErrorType;
     public string    Text;
}

}
