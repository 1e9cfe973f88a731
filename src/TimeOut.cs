/*
 * Wraps the sliding timeout that a data store registers under its name, reading as five minutes
 * when no value was set.
 */
namespace Galvaza.Shared.Services.DataStore;


public readonly struct TimeOut : IEquatable<TimeOut>
{
    private static readonly TimeSpan DefaultTime = TimeSpan.FromMinutes(5);

    private TimeOut(TimeSpan value)
    {
        Value = value;
    }

    public TimeSpan? Value
    {
        // Only default(TimeOut) has a null field, so the getter never returns null and the default
        // struct reads as five minutes.
        get => field ?? DefaultTime;
        private init;
    }

    public static implicit operator TimeOut(TimeSpan timeout) => new TimeOut(timeout);
    public static implicit operator TimeSpan(TimeOut timeout) => timeout.Value ?? DefaultTime;

    public bool Equals(TimeOut other)
    {
        // Compares the resolved values, so default(TimeOut) equals a TimeOut made from
        // TimeSpan.FromMinutes(5).
        return Value.Equals(other.Value);
    }

    public override bool Equals(object? obj)
    {
        return obj is TimeOut other && Equals(other);
    }

    public override int GetHashCode()
    {
        return Value.GetHashCode();
    }

    public static bool operator ==(TimeOut left, TimeOut right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(TimeOut left, TimeOut right)
    {
        return !left.Equals(right);
    }
}
