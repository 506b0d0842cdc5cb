/*
 * A key/title pair whose equality and hash code depend only on Id. Two entries with the same Id
 * but different titles compare equal and collapse into one in sets or dictionary keys.
 */
namespace DorviLia.ConfigV2.Utils;

public class DropdownOptions<TKey, TValue> : IEquatable<DropdownOptions<TKey, TValue>> where TKey : new() {
	public DropdownOptions(TKey id, TValue title) {
		Id = id;
		Title = title;
	}

	public DropdownOptions() { }

	public TKey Id { get; }
	public TValue Title { get; set; }

	public bool Equals(DropdownOptions<TKey, TValue>? other) {
		if (other == null) {
			return false;
		}
		if (ReferenceEquals(this, other)) {
			return true;
		}

		return EqualityComparer<TKey>.Default.Equals(Id, other.Id);
	}

	public override bool Equals(object? obj) {
		if (obj == null) {
			return false;
		}
		if (ReferenceEquals(this, obj)) {
			return true;
		}
		// An exact runtime type match is required, so a derived instance is never equal through
		// this overload.
		if (obj.GetType() != GetType()) {
			return false;
		}

		return Equals((DropdownOptions<TKey, TValue>)obj);
	}

	public override int GetHashCode() {
		if (Id == null) {
			return 0;
		}
		return EqualityComparer<TKey>.Default.GetHashCode(Id);
	}
}
