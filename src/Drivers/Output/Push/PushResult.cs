/*
 * Outcome of one APNs send: success, HTTP status (0 when no response arrived), reason and flags
 * telling the caller to drop the token or retry.
 */
namespace DormeLor.Drivers.Output.Push
{
    // Výsledek jednoho odeslání do APNs.
    public sealed class PushResult
    {
        public bool Ok;
        public int Status;
        public string Reason;
        public bool RemoveToken;
        public bool Retry;
        public string ApnsId;

        public override string ToString()
        {
            if (!Ok) return (Status > 0 ? Status + " " : "") + Reason;
            return "OK";
        }
    }
}
