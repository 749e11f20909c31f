using CYVITIX.Integration.Core.Enums;

namespace CYVITIX.Integration.Core.Adapters;

/// <summary>How one kind of activity is written to the CRM.</summary>
public sealed class CrmActivityConfig
{
    public bool Enabled { get; set; } = true;

    public ActivityKind Kind { get; set; }

    /// <summary>The CRM object the activity is created under; null for the provider's default.</summary>
    public string? TargetObjectName { get; set; }

    public List<CrmFieldMapping> FieldMappings { get; } = [];

    /// <summary>False to skip a call that no lookup record matched.</summary>
    public bool WriteWhenUnmatched { get; set; } = true;

    public OwnerAssignmentMode OwnerMode { get; set; }

    public string? FallbackRemoteOwnerId { get; set; }
}

/// <summary>One CRM property set from a payload field, a constant or a template.</summary>
public sealed class CrmFieldMapping
{
    public bool Enabled { get; set; } = true;

    /// <summary>A payload field such as "call.direction", or "Constant".</summary>
    public string SourceField { get; set; } = string.Empty;

    public string TargetField { get; set; } = string.Empty;

    public string? ConstantValue { get; set; }

    /// <summary>"template" to build the value from {token}s; otherwise unset.</summary>
    public string? Transformation { get; set; }

    /// <summary>JSON args of the transformation, e.g. {"pattern": "{Direction} call"}.</summary>
    public string? TransformationArgsJson { get; set; }

    public bool SkipIfEmpty { get; set; }
}

/// <summary>A CRM object searched for the call's phone numbers.</summary>
public sealed class CrmLookupObjectConfig
{
    public bool Enabled { get; set; } = true;

    /// <summary>Lower priorities are searched first.</summary>
    public int Priority { get; set; }

    public string ObjectName { get; set; } = string.Empty;

    public PhoneLookupStrategy Strategy { get; set; }

    public CrmRecordKind Kind { get; set; }

    public List<CrmLookupFieldConfig> PhoneFields { get; } = [];
}

/// <summary>One phone field of a lookup object and how it is matched.</summary>
public sealed class CrmLookupFieldConfig
{
    public string FieldName { get; set; } = string.Empty;

    public PhoneMatchMode MatchMode { get; set; }

    public PhoneNormalizationStrategy Normalization { get; set; }

    public bool UseForLookup { get; set; } = true;

    public int Priority { get; set; }
}

/// <summary>Links a tenant user to the CRM user who owns that user's activities.</summary>
public sealed class CrmUserMapping
{
    public bool Enabled { get; set; } = true;

    public Guid TenantUserId { get; set; }

    public string? RemoteUserId { get; set; }

    public string? RemoteUserEmail { get; set; }

    public string? RemoteUserName { get; set; }
}
