namespace Belretor.Domain;

/// <summary>Memory kinds stored in <c>canon_memories.memory_kind</c> (migration 017).</summary>
public static class CanonMemoryKinds
{
    public const string Assertion = "assertion";
    public const string Passage = "passage";
    public const string Scene = "scene";
}
