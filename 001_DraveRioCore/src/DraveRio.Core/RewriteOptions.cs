namespace DraveRio.Core;

// Model provider.
public enum Provider { OpenAI, Claude, Gemini, DeepSeek }

// Rewrite tone.
public enum Tone { Casual, Formal }

// Rewrite style.
public enum RewriteStyle { Neutral, Professional, Casual, Concise }

// Why a rewrite failed.
public enum RewriteErrorKind
{
    /// <summary>
    /// Separate from SubscriptionRequired, so a used-up allowance and a missing plan can be told
    /// apart.
    /// </summary>
    LimitReached,
    SubscriptionRequired,
    LicenseRejected,        // license key error
    ProviderUnavailable,
    Server,
    Offline,
    Network
}
