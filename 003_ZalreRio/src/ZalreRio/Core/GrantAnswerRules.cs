using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// Validates a <c>notify-prompt</c> answer BEFORE it reaches the grant store.
    /// An answer that fails any check is treated as no answer at all.
    /// </summary>
    public static class GrantAnswerRules
    {
        // An answer is honoured only when:
        //   (1) it echoes the nonce this host sent, and
        //   (2) the MAC verifies against that nonce, when a MAC is required.
        /// <summary>Returns <see cref="GrantPromptOutcome.NotAsked"/> for anything that
        /// fails, so a forged answer can do no worse than no answer at all.
        /// <see cref="GrantPromptOutcome.NotNow"/> is returned for a verified answer
        /// other than "trust" or "not-asked".</summary>
        public static GrantPromptOutcome Accept(byte[] secret, string expectedNonce,
            PRIVIVIK.NotifyAnswer answer, bool requireMac)
        {
            // No answer at all is NotAsked, the same as any failed check below.
            if (answer == null) return GrantPromptOutcome.NotAsked;

            // An answer must be the answer to something. A host that asked
            // without a nonce gives nothing to pin, so NOTHING it returns is
            // accepted.
            if (string.IsNullOrEmpty(expectedNonce))
                return GrantPromptOutcome.NotAsked;

            // A mismatching nonce is treated as no answer rather than as a
            // refusal: a replayed/forged prompt must not be able to click a grant.
            if (!string.Equals(answer.Nonce, expectedNonce, StringComparison.Ordinal))
                return GrantPromptOutcome.NotAsked;

            // With requireMac false, the nonce echo alone admits the answer. The MAC is verified
            // against the expected nonce and the answer text.
            if (requireMac && !PRIVIVIK.SacMac.VerifyAnswer(secret, answer.Mac, expectedNonce, answer.Answer))
                return GrantPromptOutcome.NotAsked;

            // Ordinal, case-sensitive matches: "Trust" falls through to NotNow.
            if (answer.Answer == "trust") return GrantPromptOutcome.Trusted;
            if (answer.Answer == "not-asked") return GrantPromptOutcome.NotAsked;
            // Any other verified value, null or empty included, is a refusal for now rather than
            // no answer.
            return GrantPromptOutcome.NotNow;
        }

        /// <summary>
        /// Form that also spends the nonce: an answer whose nonce cannot be
        /// spent (for example a replayed exchange) is treated as no answer and
        /// never reaches the grant store.
        /// </summary>
        public static GrantPromptOutcome Accept(byte[] secret, string expectedNonce,
            PRIVIVIK.NotifyAnswer answer, bool requireMac,
            Func<string, string, bool> spendNonce)
        {
            // Spending happens only after every check has passed, so a rejected answer never
            // consumes a nonce.
            var outcome = Accept(secret, expectedNonce, answer, requireMac);
            if (outcome == GrantPromptOutcome.NotAsked) return outcome;
            // No spender means the nonce cannot be spent, which fails closed.
            if (spendNonce == null) return GrantPromptOutcome.NotAsked;
            // By now answer.Nonce equals expectedNonce ordinally. A spender returning false, such
            // as on a second use, drops the answer.
            if (!spendNonce(answer.Nonce, answer.Answer)) return GrantPromptOutcome.NotAsked;
            return outcome;
        }

        /// <summary>
        /// True only when the answer carries a signature that the loaded key says
        /// is wrong — evidence of tampering or a mismatched key rather than of an
        /// older device. With no key loaded, or no signature on the answer, this
        /// returns false.
        /// </summary>
        public static bool SignatureDisagrees(byte[] secret, string expectedNonce, PRIVIVIK.NotifyAnswer answer)
        {
            // No answer, or no key, gives no evidence either way.
            if (answer == null || secret == null || secret.Length == 0) return false;
            if (string.IsNullOrEmpty(answer.Mac)) return false;            // absent, not wrong
            // Only a MAC that is present and fails to verify returns true.
            return !PRIVIVIK.SacMac.VerifyAnswer(secret, answer.Mac, expectedNonce, answer.Answer);
        }
    }
}
