using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
namespace Belretor.Desktop.Localization;
/// <summary>Translates English source strings to the selected translation and refreshes bindings.</summary>
public static class L10n
{
 public static TranslationCatalog Current{get;}=new();
 public static string T(string source)=>Current.Translate(source);
 public static string F(string source,params object[] arguments)=>string.Format(Current.Culture,T(source),arguments);
 /// <summary>Captures English source text and its format arguments until display time.</summary>
 public static LocalizedText M(string source,params object[] arguments)=>new(source,arguments);
 /// <summary>Translates known errors while preserving provider diagnostics verbatim.</summary>
 public static LocalizedText Error(Exception error)=>LibraryErrorText.From(error);
}
/// <summary>An English source plus optional format arguments, localized on demand.</summary>
public sealed record LocalizedText(string Source,params object[] Arguments)
{
 public static implicit operator LocalizedText(string source)=>new(source);
 public override string ToString()=>Arguments.Length==0?L10n.T(Source):L10n.F(Source,Arguments);
}

/// <summary>One translation selectable by the user; Code "system" follows the OS culture.</summary>
public sealed record LanguageChoice(string Code,string NativeName,string CultureName)
{
 public override string ToString()=>Code=="system"?L10n.T("Use system language"):NativeName;
}

/// <summary>JSON translations keyed by the stable English UI strings.</summary>
public sealed class TranslationCatalog : INotifyPropertyChanged
{
 private readonly IReadOnlyDictionary<string,string> english=ReadCatalog("en");
 private LanguagePreferences preferences=new(null);
 private CultureInfo systemCulture=CultureInfo.CurrentUICulture;
 private readonly Dictionary<string,string> sourceKeys;
 private IReadOnlyDictionary<string,string> translated;
 public string SelectedLanguage{get;private set;}="system";
 /// <summary>Effective language: "en" or one of the bundled translation codes.</summary>
 public string Language{get;private set;}="en";
 public CultureInfo Culture{get;private set;}=CultureInfo.GetCultureInfo("en-GB");
 public event PropertyChangedEventHandler?PropertyChanged;
 public event Action?Changed;
 public TranslationCatalog()
 {
  sourceKeys=english.DistinctBy(pair=>pair.Value).ToDictionary(pair=>pair.Value,pair=>pair.Key,StringComparer.Ordinal);
  translated=english;
 }
 public string this[string key]=>translated.GetValueOrDefault(key)??english.GetValueOrDefault(key)??key;

 public string Translate(string source)
  =>sourceKeys.TryGetValue(source,out string?key)?this[key]:source;

 /// <summary>Loads and applies the saved language, following the OS when "system".</summary>
 public void Configure(LanguagePreferences value,CultureInfo? system=null)
 {
  preferences=value;
  systemCulture=system??CultureInfo.CurrentUICulture;
  Apply(value.Selected);
 }

 /// <summary>Switches language at runtime, persists it, and notifies all bindings.</summary>
 public void Select(string code)
 {
  if(!Languages.Any(language=>language.Code==code)) throw new ArgumentOutOfRangeException(nameof(code));
  preferences.Set(code);
  Apply(code);
 }
 private void Apply(string code)
 {
  SelectedLanguage=code;
  Language=Resolve(code=="system"?systemCulture.Name:code);
  Culture=CultureInfo.GetCultureInfo(Languages.Single(item=>item.Code==Language).CultureName);
  translated=Language=="en"?english:ReadCatalog(Language);
  PropertyChanged?.Invoke(this,new(nameof(Language)));
  // Window titles are computed properties; this push lets them re-read.
  Changed?.Invoke();
 }
 /// <summary>Maps an OS culture to a bundled translation, defaulting to English.</summary>
 public static string Resolve(string culture)
 {
  try
  {
   string language=CultureInfo.GetCultureInfo(culture).TwoLetterISOLanguageName;
   return Languages.Any(item=>item.Code==language)?language:"en";
  }
  catch(CultureNotFoundException)
  {
   return "en";
  }
 }
 public static IReadOnlyDictionary<string,string> ReadCatalog(string language)
 {
  using var stream=typeof(TranslationCatalog).Assembly.GetManifestResourceStream(
   $"Translations/{language}.json");
  return stream is null?new Dictionary<string,string>()
   :JsonSerializer.Deserialize<Dictionary<string,string>>(stream)?? new();
 }
 /// <summary>Every selectable language, in its own name and culture.</summary>
 public static IReadOnlyList<LanguageChoice> Languages{get;}=Array.AsReadOnly(new LanguageChoice[]
 {
  new("system","",""), // the OS language, resolved at apply time
  new("bg","Български","bg-BG"),
  new("hr","Hrvatski","hr-HR"),
  new("cs","Čeština","cs-CZ"),
  new("da","Dansk","da-DK"),
  new("nl","Nederlands","nl-NL"),
  new("en","English","en-GB"),
  new("et","Eesti","et-EE"),
  new("fi","Suomi","fi-FI"),
  new("fr","Français","fr-FR"),
  new("de","Deutsch","de-DE"),
  new("el","Ελληνικά","el-GR"),
  new("hu","Magyar","hu-HU"),
  new("ga","Gaeilge","ga-IE"),
  new("it","Italiano","it-IT"),
  new("lv","Latviešu","lv-LV"),
  new("lt","Lietuvių","lt-LT"),
  new("mt","Malti","mt-MT"),
  new("pl","Polski","pl-PL"),
  new("pt","Português","pt-PT"),
  new("ro","Română","ro-RO"),
  new("sk","Slovenčina","sk-SK"),
  new("sl","Slovenščina","sl-SI"),
  new("es","Español","es-ES"),
  new("sv","Svenska","sv-SE")
 });
}
