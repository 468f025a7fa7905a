/*
 * Builds the main window's whole visual tree in code. A four-row root grid holds the header, a
 * stack of banners, a five-column desk and a footer, and hidden workspace views share the desk's
 * row so that showing one covers it. Each control passed through Named is registered in a private
 * name scope, and that scope is attached to the window only at the end of construction. Colours
 * come from resource bindings, live values from path bindings on the DataContext, and labels from
 * translation keys. Most buttons share Command_Click and are told apart by their Tag string.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using AvaloniaEdit;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Views;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Collects every name given through Named. It is set on the window and sealed with Complete
    /// only after all controls exist, so lookups by name work after InitializeComponent returns.
    /// </summary>
    private readonly NameScope _layoutNames = new();

    private Border WindowHeader, LibraryDivider, ContinuityProgressBanner, UpdateBanner, CloudChoiceBanner,
        LibraryPane, FormattingBar, GuidancePane, DeskFooter;
    private Grid DeskActions, DeskGrid, ManuscriptColumn, EditorHost, SpellingToolsHost;
    private StackPanel Brand, OtherHeaderActions, ManuscriptStack, Welcome, WritingToolsLinks, CloudAlert;
    private Button WritingBookshelfButton, ChaptersButton, BookToolsButton, ToolsButton, BookshelfButton,
        ReturnToDeskButton, SettingsButton, FocusButton, ContinuityGlobalStop, DismissNoticeButton,
        UseCloudChoiceButton, KeepLocalChoiceButton, SourceModeButton, PreviewSavedPassageButton,
        InsertSavedPassageButton, PreviewRevisionButton, RestoreRevisionButton, CheckSpellingButton,
        SeriesReferenceButton, InlineContextButton, CloudFooterRetry, CloudFooterDetails;
    private TextBlock BookMenuTitle, BookMenuIndicator, LibraryIdentity, ContinuityGlobalStatus, UpdateBannerText,
        CloudChoiceText, CloudChoiceLocal, CloudChoiceRemote, WelcomeCopy, SaveStatus, CloudFooter;
    private WrapPanel WelcomeActions;
    private BookIndexView BookIndex;
    private ComboBox BookPicker;
    private ListBox ChapterPicker, SavedPassagePicker, RevisionPicker;
    private GridSplitter ChaptersSplitter, ToolsSplitter;
    private TextBox ChapterTitle;
    private ScrollViewer ManuscriptScroll;
    private TextEditor Editor;
    private TabControl ToolsTabs;
    private TabItem ChatTab, SpellingTab;
    private readonly Panel NamePrompt = new() { IsVisible = false }, RenameBookPrompt = new() { IsVisible = false };
    private SelectionChatView SelectionChat;
    private SpellingView SpellingPanel;
    private Popup ReferencePopup;
    private BookToolsView BookTools;
    private BookshelfView Bookshelf;
    private SeriesWorkspaceView SeriesWorkspace;
    private ContinuityView Continuity;
    private PulseView Pulse;
    private SettingsView Settings;
    private IntroductionView Introduction;

    /// <summary>
    /// The order matters here. DeskGrid's side columns start at zero pixels, so at first only the
    /// star-sized manuscript column, with a minimum width of 480, takes space. The name scope is
    /// attached last, so any control created after that point would not be registered.
    /// </summary>
    private void InitializeComponent() {
        Title = "Belretor";
        Width = 1280;
        Height = 850;
        MinWidth = 940;
        MinHeight = 620;

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        Content = root;

        // Header
        WindowHeader = Named(new Border {
            Padding = new Thickness(22, 8, 22, 8),
            MinHeight = 52,
            BorderThickness = new Thickness(0, 0, 0, 1),
        }, "WindowHeader");
        WindowDecorationProperties.SetElementRole(WindowHeader, WindowDecorationsElementRole.TitleBar);
        BindResource(WindowHeader, Border.BackgroundProperty, "Paper");
        BindResource(WindowHeader, Border.BorderBrushProperty, "Rule");
        WindowHeader.Styles.Add(new Style(x => x.OfType<Button>()) {
            Setters = { new Setter(WindowDecorationProperties.ElementRoleProperty, WindowDecorationsElementRole.User) }
        });
        root.Children.Add(WindowHeader);

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        WindowHeader.Child = headerGrid;

        DeskActions = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 20 }, "DeskActions");
        Grid.SetColumnSpan(DeskActions, 3);
        headerGrid.Children.Add(DeskActions);

        var deskNavigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        DeskActions.Children.Add(deskNavigation);

        WritingBookshelfButton = Named(new Button { Classes = { "quiet" }, Tag = "Bookshelf" }, "WritingBookshelfButton");
        SetTranslated(WritingBookshelfButton, ContentControl.ContentProperty, "bookshelf");
        WritingBookshelfButton.Click += Command_Click;
        deskNavigation.Children.Add(WritingBookshelfButton);

        ChaptersButton = Named(new Button { Classes = { "quiet" }, Content = "Index", Tag = "Chapters" }, "ChaptersButton");
        ChaptersButton.Click += Command_Click;
        deskNavigation.Children.Add(ChaptersButton);

        BookToolsButton = Named(new Button {
            Classes = { "quiet" },
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 360,
        }, "BookToolsButton");
        Grid.SetColumn(BookToolsButton, 1);
        BookToolsButton.Click += BookMenu_Click;
        var bookMenuContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        BookMenuTitle = Named(new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300 }, "BookMenuTitle");
        bookMenuContent.Children.Add(BookMenuTitle);
        BookMenuIndicator = Named(new TextBlock {
            Text = "⌄",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        }, "BookMenuIndicator");
        bookMenuContent.Children.Add(BookMenuIndicator);
        BookToolsButton.Content = bookMenuContent;
        DeskActions.Children.Add(BookToolsButton);

        ToolsButton = Named(new Button { Classes = { "quiet" }, Content = "Chat", Tag = "WritingTools" }, "ToolsButton");
        Grid.SetColumn(ToolsButton, 2);
        ToolsButton.Click += Command_Click;
        DeskActions.Children.Add(ToolsButton);

        Brand = Named(new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 18,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        }, "Brand");
        headerGrid.Children.Add(Brand);
        Brand.Children.Add(new TextBlock {
            Text = "belretor",
            FontFamily = new FontFamily("Georgia"),
            FontSize = 21,
            VerticalAlignment = VerticalAlignment.Center,
        });
        LibraryDivider = Named(new Border { Width = 1, Height = 18, IsVisible = false }, "LibraryDivider");
        BindResource(LibraryDivider, Border.BackgroundProperty, "Rule");
        Brand.Children.Add(LibraryDivider);
        LibraryIdentity = Named(new TextBlock {
            Classes = { "muted" },
            FontSize = 12,
            MaxWidth = 220,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "LibraryIdentity");
        Brand.Children.Add(LibraryIdentity);

        OtherHeaderActions = Named(new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            IsVisible = false,
        }, "OtherHeaderActions");
        Grid.SetColumn(OtherHeaderActions, 2);
        headerGrid.Children.Add(OtherHeaderActions);

        BookshelfButton = Named(new Button { Classes = { "quiet" }, Tag = "Bookshelf" }, "BookshelfButton");
        SetTranslated(BookshelfButton, ContentControl.ContentProperty, "bookshelf");
        BookshelfButton.Click += Command_Click;
        OtherHeaderActions.Children.Add(BookshelfButton);

        ReturnToDeskButton = Named(new Button { Classes = { "quiet" }, IsVisible = false }, "ReturnToDeskButton");
        SetTranslated(ReturnToDeskButton, ContentControl.ContentProperty, "back-to-writing");
        ReturnToDeskButton.Click += ReturnToDesk_Click;
        OtherHeaderActions.Children.Add(ReturnToDeskButton);

        SettingsButton = Named(new Button { Classes = { "quiet" }, Tag = "Settings" }, "SettingsButton");
        SetTranslated(SettingsButton, ContentControl.ContentProperty, "settings-74a883");
        SettingsButton.Click += Command_Click;
        OtherHeaderActions.Children.Add(SettingsButton);

        FocusButton = Named(new Button { IsVisible = false, Tag = "Focus" }, "FocusButton");
        FocusButton.Click += Command_Click;
        OtherHeaderActions.Children.Add(FocusButton);

        // Banners
        var banners = new StackPanel();
        Grid.SetRow(banners, 1);
        root.Children.Add(banners);

        ContinuityProgressBanner = Named(new Border {
            IsVisible = false,
            Padding = new Thickness(22, 6, 22, 6),
            BorderThickness = new Thickness(0, 0, 0, 1),
        }, "ContinuityProgressBanner");
        BindResource(ContinuityProgressBanner, Border.BackgroundProperty, "Panel");
        BindResource(ContinuityProgressBanner, Border.BorderBrushProperty, "Rule");
        banners.Children.Add(ContinuityProgressBanner);
        var continuityGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        ContinuityProgressBanner.Child = continuityGrid;
        ContinuityGlobalStatus = Named(new TextBlock {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        }, "ContinuityGlobalStatus");
        continuityGrid.Children.Add(ContinuityGlobalStatus);
        ContinuityGlobalStop = Named(new Button { Classes = { "quiet" } }, "ContinuityGlobalStop");
        Grid.SetColumn(ContinuityGlobalStop, 1);
        SetTranslated(ContinuityGlobalStop, ContentControl.ContentProperty, "selection-cae7d57bc067");
        ContinuityGlobalStop.Click += StopContinuityAnalysis_Click;
        continuityGrid.Children.Add(ContinuityGlobalStop);

        UpdateBanner = Named(new Border {
            IsVisible = false,
            Padding = new Thickness(22, 6, 22, 6),
            BorderThickness = new Thickness(0, 0, 0, 1),
        }, "UpdateBanner");
        BindResource(UpdateBanner, Border.BackgroundProperty, "Panel");
        BindResource(UpdateBanner, Border.BorderBrushProperty, "Rule");
        banners.Children.Add(UpdateBanner);
        var updateGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        UpdateBanner.Child = updateGrid;
        UpdateBannerText = Named(new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 }, "UpdateBannerText");
        updateGrid.Children.Add(UpdateBannerText);
        var showUpdateButton = new Button { Classes = { "quiet" } };
        Grid.SetColumn(showUpdateButton, 1);
        SetTranslated(showUpdateButton, ContentControl.ContentProperty, "see-update");
        showUpdateButton.Click += ShowUpdate_Click;
        updateGrid.Children.Add(showUpdateButton);
        var dismissUpdateButton = new Button { Classes = { "quiet" } };
        Grid.SetColumn(dismissUpdateButton, 2);
        SetTranslated(dismissUpdateButton, ContentControl.ContentProperty, "later");
        dismissUpdateButton.Click += DismissUpdate_Click;
        updateGrid.Children.Add(dismissUpdateButton);

        var noticeBanner = new Border { Padding = new Thickness(22, 10, 22, 10) };
        BindResource(noticeBanner, Border.BackgroundProperty, "Notice");
        BindPath(noticeBanner, Visual.IsVisibleProperty, "HasNotice");
        banners.Children.Add(noticeBanner);
        var noticeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        noticeBanner.Child = noticeGrid;
        var noticeText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        BindResource(noticeText, TextBlock.ForegroundProperty, "NoticeInk");
        BindPath(noticeText, TextBlock.TextProperty, "Notice");
        noticeGrid.Children.Add(noticeText);
        DismissNoticeButton = Named(new Button { Classes = { "quiet" }, Content = "Dismiss" }, "DismissNoticeButton");
        Grid.SetColumn(DismissNoticeButton, 1);
        DismissNoticeButton.Click += DismissNotice_Click;
        AutomationProperties.SetName(DismissNoticeButton, "Dismiss notice");
        noticeGrid.Children.Add(DismissNoticeButton);

        CloudChoiceBanner = Named(new Border { IsVisible = false, Padding = new Thickness(22, 10, 22, 10) }, "CloudChoiceBanner");
        BindResource(CloudChoiceBanner, Border.BackgroundProperty, "Notice");
        banners.Children.Add(CloudChoiceBanner);
        var cloudChoice = new StackPanel { Spacing = 8 };
        CloudChoiceBanner.Child = cloudChoice;
        CloudChoiceText = Named(new TextBlock { TextWrapping = TextWrapping.Wrap }, "CloudChoiceText");
        BindResource(CloudChoiceText, TextBlock.ForegroundProperty, "NoticeInk");
        cloudChoice.Children.Add(CloudChoiceText);
        CloudChoiceLocal = Named(new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 48,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "CloudChoiceLocal");
        BindResource(CloudChoiceLocal, TextBlock.ForegroundProperty, "NoticeInk");
        cloudChoice.Children.Add(CloudChoiceLocal);
        CloudChoiceRemote = Named(new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 48,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "CloudChoiceRemote");
        BindResource(CloudChoiceRemote, TextBlock.ForegroundProperty, "NoticeInk");
        cloudChoice.Children.Add(CloudChoiceRemote);
        var cloudChoiceActions = new WrapPanel { Classes = { "actions" } };
        cloudChoice.Children.Add(cloudChoiceActions);
        UseCloudChoiceButton = Named(new Button { Content = "Use Cloud version" }, "UseCloudChoiceButton");
        UseCloudChoiceButton.Click += UseCloudChoice_Click;
        cloudChoiceActions.Children.Add(UseCloudChoiceButton);
        KeepLocalChoiceButton = Named(new Button { Content = "Keep this computer's version" }, "KeepLocalChoiceButton");
        KeepLocalChoiceButton.Click += KeepLocalChoice_Click;
        cloudChoiceActions.Children.Add(KeepLocalChoiceButton);

        // Desk
        DeskGrid = Named(new Grid(), "DeskGrid");
        Grid.SetRow(DeskGrid, 2);
        DeskGrid.ColumnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Pixel));
        DeskGrid.ColumnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Pixel));
        DeskGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 480 });
        DeskGrid.ColumnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Pixel));
        DeskGrid.ColumnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Pixel));
        root.Children.Add(DeskGrid);

        LibraryPane = Named(new Border {
            IsVisible = false,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(12, 16, 12, 16),
        }, "LibraryPane");
        BindPath(LibraryPane, InputElement.IsEnabledProperty, "!Busy");
        BindResource(LibraryPane, Border.BackgroundProperty, "Panel");
        BindResource(LibraryPane, Border.BorderBrushProperty, "Rule");
        DeskGrid.Children.Add(LibraryPane);

        BookIndex = Named(new BookIndexView(), "BookIndex");
        LibraryPane.Child = BookIndex;
        var chaptersContent = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        BookIndex.ChaptersContent = chaptersContent;

        BookPicker = Named(new ComboBox { IsVisible = false }, "BookPicker");
        BindPath(BookPicker, ItemsControl.ItemsSourceProperty, "Books");
        BookPicker.SelectionChanged += Book_Changed;
        chaptersContent.Children.Add(BookPicker);

        ChapterPicker = Named(new ListBox(), "ChapterPicker");
        Grid.SetRow(ChapterPicker, 0);
        BindPath(ChapterPicker, ItemsControl.ItemsSourceProperty, "Chapters");
        ChapterPicker.SelectionChanged += Chapter_Changed;
        SetTranslated(ChapterPicker, AutomationProperties.NameProperty, "chapters");
        ChapterPicker.ItemTemplate = TitleWordCountTemplate;
        chaptersContent.Children.Add(ChapterPicker);

        var newChapterButton = new Button {
            Classes = { "quiet" },
            Tag = "NewChapter",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8),
        };
        Grid.SetRow(newChapterButton, 1);
        SetTranslated(newChapterButton, ContentControl.ContentProperty, "chapter");
        newChapterButton.Click += Command_Click;
        chaptersContent.Children.Add(newChapterButton);

        ChaptersSplitter = Named(new GridSplitter {
            Classes = { "sidebarSplitter" },
            IsVisible = false,
            ResizeDirection = GridResizeDirection.Columns,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
        }, "ChaptersSplitter");
        Grid.SetColumn(ChaptersSplitter, 1);
        SetTranslated(ChaptersSplitter, AutomationProperties.NameProperty, "chapters");
        DeskGrid.Children.Add(ChaptersSplitter);

        // Manuscript
        ManuscriptColumn = Named(new Grid {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(48, 44, 48, 28),
            MaxWidth = 656,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "ManuscriptColumn");
        Grid.SetColumn(ManuscriptColumn, 2);
        DeskGrid.Children.Add(ManuscriptColumn);

        var chapterHeader = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 24) };
        BindPath(chapterHeader, Visual.IsVisibleProperty, "HasChapter");
        ManuscriptColumn.Children.Add(chapterHeader);

        FormattingBar = Named(new Border { IsVisible = false }, "FormattingBar");
        SetTranslated(FormattingBar, AutomationProperties.NameProperty, "show-formatting");
        chapterHeader.Children.Add(FormattingBar);
        var formatting = new WrapPanel { Orientation = Orientation.Horizontal };
        formatting.Styles.Add(new Style(x => x.OfType<Button>()) {
            Setters = { new Setter(InputElement.FocusableProperty, false) }
        });
        FormattingBar.Child = formatting;

        var boldButton = FormattingButton("B", "Bold", "bold");
        boldButton.FontWeight = FontWeight.Bold;
        formatting.Children.Add(boldButton);
        var italicButton = FormattingButton("I", "Italic", "italic");
        italicButton.FontStyle = FontStyle.Italic;
        formatting.Children.Add(italicButton);
        formatting.Children.Add(FormattingButton(
            new TextBlock { Text = "U", TextDecorations = TextDecorations.Underline }, "Underline", "underline"));
        formatting.Children.Add(FormattingSeparator());
        formatting.Children.Add(FormattingButton("H1", "Heading1", "heading-1"));
        formatting.Children.Add(FormattingButton("H2", "Heading2", "heading-2"));
        formatting.Children.Add(FormattingButton("H3", "Heading3", "heading-3"));
        formatting.Children.Add(FormattingSeparator());
        formatting.Children.Add(FormattingButton("”", "BlockQuote", "block-quote"));
        formatting.Children.Add(FormattingButton("•", "BulletList", "bullet-list"));
        formatting.Children.Add(FormattingButton("* * *", "SceneBreak", "scene-break"));
        formatting.Children.Add(FormattingButton("</>", "InlineCode", "inline-code"));
        formatting.Children.Add(FormattingButton("↗", "Link", "link"));

        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        chapterHeader.Children.Add(titleRow);

        ChapterTitle = Named(new TextBox {
            Classes = { "chapterTitle" },
            FontFamily = new FontFamily("Georgia"),
            FontSize = 25,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 4),
        }, "ChapterTitle");
        SetTranslated(ChapterTitle, TextBox.PlaceholderTextProperty, "chapter-title");
        SetTranslated(ChapterTitle, AutomationProperties.NameProperty, "chapter-title");
        ChapterTitle.TextChanged += Title_Changed;
        BindPath(ChapterTitle, InputElement.IsEnabledProperty, "HasChapter");
        titleRow.Children.Add(ChapterTitle);

        SourceModeButton = Named(new Button {
            Classes = { "quiet", "compact" },
            Tag = "SourceMode",
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        }, "SourceModeButton");
        Grid.SetColumn(SourceModeButton, 1);
        SetTranslated(SourceModeButton, ContentControl.ContentProperty, "source");
        SourceModeButton.Click += Command_Click;
        SetTranslated(SourceModeButton, AutomationProperties.NameProperty, "show-hide-markdown-source");
        titleRow.Children.Add(SourceModeButton);

        EditorHost = Named(new Grid(), "EditorHost");
        Grid.SetRow(EditorHost, 1);
        ManuscriptColumn.Children.Add(EditorHost);

        ManuscriptScroll = Named(new ScrollViewer {
            IsVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Background = Brushes.Transparent,
        }, "ManuscriptScroll");
        ManuscriptStack = Named(new StackPanel(), "ManuscriptStack");
        ManuscriptScroll.Content = ManuscriptStack;
        EditorHost.Children.Add(ManuscriptScroll);

        Editor = Named(new TextEditor {
            FontFamily = new FontFamily("Georgia"),
            FontSize = 18,
            Background = Brushes.Transparent,
            ShowLineNumbers = false,
            WordWrap = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        }, "Editor");
        SetTranslated(Editor, AutomationProperties.NameProperty, "manuscript-d16bb3");
        BindResource(Editor, TemplatedControl.ForegroundProperty, "Ink");
        BindPath(Editor, InputElement.IsEnabledProperty, "HasChapter");
        EditorHost.Children.Add(Editor);

        Welcome = Named(new StackPanel {
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 20,
        }, "Welcome");
        EditorHost.Children.Add(Welcome);
        var welcomeLabel = new TextBlock { Classes = { "label" }, TextWrapping = TextWrapping.Wrap };
        SetTranslated(welcomeLabel, TextBlock.TextProperty, "your-writing-space");
        Welcome.Children.Add(welcomeLabel);
        var welcomeHeading = new TextBlock {
            FontFamily = new FontFamily("Georgia"),
            FontSize = 32,
            TextWrapping = TextWrapping.Wrap,
        };
        SetTranslated(welcomeHeading, TextBlock.TextProperty, "ready-to-write");
        Welcome.Children.Add(welcomeHeading);
        WelcomeCopy = Named(new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 23,
            Classes = { "muted" },
        }, "WelcomeCopy");
        SetTranslated(WelcomeCopy, TextBlock.TextProperty, "create-a-library-or-open-an-existing-04b0d9");
        Welcome.Children.Add(WelcomeCopy);
        WelcomeActions = Named(new WrapPanel { Orientation = Orientation.Horizontal }, "WelcomeActions");
        Welcome.Children.Add(WelcomeActions);
        var welcomeFooter = new Border {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 18, 0, 0),
        };
        BindResource(welcomeFooter, Border.BorderBrushProperty, "Rule");
        var welcomeFooterText = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            Classes = { "muted" },
            FontSize = 12,
            LineHeight = 20,
        };
        SetTranslated(welcomeFooterText, TextBlock.TextProperty, "desktop-preview-markdown-editor-import-export-and");
        welcomeFooter.Child = welcomeFooterText;
        Welcome.Children.Add(welcomeFooter);

        ToolsSplitter = Named(new GridSplitter {
            Classes = { "sidebarSplitter" },
            IsVisible = false,
            ResizeDirection = GridResizeDirection.Columns,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
        }, "ToolsSplitter");
        Grid.SetColumn(ToolsSplitter, 3);
        SetTranslated(ToolsSplitter, AutomationProperties.NameProperty, "writing-tools");
        DeskGrid.Children.Add(ToolsSplitter);

        // Writing tools
        GuidancePane = Named(new Border {
            IsVisible = false,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(12, 16, 12, 16),
        }, "GuidancePane");
        Grid.SetColumn(GuidancePane, 4);
        BindResource(GuidancePane, Border.BorderBrushProperty, "Rule");
        BindResource(GuidancePane, Border.BackgroundProperty, "Panel");
        DeskGrid.Children.Add(GuidancePane);

        var guidance = new Grid();
        GuidancePane.Child = guidance;

        var writingTools = new Grid { IsVisible = false, RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        guidance.Children.Add(writingTools);
        var writingToolsLabel = new TextBlock {
            Classes = { "label" },
            Margin = new Thickness(10, 0, 0, 14),
            TextWrapping = TextWrapping.Wrap,
        };
        SetTranslated(writingToolsLabel, TextBlock.TextProperty, "writing-tools");
        writingTools.Children.Add(writingToolsLabel);

        ToolsTabs = Named(new TabControl(), "ToolsTabs");
        Grid.SetRow(ToolsTabs, 1);
        writingTools.Children.Add(ToolsTabs);

        var savedPassagesTab = new TabItem();
        SetTranslated(savedPassagesTab, HeaderedContentControl.HeaderProperty, "saved-passages");
        ToolsTabs.Items.Add(savedPassagesTab);
        var savedPassages = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        savedPassagesTab.Content = savedPassages;

        var savedPassagesIntro = new StackPanel { Spacing = 8, Margin = new Thickness(0, 24, 0, 16) };
        savedPassages.Children.Add(savedPassagesIntro);
        var savedPassagesTitle = new TextBlock { Classes = { "panelTitle" }, TextWrapping = TextWrapping.Wrap };
        SetTranslated(savedPassagesTitle, TextBlock.TextProperty, "keep-text-for-later");
        savedPassagesIntro.Children.Add(savedPassagesTitle);
        var savedPassagesHint = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Classes = { "muted" },
            FontSize = 12,
        };
        SetTranslated(savedPassagesHint, TextBlock.TextProperty, "move-selected-text-here-to-keep-it");
        savedPassagesIntro.Children.Add(savedPassagesHint);

        var moveSavedPassageButton = new Button {
            Tag = "MoveSavedPassage",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 16),
        };
        Grid.SetRow(moveSavedPassageButton, 1);
        SetTranslated(moveSavedPassageButton, ContentControl.ContentProperty, "move-selection-here");
        SetTranslated(moveSavedPassageButton, AutomationProperties.NameProperty, "move-selection-to-saved-passages");
        moveSavedPassageButton.Click += Command_Click;
        savedPassages.Children.Add(moveSavedPassageButton);

        var savedPassageList = new Grid();
        Grid.SetRow(savedPassageList, 2);
        savedPassages.Children.Add(savedPassageList);
        SavedPassagePicker = Named(new ListBox(), "SavedPassagePicker");
        BindPath(SavedPassagePicker, ItemsControl.ItemsSourceProperty, "SavedPassages");
        SavedPassagePicker.SelectionChanged += SavedPassage_Changed;
        SetTranslated(SavedPassagePicker, AutomationProperties.NameProperty, "saved-passages");
        SavedPassagePicker.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSearchHitTemplate());
        savedPassageList.Children.Add(SavedPassagePicker);
        var savedPassagesEmpty = new TextBlock {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12),
        };
        BindPath(savedPassagesEmpty, Visual.IsVisibleProperty, "!HasSavedPassages");
        BindPath(savedPassagesEmpty, TextBlock.TextProperty, "SavedPassagesEmptyMessage");
        savedPassageList.Children.Add(savedPassagesEmpty);

        var savedPassageActions = new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 16, 0, 0),
        };
        Grid.SetRow(savedPassageActions, 3);
        savedPassages.Children.Add(savedPassageActions);
        PreviewSavedPassageButton = Named(new Button {
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "PreviewSavedPassageButton");
        SetTranslated(PreviewSavedPassageButton, ContentControl.ContentProperty, "preview");
        PreviewSavedPassageButton.Click += PreviewSavedPassage_Click;
        savedPassageActions.Children.Add(PreviewSavedPassageButton);
        InsertSavedPassageButton = Named(new Button {
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "InsertSavedPassageButton");
        Grid.SetColumn(InsertSavedPassageButton, 1);
        SetTranslated(InsertSavedPassageButton, ContentControl.ContentProperty, "insert-at-cursor");
        InsertSavedPassageButton.Click += InsertSavedPassage_Click;
        savedPassageActions.Children.Add(InsertSavedPassageButton);

        var revisionsTab = new TabItem();
        SetTranslated(revisionsTab, HeaderedContentControl.HeaderProperty, "revisions");
        ToolsTabs.Items.Add(revisionsTab);
        var revisions = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        revisionsTab.Content = revisions;

        var revisionsIntro = new StackPanel { Spacing = 8, Margin = new Thickness(0, 24, 0, 16) };
        revisions.Children.Add(revisionsIntro);
        var revisionsTitle = new TextBlock { Classes = { "panelTitle" }, TextWrapping = TextWrapping.Wrap };
        SetTranslated(revisionsTitle, TextBlock.TextProperty, "earlier-drafts");
        revisionsIntro.Children.Add(revisionsTitle);
        var revisionsHint = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            FontSize = 12,
            Classes = { "muted" },
        };
        SetTranslated(revisionsHint, TextBlock.TextProperty, "restore-an-earlier-version-your-current-draft");
        revisionsIntro.Children.Add(revisionsHint);

        RevisionPicker = Named(new ListBox(), "RevisionPicker");
        Grid.SetRow(RevisionPicker, 1);
        BindPath(RevisionPicker, ItemsControl.ItemsSourceProperty, "Revisions");
        RevisionPicker.SelectionChanged += Revision_Changed;
        SetTranslated(RevisionPicker, AutomationProperties.NameProperty, "saved-revisions");
        RevisionPicker.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildRevisionTemplate());
        revisions.Children.Add(RevisionPicker);

        var revisionActions = new StackPanel { Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };
        Grid.SetRow(revisionActions, 2);
        revisions.Children.Add(revisionActions);
        PreviewRevisionButton = Named(new Button {
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "PreviewRevisionButton");
        SetTranslated(PreviewRevisionButton, ContentControl.ContentProperty, "preview-selected-revision");
        PreviewRevisionButton.Click += PreviewRevision_Click;
        revisionActions.Children.Add(PreviewRevisionButton);
        RestoreRevisionButton = Named(new Button {
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "RestoreRevisionButton");
        SetTranslated(RestoreRevisionButton, ContentControl.ContentProperty, "restore-selected-revision");
        RestoreRevisionButton.Click += RestoreRevision_Click;
        revisionActions.Children.Add(RestoreRevisionButton);

        ChatTab = Named(new TabItem { Header = "Chat" }, "ChatTab");
        ToolsTabs.Items.Add(ChatTab);

        SpellingTab = Named(new TabItem { IsVisible = false }, "SpellingTab");
        SetTranslated(SpellingTab, HeaderedContentControl.HeaderProperty, "spelling-title");
        ToolsTabs.Items.Add(SpellingTab);

        WritingToolsLinks = Named(new StackPanel { Spacing = 4, Margin = new Thickness(0, 18, 0, 0) }, "WritingToolsLinks");
        Grid.SetRow(WritingToolsLinks, 2);
        writingTools.Children.Add(WritingToolsLinks);

        var askAgentButton = ToolLinkButton("AskAgent", "agent-ask");
        WritingToolsLinks.Children.Add(askAgentButton);
        CheckSpellingButton = Named(ToolLinkButton("CheckSpelling", "spelling-check"), "CheckSpellingButton");
        WritingToolsLinks.Children.Add(CheckSpellingButton);
        SeriesReferenceButton = Named(ToolLinkButton("SeriesReference", "characters-and-lore"), "SeriesReferenceButton");
        WritingToolsLinks.Children.Add(SeriesReferenceButton);
        InlineContextButton = Named(ToolLinkButton("InlineContext", "show-context-at-cursor"), "InlineContextButton");
        WritingToolsLinks.Children.Add(InlineContextButton);

        SelectionChat = Named(new SelectionChatView(), "SelectionChat");
        guidance.Children.Add(SelectionChat);

        SpellingToolsHost = Named(new Grid { IsVisible = false }, "SpellingToolsHost");
        SpellingPanel = Named(new SpellingView(), "SpellingPanel");
        SpellingToolsHost.Children.Add(SpellingPanel);
        guidance.Children.Add(SpellingToolsHost);

        // Overlays and workspaces
        ReferencePopup = Named(new Popup {
            IsLightDismissEnabled = true,
            OverlayDismissEventPassThrough = true,
            TakesFocusFromNativeControl = false,
            ShouldUseOverlayLayer = true,
        }, "ReferencePopup");
        Grid.SetRowSpan(ReferencePopup, 4);
        root.Children.Add(ReferencePopup);

        BookTools = Named(new BookToolsView { IsVisible = false }, "BookTools");
        Grid.SetRow(BookTools, 2);
        root.Children.Add(BookTools);

        Bookshelf = Named(new BookshelfView { IsVisible = false }, "Bookshelf");
        Grid.SetRow(Bookshelf, 2);
        root.Children.Add(Bookshelf);

        SeriesWorkspace = Named(new SeriesWorkspaceView { IsVisible = false }, "SeriesWorkspace");
        Grid.SetRow(SeriesWorkspace, 2);
        root.Children.Add(SeriesWorkspace);

        Continuity = Named(new ContinuityView { IsVisible = false }, "Continuity");
        Grid.SetRow(Continuity, 2);
        root.Children.Add(Continuity);

        Pulse = Named(new PulseView { IsVisible = false }, "Pulse");
        Grid.SetRow(Pulse, 2);
        root.Children.Add(Pulse);

        Settings = Named(new SettingsView { IsVisible = false }, "Settings");
        Grid.SetRow(Settings, 2);
        root.Children.Add(Settings);

        Introduction = Named(new IntroductionView { IsVisible = false }, "Introduction");
        Grid.SetRow(Introduction, 2);
        root.Children.Add(Introduction);

        // Footer
        DeskFooter = Named(new Border {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(22, 4, 22, 4),
        }, "DeskFooter");
        Grid.SetRow(DeskFooter, 3);
        BindResource(DeskFooter, Border.BorderBrushProperty, "Rule");
        root.Children.Add(DeskFooter);

        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 12 };
        DeskFooter.Child = footerGrid;

        SaveStatus = Named(new TextBlock {
            Classes = { "muted" },
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 280,
        }, "SaveStatus");
        BindPath(SaveStatus, TextBlock.TextProperty, "Status");
        footerGrid.Children.Add(SaveStatus);

        CloudAlert = Named(new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        }, "CloudAlert");
        Grid.SetColumn(CloudAlert, 1);
        footerGrid.Children.Add(CloudAlert);
        CloudFooter = Named(new TextBlock {
            Classes = { "cloudAlert" },
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 360,
        }, "CloudFooter");
        CloudAlert.Children.Add(CloudFooter);
        CloudFooterRetry = Named(new Button {
            Classes = { "quiet", "compact" },
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        }, "CloudFooterRetry");
        CloudFooterRetry.Click += CloudFooterRetry_Click;
        SetTranslated(CloudFooterRetry, AutomationProperties.NameProperty, "continuity-retry");
        CloudAlert.Children.Add(CloudFooterRetry);
        CloudFooterDetails = Named(new Button {
            Classes = { "quiet", "compact" },
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        }, "CloudFooterDetails");
        CloudFooterDetails.Click += CloudFooterDetails_Click;
        SetTranslated(CloudFooterDetails, AutomationProperties.NameProperty, "see-cloud-details");
        CloudAlert.Children.Add(CloudFooterDetails);

        var reloadButton = new Button();
        Grid.SetColumn(reloadButton, 2);
        SetTranslated(reloadButton, ContentControl.ContentProperty, "reload-disk-version-bffba5");
        BindPath(reloadButton, Visual.IsVisibleProperty, "HasConflict");
        reloadButton.Click += Reload_Click;
        footerGrid.Children.Add(reloadButton);

        var wordCount = new TextBlock {
            Classes = { "muted" },
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(wordCount, 3);
        BindPath(wordCount, TextBlock.TextProperty, "WordCount");
        footerGrid.Children.Add(wordCount);

        NameScope.SetNameScope(this, _layoutNames);
        _layoutNames.Complete();
    }

    /// <summary>
    /// Tag is the command name that Command_Click reads, and nameKey only sets the accessible name,
    /// because the visible content is a glyph. For example, ("B", "Bold", "bold") shows "B", sends
    /// "Bold" and is announced through the "bold" key.
    /// </summary>
    private Button FormattingButton(object content, string tag, string nameKey) {
        var button = new Button {
            Classes = { "quiet", "compact" },
            Content = content,
            Tag = tag,
            Margin = new Thickness(0, 0, 4, 4),
        };
        button.Click += Command_Click;
        SetTranslated(button, AutomationProperties.NameProperty, nameKey);
        return button;
    }

    /// <summary>
    /// Draws a thin vertical rule between groups of formatting buttons, using the theme's "Rule"
    /// brush.
    /// </summary>
    private static Border FormattingSeparator() {
        var separator = new Border {
            Width = 1,
            Height = 16,
            Margin = new Thickness(4, 6, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(separator, Border.BackgroundProperty, "Rule");
        return separator;
    }

    private Button ToolLinkButton(string tag, string contentKey) {
        var button = new Button {
            Classes = { "quiet" },
            Tag = tag,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        SetTranslated(button, ContentControl.ContentProperty, contentKey);
        button.Click += Command_Click;
        return button;
    }

    /// <summary>
    /// Sets Name and registers the element in the window's scope, so each name must be unique in
    /// this layout.
    /// </summary>
    private T Named<T>(T element, string name) where T : StyledElement {
        element.Name = name;
        _layoutNames.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binds to a resource observable rather than a fixed value, so the property follows resource
    /// changes such as a theme switch.
    /// </summary>
    private static T BindResource<T>(T control, AvaloniaProperty property, string key) where T : Control {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    /// <summary>
    /// The path is resolved against the DataContext at runtime, and a leading "!", as in "!Busy",
    /// negates the boolean value.
    /// </summary>
    private static T BindPath<T>(T target, AvaloniaProperty property, string path) where T : AvaloniaObject {
        target.Bind(property, new ReflectionBinding(path));
        return target;
    }

    /// <summary>
    /// Runs the translation markup extension by hand. If it returns a binding, the text can update
    /// live; any other result is set once.
    /// </summary>
    private static T SetTranslated<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject {
        object value = new TrExtension(key).ProvideValue(new TranslationTarget(target, property));
        if(value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }

    /// <summary>
    /// Gives the markup extension its target object and property. GetService returns this object
    /// only for interfaces it implements and returns null for any other service.
    /// </summary>
    private sealed class TranslationTarget(object target, object property) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject => target;
        public object TargetProperty => property;
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
