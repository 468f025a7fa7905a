using System;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

/// <summary>A read-only status text block that speaks its content as it changes.</summary>
public sealed class LiveStatusTextBlock : TextBlock
{
    protected override Type StyleKeyOverride => typeof(TextBlock);
    protected override AutomationPeer OnCreateAutomationPeer() => new LiveStatusPeer(this);

    /// <summary>Hidden and empty status text is not live.</summary>
    private sealed class LiveStatusPeer(LiveStatusTextBlock owner) : TextBlockAutomationPeer(owner)
    {
        protected override AutomationLiveSetting GetLiveSettingCore()
        {
            if (string.IsNullOrWhiteSpace(owner.Text) || !owner.IsEffectivelyVisible || !owner.IsAttachedToVisualTree())
                return AutomationLiveSetting.Off;
            return base.GetLiveSettingCore();
        }
    }
}

/// <summary>Tells whether a choice button stands for the current appearance.</summary>
internal static class ChoiceAccessibility
{
    public static void ContentDescription(this Button button, bool selected) =>
        AutomationProperties.SetHelpText(button, selected ? L10n.T("Current appearance") : L10n.T("Choose this appearance"));
}
