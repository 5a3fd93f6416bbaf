/*
 * Declares plain enums: rename failures, choices for tampered CRF imports, CRF signature states,
 * tool permission outcomes, update sources and update error kinds.
 */
namespace EVNOVIO.Services
{
    /// <summary>
    /// Unknown is 0, so an unset value reads as Unknown.
    /// </summary>
    public enum RenameSessionError
    {
        Unknown,
        InvalidTitle,
        NotFound,
        Unauthorized,
    }

    public enum CrfTamperedImportAction
    {
        Cancel,
        ImportAsThirdParty,
        ImportAsUntrusted,
    }

    public enum CrfSignatureStatus
    {
        Unsigned,
        Verified,
        Tampered,
        Unavailable,
    }

    public enum ToolPermissionDecision
    {
        Denied,
        Ignored,
        TimedOut,
        AllowedOnce,
        AllowedAlways,
    }

    public enum UpdateSource
    {
        GitHub,
        OneDrive,
    }

    public enum UpdateServiceErrorKind
    {
        Timeout,
        Network,
        Http,
        InvalidResponse,
        Download,
    }
}
