/*
 * Reads four environment variables once and turns them into an immutable settings object in one of
 * three states. Load does all the checking: apart from a null reader, any exception inside it
 * becomes an Invalid result rather than escaping. InitializeCurrentProcess stores the result in a
 * static slot, and Current reads that slot under the same lock. Until InitializeCurrentProcess
 * runs, Current is an Inert instance with no secret and no keys. Callers get a copy of the secret
 * and look up join keys by kid, so the stored secret array and the key dictionary are never handed
 * out.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation {
    /// <summary>
    /// The hosted match's attestation settings, captured once from the process environment: Inert when none is set,
    /// Armed when the match id, the secret and the join keys are valid, Invalid (the server refuses to start) when one
    /// is missing or malformed. The online endpoint is optional: https, or plain http on a loopback host.
    /// </summary>
    public sealed class HostedAttestationEnvironment {
        public const string HostedMatchIdName = "SOLVEDEX_HOSTED_MATCH_ID";
        public const string AttestationSecretName = "SOLVEDEX_ATTESTATION_SECRET";
        /// <summary>"kid:base64(DER SubjectPublicKeyInfo)", several separated by ','.</summary>
        public const string JoinKeysName = "SOLVEDEX_JOIN_KEYS";
        public const string OnlineEndpointName = "SOLVEDEX_ONLINE_ENDPOINT";
        /// <summary>
        /// Upper bound, in characters, on the secret, the join key list and the endpoint; a longer
        /// value makes Load return Invalid.
        /// </summary>
        private const int MaximumValueLength = 8192;
        /// <summary>
        /// A kid is 1 to 64 characters: an ASCII letter or digit first, then up to 63 letters,
        /// digits, '.', '_' or '-'. The \z anchor stops a trailing newline from matching.
        /// </summary>
        private static readonly Regex KidPattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z", RegexOptions.CultureInvariant);
        private static readonly object CurrentGate = new object();
        /// <summary>
        /// Stays Inert until InitializeCurrentProcess replaces it.
        /// </summary>
        private static HostedAttestationEnvironment current = new HostedAttestationEnvironment(HostedAttestationArmamentState.Inert, null);
        private readonly byte[] secretUtf8;
        private readonly Dictionary<string, RSAParameters> joinKeys;
        private HostedAttestationEnvironment(HostedAttestationArmamentState state, string failureReason,
                                             string matchId = null, byte[] secretUtf8 = null, Uri endpoint = null,
                                             Dictionary<string, RSAParameters> joinKeys = null) {
            State = state; FailureReason = failureReason; HostedMatchId = matchId; OnlineEndpoint = endpoint;
            // A null secret or null keys become empty ones, so Inert and Invalid instances give an
            // empty array from CopyAttestationSecretUtf8 and false from TryGetJoinKey.
            this.secretUtf8 = secretUtf8 ?? new byte[0]; this.joinKeys = joinKeys ?? new Dictionary<string, RSAParameters>();
        }
        public HostedAttestationArmamentState State { get; }
        public bool IsArmed { get { return State == HostedAttestationArmamentState.Armed; } }
        public string FailureReason { get; }
        public string HostedMatchId { get; }
        public Uri OnlineEndpoint { get; }
        /// <summary>
        /// Returns a clone, so a caller that clears or edits its copy leaves the stored secret
        /// unchanged.
        /// </summary>
        public byte[] CopyAttestationSecretUtf8() { return (byte[])secretUtf8.Clone(); }
        public bool TryGetJoinKey(string kid, out RSAParameters key) {
            key = default(RSAParameters);
            // A null kid returns false and never reaches the dictionary. Keys built by Load
            // compare ordinally, so case matters.
            return kid != null && joinKeys.TryGetValue(kid, out key);
        }
        public static HostedAttestationEnvironment Current { get { lock (CurrentGate) return current; } }
        public static HostedAttestationEnvironment InitializeCurrentProcess() {
            // Reading the environment and validating it both run outside the lock; only the swap
            // of the static reference is guarded.
            HostedAttestationEnvironment captured = Load(Environment.GetEnvironmentVariable);
            lock (CurrentGate) { current = captured; return current; }
        }
        public static HostedAttestationEnvironment Load(Func<string, string> readEnvironment) {
            if (readEnvironment == null) throw new ArgumentNullException(nameof(readEnvironment));
            try {
                string matchId = readEnvironment(HostedMatchIdName), secret = readEnvironment(AttestationSecretName);
                string keys = readEnvironment(JoinKeysName), endpoint = readEnvironment(OnlineEndpointName);
                // All four empty or missing means Inert. An endpoint set on its own is enough to
                // leave Inert, and it then fails as partial.
                if (string.IsNullOrEmpty(matchId) && string.IsNullOrEmpty(secret) && string.IsNullOrEmpty(keys) && string.IsNullOrEmpty(endpoint))
                    return new HostedAttestationEnvironment(HostedAttestationArmamentState.Inert, null);
                // The endpoint is optional, but once any of the four is set, the other three must
                // all be present.
                if (string.IsNullOrEmpty(matchId) || string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(keys))
                    return Invalid("hosted-attestation-environment-partial");
                if (!MatchSeatEventCanonicalizer.IsHostedMatchId(matchId)) return Invalid("hosted-match-id-invalid");
                if (secret.Length > MaximumValueLength) return Invalid("attestation-secret-invalid");
                if (keys.Length > MaximumValueLength) return Invalid("join-keys-invalid");
                var joinKeys = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
                // Each comma-separated entry is split at its first colon into a kid and a base64
                // key, so "k1:<base64>,k2:<base64>" gives two keys. An empty entry, such as one
                // left by a trailing comma, has no colon, gets an empty kid and fails the kid
                // pattern.
                foreach (string entry in keys.Split(',')) {
                    int colon = entry.IndexOf(':');
                    string kid = colon < 0 ? string.Empty : entry.Substring(0, colon);
                    RSAParameters key;
                    // The checks run in order: kid shape, duplicate kid, then canonical SPKI
                    // decoding. Malformed base64 throws FormatException, which the outer catch
                    // reports as unreadable rather than join-keys-invalid.
                    if (!KidPattern.IsMatch(kid) || joinKeys.ContainsKey(kid) ||
                        !RsaSubjectPublicKeyInfo.TryDecodeCanonical(Convert.FromBase64String(entry.Substring(colon + 1)), out key))
                        return Invalid("join-keys-invalid");
                    joinKeys.Add(kid, key);
                }
                Uri online = null;
                if (!string.IsNullOrEmpty(endpoint) && (endpoint.Length > MaximumValueLength ||
                    !Uri.TryCreate(endpoint, UriKind.Absolute, out online) || online.UserInfo.Length != 0 || online.Query.Length != 0 ||
                    online.Fragment.Length != 0 || !(online.Scheme == Uri.UriSchemeHttps || (online.Scheme == Uri.UriSchemeHttp && online.IsLoopback))))
                    return Invalid("online-endpoint-invalid");
                // The strict UTF-8 encoder throws on a lone surrogate in the secret; that
                // exception also lands in the catch below.
                return new HostedAttestationEnvironment(HostedAttestationArmamentState.Armed, null, matchId,
                    new UTF8Encoding(false, true).GetBytes(secret), online, joinKeys);
            } catch (Exception) {
                // An exception from the reader delegate, from decoding or from encoding all map to
                // this one reason.
                return Invalid("hosted-attestation-environment-unreadable");
            }
        }
        private static HostedAttestationEnvironment Invalid(string reason) {
            return new HostedAttestationEnvironment(HostedAttestationArmamentState.Invalid, reason);
        }
    }
}
