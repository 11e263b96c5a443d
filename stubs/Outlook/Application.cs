// Plain stand-in for Microsoft.Office.Interop.Outlook.Application, which no registry serves. The
// engine only hands Application.Session.MAPIOBJECT of a running Outlook to an RDOSession; Outlook
// cannot run here and Mono cannot activate COM, so there is no session (Session is null).
namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        public _NameSpace Session { get; }
    }

    public interface _NameSpace
    {
        object MAPIOBJECT { get; }
    }
}
