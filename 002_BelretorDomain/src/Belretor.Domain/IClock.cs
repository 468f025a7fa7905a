namespace Belretor.Domain;

/// <summary>Abstract time source.</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
