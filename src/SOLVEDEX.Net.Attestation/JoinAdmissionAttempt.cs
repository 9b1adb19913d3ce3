namespace SOLVEDEX.Net.Attestation {
    /// <summary>
    /// One ticket's admission on one connection: reserved by TryBegin, challenged with <see cref="Nonce"/>, then
    /// settled by TryComplete (proof consumed) or released.
    /// </summary>
    public sealed class JoinAdmissionAttempt {
        /// <summary>
        /// Arrays are kept by reference, so later changes to the caller's buffers show through
        /// ClientSpki and Nonce.
        /// </summary>
        public JoinAdmissionAttempt(JoinTicketClaims claims, string ticket, byte[] clientSpki, byte[] nonce, double deadline) {
            Claims = claims; Ticket = ticket; ClientSpki = clientSpki; Nonce = nonce; DeadlineSeconds = deadline;
        }
        public JoinTicketClaims Claims { get; } public string Ticket { get; }
        public string AccountId { get { return Claims.AccountId; } } public string TicketId { get { return Claims.TicketId; } }
        public string DisplayName { get { return Claims.DisplayName; } }
        public string DisplayNameDisposition { get { return Claims.DisplayNameDisposition; } }
        public byte[] ClientSpki { get; } public byte[] Nonce { get; } public double DeadlineSeconds { get; }
        public bool Released { get; internal set; } public bool ProofConsumed { get; internal set; }
        public bool AccountClaimed { get; internal set; } public int HelloReplayCount { get; internal set; }
        /// <summary>The challenge is out and the proof is not settled yet.</summary>
        public bool IsInProgress { get { return !Released && !ProofConsumed; } }
    }
    public static class JoinAdmissionReasonCode {
        /// <summary>Stable kebab-case token of a reason ("TicketExpired" gives "ticket-expired").</summary>
        public static string Describe(JoinAdmissionReason reason) {
            string name = reason.ToString();
            // Checked after ToString so the fallback can carry the raw value; an undefined value
            // such as 42 gives "unknown-42".
            if (!System.Enum.IsDefined(typeof(JoinAdmissionReason), reason)) return "unknown-" + name;
            var token = new System.Text.StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++) {
                // Every capital after the first gets a dash, so adjacent capitals split apart
                // ("ABCode" gives "a-b-code"); digits never get one.
                if (char.IsUpper(name[i]) && i > 0) token.Append('-');
                token.Append(char.ToLowerInvariant(name[i]));
            }
            return token.ToString();
        }
    }
}
