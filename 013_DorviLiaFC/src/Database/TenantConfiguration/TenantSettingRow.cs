/*
 * Immutable key-value setting for one tenant with creation and modification timestamps; all five
 * properties are required at construction.
 */
namespace DorviLia.FC.Database.TenantConfiguration;

public record TenantSettingRow
{
    public required string TenantId { get; init; }
	public required string SettingKey { get; init; }
    public required string SettingValue { get; init; }
	public required DateTimeOffset CreatedAtUtc { get; init; }
	public required DateTimeOffset ModifiedAtUtc { get; init; }
}
