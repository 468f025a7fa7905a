/*
 * Exposes a parameterless event that the implementer raises when derived data changes.
 */
namespace Belretor.Core.Library;

public interface ILocalDerivedChangeSource
{
    event Action? DerivedDataChanged;
}
