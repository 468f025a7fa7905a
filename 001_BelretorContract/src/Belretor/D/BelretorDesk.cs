namespace Belretor.Domain;

/// <summary>
/// Random id fixed for the lifetime of this instance.
/// </summary>
public sealed class BelretorDeskClientId
{
    public string Value { get; } = Guid.NewGuid().ToString("N");
}
