namespace EVNOVIO.Services
{
    /// <summary>
    /// Outcome of exporting a conversation as a .crf file; IsSigned records whether the export carries a
    /// signature.
    /// </summary>
    public sealed class CrfExportResult
    {
        public bool IsSigned { get; set; }
    }

    /// <summary>
    /// Result of checking a .crf file's signature: status, the key identifier and its timestamp.
    /// </summary>
    internal sealed class CrfSignatureVerificationResult
    {
        public CrfSignatureStatus Status { get; set; }
        public string KeyId { get; set; }
        public long Timestamp { get; set; }
    }

    internal sealed class CrfSignatureData
    {
        public string KeyId { get; set; }
        public string Signature { get; set; }
        public long Timestamp { get; set; }
    }
}
