/*
 * Immutable value that pairs an admission kind with its receipt and the expected sequence number,
 * all set once through the constructor.
 */
namespace forever.LiveState
{
    public readonly struct Admission
    {
        public Admission(AdmissionKind kind, Receipt receipt, long expectedSequence)
        {
            Kind = kind;
            Receipt = receipt;
            ExpectedSequence = expectedSequence;
        }
        public AdmissionKind Kind { get; }
        public Receipt Receipt { get; }
        public long ExpectedSequence { get; }
    }
}
