/*
 * Admits players to a hosted match in two steps. First a signed join ticket is checked and its ID
 * reserved; then the client proves it holds the key bound to that ticket by signing a fresh server
 * nonce. JoinTicketValidator checks the RS256 ticket and builds and verifies the length-prefixed
 * proof input. JoinAdmissionRegistry tracks ticket IDs and accounts across TryBegin, TryComplete
 * and Release, so a ticket admits at most once and an account holds at most one active seat.
 * JoinEphemeralKey is a reference-counted 2048-bit RSA key whose SignChallenge produces the
 * signature that TryVerifyProof checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation {
    public sealed class JoinTicketClaims {
        /// <summary>
        /// The four-argument form records no display name and sets the disposition to "absent"; a
        /// null disposition passed to the full form also becomes "absent".
        /// </summary>
        internal JoinTicketClaims(string matchId, string accountId, string ticketId, long expiresAtUnixSeconds)
            : this(matchId, accountId, ticketId, expiresAtUnixSeconds, null, "absent") {}
        internal JoinTicketClaims(string matchId, string accountId, string ticketId, long expiresAtUnixSeconds,
                                  string displayName, string displayNameDisposition) {
            MatchId = matchId; AccountId = accountId; TicketId = ticketId; ExpiresAtUnixSeconds = expiresAtUnixSeconds;
            DisplayName = displayName; DisplayNameDisposition = displayNameDisposition ?? "absent";
        }
        public string MatchId { get; } public string AccountId { get; } public string TicketId { get; }
        public long ExpiresAtUnixSeconds { get; } public string DisplayName { get; } public string DisplayNameDisposition { get; }
    }
    public static class JoinTicketValidator {
        public const int ClientHelloApplicationCeiling = 1200;
        /// <summary>
        /// The fixed-size fields add up to 14 bytes.
        /// </summary>
        public const int ClientHelloFixedBytes = 2 + 1 + 1 + 4 + 2 + 2 + 2;
        public const int CanonicalClientSpkiBytes = 294;
        public const int MaximumTicketAsciiLength = 892;
        public const int MaximumClientSpkiLength = 512;
        public const int ProofSignatureLength = 256;
        private const string ProofDomain = "solvedex-game-join-proof-v1";
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// The header must match this exact text, key order included, with no whitespace. The kid
        /// is 1 to 64 characters and starts with a letter or digit.
        /// </summary>
        private static readonly Regex HeaderPattern = new Regex(@"^\{""alg"":""RS256"",""kid"":""(?<kid>[A-Za-z0-9][A-Za-z0-9._-]{0,63})"",""typ"":""SOLVEDEX-JOIN""\}\z",
            RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);
        /// <summary>
        /// Optional trailing name claim; it captures the raw JSON-escaped text, and unescaped
        /// quotes, backslashes and control characters are excluded.
        /// </summary>
        private const string NameClaimPattern = @"(?:,""name"":""(?<name>(?:[^""\\\x00-\x1F]|\\.)*)"")?";
        /// <summary>
        /// Anchored field by field, so the payload must list v, aud, mid, sub, exp, jti, cnf and an
        /// optional name in exactly this order, with no whitespace or extra members. exp is 1 to 10
        /// digits, and jkt is 43 base64url characters, the unpadded length of a SHA-256 digest.
        /// </summary>
        private static readonly Regex PayloadPattern = new Regex(
            @"^\{""v"":1,""aud"":""solvedex-game-join"",""mid"":""(?<mid>mth_[0-9a-f]{32})""," +
            @"""sub"":""(?<sub>solvedex_[0-9a-f]{32})""," + @"""exp"":(?<exp>[0-9]{1,10}),"  +
            @"""jti"":""(?<jti>[A-Za-z0-9_-]{22})""," + @"""cnf"":\{""jkt"":""(?<jkt>[A-Za-z0-9_-]{43})""\}" +
            NameClaimPattern + @"\}\z", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);
        /// <summary>
        /// Checks run from cheapest to costliest: length and ASCII, three non-empty segments,
        /// canonical base64url, header shape, known key, RSA signature, payload shape, hosted
        /// match, expiry window, client key, and finally that jkt equals the base64url SHA-256 of
        /// the client SPKI. Each failure sets its own reason. A null or disarmed environment
        /// returns false with AdmissionInternalFailure.
        /// </summary>
        public static bool TryValidate(HostedAttestationEnvironment environment, string compactTicket, byte[] clientPublicKeySpki,
                                       long nowUnixSeconds, out JoinTicketClaims claims, out JoinAdmissionReason reason) {
            claims = null; reason = JoinAdmissionReason.AdmissionInternalFailure;
            try {
                if (environment == null || !environment.IsArmed) return false;
                if (string.IsNullOrEmpty(compactTicket)) { reason = JoinAdmissionReason.TicketRequired; return false; }
                if (compactTicket.Length > MaximumTicketAsciiLength || !IsAscii(compactTicket)) {
                    reason = JoinAdmissionReason.TicketFormatInvalid; return false;
                }
                string[] parts = compactTicket.Split('.');
                if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0) {
                    reason = JoinAdmissionReason.TicketFormatInvalid; return false;
                }
                byte[] headerBytes, payloadBytes, signature;
                if (!TryDecodeBase64Url(parts[0], out headerBytes) || !TryDecodeBase64Url(parts[1], out payloadBytes) ||
                    !TryDecodeBase64Url(parts[2], out signature) || signature.Length != ProofSignatureLength) {
                    reason = JoinAdmissionReason.TicketFormatInvalid; return false;
                }
                string headerText = StrictUtf8.GetString(headerBytes);
                Match header = HeaderPattern.Match(headerText);
                if (!header.Success) { reason = JoinAdmissionReason.TicketHeaderInvalid; return false; }
                RSAParameters key;
                if (!environment.TryGetJoinKey(header.Groups["kid"].Value, out key)) { reason = JoinAdmissionReason.TicketKeyUnknown; return false; }
                // The signature covers the segment text exactly as sent, not the decoded bytes.
                byte[] signedBytes = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                if (!VerifyRsa(key, signedBytes, signature)) { reason = JoinAdmissionReason.TicketSignatureInvalid; return false; }
                // The payload is parsed only after the signature has verified.
                string payloadText = StrictUtf8.GetString(payloadBytes);
                Match payload = PayloadPattern.Match(payloadText);
                if (!payload.Success) { reason = JoinAdmissionReason.TicketPayloadInvalid; return false; }
                if (!string.Equals(payload.Groups["mid"].Value, environment.HostedMatchId, StringComparison.Ordinal)) {
                    reason = JoinAdmissionReason.TicketMatchMismatch; return false;
                }
                long expiresAt;
                if (!long.TryParse(payload.Groups["exp"].Value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out expiresAt)) {
                    reason = JoinAdmissionReason.TicketPayloadInvalid; return false;
                }
                // Accepts an expiry from 30 seconds in the past to 150 seconds ahead. With now at
                // 1,000, exp values 970 through 1,150 pass, while 969 or 1,151 give TicketExpired,
                // so a ticket dated too far ahead is refused as well.
                long remaining = expiresAt - nowUnixSeconds;
                if (remaining < -30 || remaining > 150) { reason = JoinAdmissionReason.TicketExpired; return false; }
                RSAParameters clientKey;
                if (clientPublicKeySpki == null || clientPublicKeySpki.Length > MaximumClientSpkiLength ||
                    !RsaSubjectPublicKeyInfo.TryDecodeCanonical(clientPublicKeySpki, out clientKey)) {
                    reason = JoinAdmissionReason.ClientPublicKeyInvalid; return false;
                }
                byte[] actualHash;
                using (SHA256 sha = SHA256.Create()) actualHash = sha.ComputeHash(clientPublicKeySpki);
                // 32 digest bytes encode to 43 base64url characters, the length the jkt pattern
                // requires.
                string actualJkt = EncodeBase64Url(actualHash);
                byte[] expectedDigest = Encoding.ASCII.GetBytes(payload.Groups["jkt"].Value);
                // The two values are compared as ASCII bytes through FixedTimeEquals, not with
                // string equality.
                if (!RsaSubjectPublicKeyInfo.FixedTimeEquals(Encoding.ASCII.GetBytes(actualJkt), expectedDigest)) {
                    reason = JoinAdmissionReason.ConfirmationMismatch; return false;
                }
                Group nameClaim = payload.Groups["name"]; string displayName = null; string nameDisposition = "absent";
                // SeatDisplayName supplies the disposition when a name claim is present; without
                // one, displayName stays null and the disposition stays "absent".
                if (nameClaim.Success) displayName = SeatDisplayName.DepuisLeClaim(nameClaim.Value, out nameDisposition);
                claims = new JoinTicketClaims(payload.Groups["mid"].Value, payload.Groups["sub"].Value,
                    payload.Groups["jti"].Value, expiresAt, displayName, nameDisposition);
                reason = JoinAdmissionReason.None; return true;
            } catch (Exception) {
                claims = null; if (reason == JoinAdmissionReason.AdmissionInternalFailure) reason = JoinAdmissionReason.TicketFormatInvalid;
                return false;
            }
        }
        /// <summary>
        /// Verifies the client's RSA signature over BuildProofInput for this match, account and
        /// nonce. A wrong signature length or nonce length is rejected before any key work. Any
        /// exception, including BuildProofInput's ArgumentException for a malformed ID, gives
        /// ProofInvalid.
        /// </summary>
        public static bool TryVerifyProof(byte[] clientPublicKeySpki, string matchId, string accountId, byte[] nonce,
                                          byte[] signature, out JoinAdmissionReason reason) {
            reason = JoinAdmissionReason.AdmissionInternalFailure;
            try {
                if (signature == null || signature.Length != ProofSignatureLength) { reason = JoinAdmissionReason.ProofLengthInvalid; return false; }
                if (nonce == null || nonce.Length != JoinAdmissionRegistry.NonceLength) { reason = JoinAdmissionReason.AdmissionStateInvalid; return false; }
                RSAParameters clientKey;
                if (!RsaSubjectPublicKeyInfo.TryDecodeCanonical(clientPublicKeySpki, out clientKey)) {
                    reason = JoinAdmissionReason.ClientPublicKeyInvalid; return false;
                }
                byte[] input = BuildProofInput(matchId, accountId, nonce);
                bool valid;
                try { valid = VerifyRsa(clientKey, input, signature); }
                finally { Array.Clear(input, 0, input.Length); }
                if (!valid) { reason = JoinAdmissionReason.ProofInvalid; return false; }
                reason = JoinAdmissionReason.None; return true;
            } catch (Exception) {
                reason = JoinAdmissionReason.ProofInvalid; return false;
            }
        }
        /// <summary>
        /// Reads mid and sub from the payload with no signature, header or expiry check, so the
        /// values are unauthenticated; segments 0 and 2 are never inspected.
        /// </summary>
        public static bool TryReadProofContext(string compactTicket, out string matchId, out string accountId) {
            matchId = null;
            accountId = null;

            try {
                if (string.IsNullOrEmpty(compactTicket) || compactTicket.Length > MaximumTicketAsciiLength || !IsAscii(compactTicket)) {
                    return false;
                }

                string[] parts = compactTicket.Split('.');
                if (parts.Length != 3) {
                    return false;
                }

                byte[] payloadBytes;
                if (!TryDecodeBase64Url(parts[1], out payloadBytes)) {
                    return false;
                }

                Match payload = PayloadPattern.Match(StrictUtf8.GetString(payloadBytes));
                if (!payload.Success) {
                    return false;
                }

                matchId = payload.Groups["mid"].Value;
                accountId = payload.Groups["sub"].Value;
                return true;
            } catch (Exception) {
                matchId = null;
                accountId = null;
                return false;
            }
        }
        /// <summary>
        /// Writes four fields, each as a two-byte big-endian length followed by its bytes, in the
        /// order domain, match ID, account ID, nonce. With the 27-byte domain, a 36-byte match ID,
        /// a 41-byte account ID and a 32-byte nonce, the result is 8 + 27 + 36 + 41 + 32 = 144
        /// bytes.
        /// </summary>
        public static byte[] BuildProofInput(string matchId, string accountId, byte[] nonce) {
            if (string.IsNullOrEmpty(matchId) || string.IsNullOrEmpty(accountId) || nonce == null ||
                nonce.Length != JoinAdmissionRegistry.NonceLength || !IsAscii(matchId) || !IsAscii(accountId)) {
                throw new ArgumentException("join-proof-context-invalid");
            }
            byte[] domain = Encoding.ASCII.GetBytes(ProofDomain);
            byte[] match = Encoding.ASCII.GetBytes(matchId);
            byte[] account = Encoding.ASCII.GetBytes(accountId);
            // Fixes the ID lengths: mth_ plus 32 characters is 36, and solvedex_ plus 32 is 41.
            // The characters after the prefix are not checked here.
            if (match.Length != 36 || matchId.StartsWith("mth_", StringComparison.Ordinal) == false ||
                account.Length != 41 || accountId.StartsWith("solvedex_", StringComparison.Ordinal) == false) {
                throw new ArgumentException("join-proof-context-invalid");
            }
            // The 8 bytes are the four two-byte length prefixes.
            byte[] result = new byte[8 + domain.Length + match.Length + account.Length + nonce.Length];
            int offset = 0;
            AppendLengthPrefixed(result, ref offset, domain);
            AppendLengthPrefixed(result, ref offset, match);
            AppendLengthPrefixed(result, ref offset, account);
            AppendLengthPrefixed(result, ref offset, nonce);
            return result;
        }
        public static string EncodeBase64Url(byte[] bytes) {
            // Standard base64 with the padding removed and + and / mapped to - and _.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        /// <summary>
        /// Accepts only unpadded, canonical base64url. Padding is restored for decoding, then the
        /// result must re-encode to exactly the input, and a length with remainder 1 is never
        /// valid. "QQ" decodes to 0x41 and passes; "QR" decodes to the same byte but re-encodes as
        /// "QQ", so it is rejected and each byte string has only one accepted spelling.
        /// </summary>
        public static bool TryDecodeBase64Url(string encoded, out byte[] bytes) {
            bytes = null;
            if (string.IsNullOrEmpty(encoded) || encoded.IndexOf('=') >= 0) return false;
            for (int i = 0; i < encoded.Length; i++) {
                char c = encoded[i];
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '_') return false;
            }
            int remainder = encoded.Length % 4;
            if (remainder == 1) return false;
            string padded = encoded.Replace('-', '+').Replace('_', '/');
            if (remainder != 0) padded = padded.PadRight(padded.Length + (4 - remainder), '=');
            try {
                bytes = Convert.FromBase64String(padded);
                return string.Equals(EncodeBase64Url(bytes), encoded, StringComparison.Ordinal);
            } catch (FormatException) { bytes = null; return false; }
        }
        private static bool VerifyRsa(RSAParameters key, byte[] payload, byte[] signature) {
            using (RSA rsa = RSA.Create()) {
                rsa.ImportParameters(key);
                // A key of any size other than 2048 bits fails verification instead of throwing.
                // PKCS#1 v1.5 padding with SHA-256 matches the RS256 header.
                return rsa.KeySize == 2048 && rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        private static void AppendLengthPrefixed(byte[] destination, ref int offset, byte[] value) {
            // Writes the high byte, then the low byte. Every field BuildProofInput passes is far
            // below 65,536 bytes, so the prefix never truncates.
            destination[offset++] = (byte)(value.Length >> 8); destination[offset++] = (byte)value.Length;
            Buffer.BlockCopy(value, 0, destination, offset, value.Length); offset += value.Length;
        }
        private static bool IsAscii(string value) {
            // Any char above 127 fails, so the later Encoding.ASCII conversions lose nothing.
            for (int i = 0; i < value.Length; i++) if (value[i] > 127) return false; return true;
        }
    }
    /// <summary>
    /// Holds admission state for one match. A ticket ID stays in reservedTicketIds from TryBegin
    /// until its attempt completes or is released; on success it moves to usedTicketIds for good.
    /// activeAccounts holds accounts that have been admitted and not yet released.
    /// </summary>
    public sealed class JoinAdmissionRegistry {
        public const int NonceLength = 32;
        /// <summary>
        /// An attempt must complete within 5 seconds of TryBegin, measured on the monotonic clock.
        /// </summary>
        public const double AdmissionLifetimeSeconds = 5.0;
        public const int HandshakeTimeoutMilliseconds = 3000;
        public const int HelloReplayIntervalMilliseconds = 250;
        public const int MaximumHelloReplays = 12;
        private readonly HostedAttestationEnvironment environment;
        /// <summary>
        /// Injected clock in seconds. The default reads Stopwatch ticks, so changes to the wall
        /// clock do not move deadlines.
        /// </summary>
        private readonly Func<double> monotonicSeconds;
        private readonly HashSet<string> reservedTicketIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> usedTicketIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> activeAccounts = new HashSet<string>(StringComparer.Ordinal);
        public JoinAdmissionRegistry(HostedAttestationEnvironment environment) : this(environment, DefaultMonotonicSeconds) {}
        public JoinAdmissionRegistry(HostedAttestationEnvironment environment, Func<double> monotonicSeconds) {
            if (environment == null || !environment.IsArmed) throw new ArgumentException("join-admission-not-armed", nameof(environment));
            this.environment = environment; this.monotonicSeconds = monotonicSeconds ?? throw new ArgumentNullException(nameof(monotonicSeconds));
        }
        public string HostedMatchId { get { return environment.HostedMatchId; } }
        /// <summary>
        /// Validates the ticket and refuses any ticket ID already reserved or used. It then draws a
        /// 32-byte random nonce for the client to sign and reserves the ID with a deadline 5
        /// seconds ahead. The SPKI is cloned, so later changes to the caller's array cannot alter
        /// the key the proof is checked against.
        /// </summary>
        public bool TryBegin(string compactTicket, byte[] clientPublicKeySpki, long nowUnixSeconds,
                             out JoinAdmissionAttempt attempt, out JoinAdmissionReason reason) {
            attempt = null;
            try {
                JoinTicketClaims claims;
                if (!JoinTicketValidator.TryValidate(environment, compactTicket, clientPublicKeySpki, nowUnixSeconds, out claims, out reason)) return false;
                if (usedTicketIds.Contains(claims.TicketId) || reservedTicketIds.Contains(claims.TicketId)) {
                    reason = JoinAdmissionReason.TicketReplay; return false;
                }
                byte[] nonce = new byte[NonceLength];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
                double deadline = monotonicSeconds() + AdmissionLifetimeSeconds;
                reservedTicketIds.Add(claims.TicketId);
                attempt = new JoinAdmissionAttempt(claims, compactTicket, (byte[])clientPublicKeySpki.Clone(), nonce, deadline);
                reason = JoinAdmissionReason.None; return true;
            } catch (Exception) { attempt = null; reason = JoinAdmissionReason.AdmissionInternalFailure; return false; }
        }
        public bool TryComplete(JoinAdmissionAttempt attempt, byte[] proofSignature, out JoinAdmissionReason reason) {
            // Each attempt gets exactly one proof check: ProofConsumed is set before verification,
            // so a failed proof cannot be retried on the same attempt.
            if (attempt == null || attempt.Released || attempt.ProofConsumed) { reason = JoinAdmissionReason.AdmissionStateInvalid; return false; }
            // An expired attempt is released, which frees its reserved ticket ID.
            if (IsExpired(attempt)) { Release(attempt); reason = JoinAdmissionReason.AdmissionExpired; return false; }
            attempt.ProofConsumed = true;
            if (!JoinTicketValidator.TryVerifyProof(attempt.ClientSpki, attempt.Claims.MatchId, attempt.AccountId, attempt.Nonce, proofSignature, out reason)) {
                Release(attempt); return false;
            }
            // A second admission for an account that already holds a seat is refused and released,
            // even when its proof is valid.
            if (activeAccounts.Contains(attempt.AccountId)) { Release(attempt); reason = JoinAdmissionReason.AccountDuplicate; return false; }
            // Moves the ticket ID from reserved to used; this fails only when the ID is no longer
            // reserved or is already used.
            if (!reservedTicketIds.Remove(attempt.TicketId) || !usedTicketIds.Add(attempt.TicketId)) {
                Release(attempt); reason = JoinAdmissionReason.AdmissionStateInvalid; return false;
            }
            // AccountClaimed tells Release that it must give the account seat back.
            activeAccounts.Add(attempt.AccountId); attempt.AccountClaimed = true;
            reason = JoinAdmissionReason.None; return true;
        }
        /// <summary>
        /// Counts hellos re-sent while the proof is pending; once HelloReplayCount has reached 12,
        /// the next call releases the attempt instead of accepting the hello.
        /// </summary>
        public bool TryAcceptHelloReplay(JoinAdmissionAttempt attempt, out JoinAdmissionReason reason) {
            if (attempt == null || attempt.Released || attempt.ProofConsumed) { reason = JoinAdmissionReason.AdmissionStateInvalid; return false; }
            if (IsExpired(attempt)) { Release(attempt); reason = JoinAdmissionReason.AdmissionExpired; return false; }
            if (attempt.HelloReplayCount >= MaximumHelloReplays) {
                Release(attempt); reason = JoinAdmissionReason.HelloReplayLimitExceeded; return false;
            }
            attempt.HelloReplayCount++; reason = JoinAdmissionReason.None; return true;
        }
        /// <summary>
        /// Releases only an attempt that is still pending and past its deadline; any other attempt
        /// returns false and is left unchanged.
        /// </summary>
        public bool TryExpire(JoinAdmissionAttempt attempt) {
            if (attempt == null || attempt.Released || attempt.ProofConsumed || !IsExpired(attempt)) return false;
            Release(attempt); return true;
        }
        /// <summary>
        /// Calling this more than once has no further effect. It frees the reserved ticket ID and,
        /// if one was claimed, the account seat. An ID already moved to usedTicketIds stays there,
        /// so an admitted ticket cannot be reused after release.
        /// </summary>
        public void Release(JoinAdmissionAttempt attempt) {
            if (attempt == null || attempt.Released) return;
            attempt.Released = true; reservedTicketIds.Remove(attempt.TicketId);
            if (attempt.AccountClaimed) { activeAccounts.Remove(attempt.AccountId); attempt.AccountClaimed = false; }
        }
        private bool IsExpired(JoinAdmissionAttempt attempt) {
            // A clock that throws counts as expired, so a clock failure closes attempts instead of
            // leaving them open.
            try { return monotonicSeconds() >= attempt.DeadlineSeconds; } catch (Exception) { return true; }
        }
        private static double DefaultMonotonicSeconds() { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; }
    }
    /// <summary>
    /// Reference-counted RSA key: Create returns it with one lease, each Retain adds a lease and
    /// each Dispose removes one. The provider is disposed only when the count reaches zero. Lease
    /// checks and signing both run under lifetimeGate, so the key cannot be disposed in the middle
    /// of SignChallenge.
    /// </summary>
    public sealed class JoinEphemeralKey : IDisposable {
        private RSACryptoServiceProvider rsa;
        private readonly byte[] publicKeySpki;
        private readonly object lifetimeGate = new object();
        private int leaseCount = 1;
        private JoinEphemeralKey(RSACryptoServiceProvider rsa, byte[] publicKeySpki) { this.rsa = rsa; this.publicKeySpki = publicKeySpki; }
        public string PublicKeyBase64 { get { return Convert.ToBase64String(publicKeySpki); } }
        public byte[] ExportPublicKeySpki() { return (byte[])publicKeySpki.Clone(); }
        public JoinEphemeralKey Retain() {
            lock (lifetimeGate) {
                if (rsa == null || leaseCount <= 0) throw new ObjectDisposedException(nameof(JoinEphemeralKey));
                // checked makes an overflowing lease count throw instead of wrapping to a negative
                // value.
                checked { leaseCount += 1; }
                return this;
            }
        }
        public static JoinEphemeralKey Create() {
            // With PersistKeyInCsp set to false, the generated key is not kept in the provider's
            // key container.
            RSACryptoServiceProvider candidate = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            try {
                // If the size check or the SPKI export fails, the candidate is disposed before the
                // exception is rethrown.
                if (candidate.KeySize != 2048) throw new CryptographicException("join-key-size-invalid");
                byte[] spki = RsaSubjectPublicKeyInfo.Encode(candidate.ExportParameters(false));
                return new JoinEphemeralKey(candidate, spki);
            } catch { candidate.Dispose(); throw; }
        }
        public byte[] SignChallenge(string matchId, string accountId, byte[] nonce) {
            // Builds the same bytes that TryVerifyProof checks, and zeroes them once signing
            // finishes or fails.
            byte[] input = JoinTicketValidator.BuildProofInput(matchId, accountId, nonce);
            try {
                lock (lifetimeGate) {
                    if (rsa == null || leaseCount <= 0) throw new ObjectDisposedException(nameof(JoinEphemeralKey));
                    return rsa.SignData(input, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            } finally { Array.Clear(input, 0, input.Length); }
        }
        public void Dispose() {
            RSACryptoServiceProvider physical = null;
            lock (lifetimeGate) {
                // Once the count has reached zero, further Dispose calls do nothing.
                if (rsa == null || leaseCount <= 0) return;
                leaseCount -= 1;
                if (leaseCount == 0) { physical = rsa; rsa = null; }
            }
            // The provider is disposed after the lock has been released.
            physical?.Dispose();
        }
    }
}
