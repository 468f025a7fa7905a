/*
 * Names the three string kinds that tag talk stream events.
 */
namespace Belretor.Domain.Contracts;

public static class TalkStreamKinds
{
    public const string Delta = "delta";
    public const string Done = "done";
    public const string Error = "error";
}
