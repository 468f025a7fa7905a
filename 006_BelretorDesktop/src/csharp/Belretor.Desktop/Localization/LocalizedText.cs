/*
 * Serves the third-party licence list and licence texts from one ThirdPartyLicenceLibrary, loaded
 * when the class is first used.
 */
namespace Belretor.Desktop.Licensing;

public static class ThirdPartyLicences
{
    private static readonly ThirdPartyLicenceLibrary Data = ThirdPartyLicenceLibrary.Load();
    public static IReadOnlyList<LicenceComponent> Components => Data.Components;
    public static string TextFor(LicenceComponent component) => Data.TextFor(component);
}
