/*
 * A disposable typing output with a health flag, plus the kinds of typing strike.
 */
namespace Belretor.Desktop.Editing;

internal interface ITypingOutput : IDisposable
{
    bool Healthy { get; }
}

public enum TypingStrike { Character, Space, Return, Margin, Delete }
