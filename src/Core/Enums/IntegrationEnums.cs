namespace CYVITIX.Integration.Core.Enums;

/// <summary>How a provider's connection is set up.</summary>
public enum AuthenticationType
{
    OAuth,
    OAuth2AuthorizationCode,
    WebhookSecret,
    WebhookUrl,
}

/// <summary>Why a delivery or CRM write failed, for retry and reporting.</summary>
public enum CrmErrorClass
{
    InvalidPayload,
    AuthFailed,
    AuthRequired,
    Authentication,
    Permission,
    NotFound,
    RateLimited,
    Validation,
    TransientTransport,
    Unknown,
}

/// <summary>The kind of CRM activity an activity config writes.</summary>
public enum ActivityKind
{
    Call,
}

/// <summary>The kind of CRM record a phone lookup finds.</summary>
public enum CrmRecordKind
{
    Contact,
}

/// <summary>Who owns a written activity.</summary>
public enum OwnerAssignmentMode
{
    MappedCrmUser,
    MappedThenConfiguredFallback,
    ConfiguredFallback,
    LeaveUnassigned,
    Skip,
}

/// <summary>How a lookup object is searched for a phone number.</summary>
public enum PhoneLookupStrategy
{
    /// <summary>A plain search on the configured phone fields.</summary>
    FieldSearch,
    HubSpotSpecific,
    CrmNativeLookup,
}

/// <summary>How a phone field is compared with the caller's number.</summary>
public enum PhoneMatchMode
{
    ExactE164,
    ExactNormalized,
    Suffix,
    Contains,
}

/// <summary>How the caller's number is rewritten before it is searched.</summary>
public enum PhoneNormalizationStrategy
{
    Default,
    None,
    DigitsOnly,
    E164,
    HubSpotPhoneFormat,
    LastTenDigits,
    LastEightDigits,
}
