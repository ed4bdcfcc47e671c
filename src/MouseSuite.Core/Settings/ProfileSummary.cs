namespace MouseSuite.Core.Settings;

/// <summary>
/// One profile as the Settings Center lists it: a <c>profile_name_{ProfileId}</c> setting, marked
/// default when its id is the <c>default_profile_id</c> setting.
/// </summary>
public sealed class ProfileSummary
{
    public int ProfileId { get; init; }
    public string ProfileName { get; init; } = string.Empty;
    public bool IsDefault { get; init; }
}
