/*
 * Sets up the Avalonia application: the XAML is loaded first, then, only under the classic desktop
 * lifetime, startup creates a named mutex on Windows, configures localization, starts the update
 * service and loads each preference store from its default path. It then applies the saved theme
 * and opens the main window with the command-line arguments. The About and Settings menu handlers
 * act only when the main window reports it can open application windows. On exit, the update
 * service and the mutex are disposed.
 */
using System;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Controls ;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives ;
using Avalonia.Media  ;
using Belretor.Desktop.Views;
namespace Belretor.Desktop
{
    public partial class App: global::Avalonia.Application
    {
        /// <summary>
        /// Holds the one open About window, or null when none is open.
        /// </summary>
        private Views.AboutWindow? aboutWindow;
        /// <summary>
        /// Created without initial ownership on Windows only, and disposed when the application
        /// exits.
        /// </summary>
        private System.Threading.Mutex? installerGuard;
        /// <summary>
        /// Left null until desktop startup assigns it; Workspace below works the same way.
        /// </summary>
        public Updates.DesktopUpdateService Updates { get; private set; } = null!;
        /// <summary>
        /// These start as path-less instances and are replaced by ones bound to their default paths
        /// during desktop startup.
        /// </summary>
        public Editing.EditorPreferences Editor { get; private set; } = new(null);
        public Spelling.SpellingWords SpellingWords { get; private set; } = new(null);
        public Appearance.AppearancePreferences Appearance { get; private set; } = new(null);
        public Setup.IntroductionPreferences Introduction { get; private set; } = new(null);
        public Setup.WorkspacePreferences Workspace { get; private set; } = null!;
        public Agents.AgentPreferences Agents { get; private set; } = new(null);
        public Cloud.CloudServiceLinks Cloud { get; private set; } = new(null, null, null);
        public override void Initialize() => AvaloniaXamlLoader.Load(this);
        void About_Click(object sender, EventArgs e)
        {
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime ||
                lifetime.MainWindow is not MainWindow { CanOpenApplicationWindows: true })
                return;
            // A second click brings the existing window forward instead of opening another.
            if (aboutWindow != null) { aboutWindow.Activate(); return; }
            aboutWindow = new Views.AboutWindow();
            // Clearing the field on close lets the next click create a fresh window.
            aboutWindow.Closed += delegate { aboutWindow = null; };
            aboutWindow.Show(lifetime.MainWindow);
        }
        void Settings_Click(object sender, EventArgs e)
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow window } &&
                window.CanOpenApplicationWindows)
                window.OpenSettings();
        }
        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                if (OperatingSystem.IsWindows())
                    installerGuard = new(false, "Belretor.Desktop.Running");
                Localization.L10n.Current.Configure(new(Localization.LanguagePreferences.DefaultPath));
                Updates = global::Belretor.Desktop.Updates.DesktopUpdateService.Create();
                desktop.Exit += delegate { Updates.Dispose(); installerGuard?.Dispose(); };
                Editor = new(Editing.EditorPreferences.DefaultPath);
                SpellingWords = new(Spelling.SpellingWords.DefaultPath);
                Appearance = new(global::Belretor.Desktop.Appearance.AppearancePreferences.DefaultPath);
                Introduction = new(Setup.IntroductionPreferences.DefaultPath);
                Workspace = new(Setup.WorkspacePreferences.DefaultPath);
                Agents = new(global::Belretor.Desktop.Agents.AgentPreferences.DefaultPath);
                Cloud = global::Belretor.Desktop.Cloud.CloudServiceLinks.FromEnvironment();
                // Must follow loading Appearance, which supplies the saved variant.
                RequestedThemeVariant = Appearance.Variant;

                // A null argument list is passed on as an empty array.
                desktop.MainWindow = new MainWindow(desktop.Args ?? []);
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
