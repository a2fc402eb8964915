/*
 * Wraps a non-null version string. Equality and the hash code compare the exact string, while
 * ordering is delegated to the setup handler's version comparer, so two unequal strings may still
 * sort as equal.
 */
namespace Deployment.Repository.Setup;

public class SetupVersion : IEquatable<SetupVersion>, IComparable<SetupVersion>
{
    public SetupVersion(string value)
    {
        // Null is rejected here, so equality and hashing never meet a null Value.
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Value { get; }

    public bool Equals(SetupVersion? other) => other is not null && Value == other.Value;

    public override bool Equals(object? obj) => Equals(obj as SetupVersion);

    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>Part by part, numerically where both parts are numbers (the setup handler's order).</summary>
    public int CompareTo(SetupVersion? other) => SetupHandler.Bare.VersionComparer.Compare(this, other);

    public override string ToString() => Value;
}
