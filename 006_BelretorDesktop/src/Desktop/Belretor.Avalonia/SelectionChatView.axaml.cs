/*
 * Builds the chat panel's control tree in code: styles for disclosure toggles, chat bubbles and
 * the composer, then a three-row grid with a header and chat menu, a scrolling conversation, and
 * the composer with status lines below. Each named control is stored in a field and registered in
 * a local name scope. Its events are wired to handlers, and the scope is attached and completed
 * last. Localized and BindResource attach text and brushes as bindings where they can.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : UserControl
{
    /// <summary>
    /// These fields stay null until InitializeComponent assigns them while building the tree, so
    /// nothing may read them before it runs.
    /// </summary>
    private Button NewChatButton;
    private Button ChatMenuButton;
    private Button HistoryButton;
    private Button ClearChatButton;
    private Button ContextButton;
    private Button SetupButton;
    private Button PendingProposalsButton;
    private Expander RetainedProposals;
    private ProposalQueueView ReviewQueue;
    private Button CloseChatButton;
    private ComboBox AgentPicker;
    private LiveStatusTextBlock ModelText;
    private LiveStatusTextBlock ConnectionText;
    private ComboBox ActionPicker;
    private StackPanel ClearConfirmation;
    private TextBlock ClearExplanation;
    private Button ConfirmClearButton;
    private Button CancelClearButton;
    private ComboBox ConversationHistory;
    private ScrollViewer ConversationScroll;
    private Button EarlierButton;
    private TextBlock EmptyConversation;
    private StackPanel ConversationPanel;
    private StackPanel ProposalsPanel;
    private ContentControl RouteCardHost;
    private StackPanel PendingTurn;
    private TextBlock PendingSourceText;
    private TextBlock PendingQuestionText;
    private TextBox ReplyText;
    private StackPanel PendingReportCards;
    private Border ComposerCard;
    private Expander PassageCard;
    private TextBlock SourceText;
    private TextBox PassageText;
    private LiveStatusTextBlock ScopeSummary;
    private TextBlock ScopeText;
    private Button ScopePicker;
    private Expander RequestTools;
    private TextBox TargetSearch;
    private ComboBox TargetPicker;
    private Expander ContinuityContextDisclosure;
    private ContentControl ContextControlsHost;
    private Button RephraseButton;
    private Button RemoveContextButton;
    private ContentControl AttachedContextHost;
    private ChatComposer QuestionText;
    private Button AttachButton;
    private Button StopButton;
    private Button SendButton;
    private TextBlock SendHint;
    private LiveStatusTextBlock ReadinessText;
    private Button ConnectionActionButton;
    private Button RetryButton;
    private LiveStatusTextBlock StatusText;
    private ProgressBar Progress;

    /// <summary>
    /// Selectors that match by name, such as AgentPicker and QuestionText, rely on the names set
    /// through Named. The handlers are wired after the tree is built because only then are the
    /// fields assigned.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        var chatDisclosure = CreateDisclosureExpanderTheme();
        Resources.Add("ChatDisclosure", chatDisclosure);

        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chatDisclosureToggle"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 32d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(2, 4, 2, 4)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("MutedInk")),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.TemplateProperty, CreateChevronHeaderTemplate()),
            },
        });
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chatDisclosureToggle").Class(":checked")
            .Template().OfType<TextBlock>().Name("Chevron"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, new RotateTransform(90)),
            },
        });
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chatDisclosureToggle").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Hover")),
            },
        });
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chatDisclosureToggle").Class(":focus-visible"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Accent")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("chatBubble"))
        {
            Setters =
            {
                new Setter(Border.PaddingProperty, new Thickness(2, 8, 2, 8)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("chatAuthor"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Surface")),
                new Setter(Border.PaddingProperty, new Thickness(12)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Layoutable.MarginProperty, new Thickness(24, 0, 0, 0)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("chatProposal"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Surface")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Rule")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.PaddingProperty, new Thickness(12)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
            },
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>().Name("AgentPicker"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 5, 4, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBox>().Name("QuestionText"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(2, 7, 2, 7)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Name("ComposerCard").Class(":focus-within"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent")),
            },
        });

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 8,
            Children =
            {
                new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                            ColumnSpacing = 3,
                            Children =
                            {
                                Localized(
                                    new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 15 },
                                    TextBlock.TextProperty,
                                    "selection-460b3a7da007"),
                                (NewChatButton = Named(
                                    new Button { [Grid.ColumnProperty] = 1, Classes = { "quiet" }, FontSize = 12 },
                                    "NewChatButton")),
                                (ChatMenuButton = Named(
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "quiet" },
                                        FontSize = 16,
                                        Flyout = new Flyout
                                        {
                                            Content = new ScrollViewer
                                            {
                                                MaxHeight = 500,
                                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                Content = new StackPanel
                                                {
                                                    Spacing = 8,
                                                    Width = 270,
                                                    Children =
                                                    {
                                                        (HistoryButton = Named(new Button { Classes = { "quiet" } }, "HistoryButton")),
                                                        (ClearChatButton = Named(new Button { Classes = { "quiet" } }, "ClearChatButton")),
                                                        (ContextButton = Named(new Button { Classes = { "quiet" } }, "ContextButton")),
                                                        (SetupButton = Named(new Button { Classes = { "quiet" }, FontSize = 12 }, "SetupButton")),
                                                        (PendingProposalsButton = Named(
                                                            new Button { IsVisible = false, Classes = { "quiet" } },
                                                            "PendingProposalsButton")),
                                                        (RetainedProposals = Named(
                                                            Localized(
                                                                new Expander
                                                                {
                                                                    IsVisible = false,
                                                                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                                                    Content = (ReviewQueue = Named(new ProposalQueueView(), "ReviewQueue")),
                                                                },
                                                                HeaderedContentControl.HeaderProperty,
                                                                "tools-834cfc1ee237"),
                                                            "RetainedProposals")),
                                                    },
                                                },
                                            },
                                        },
                                    },
                                    "ChatMenuButton")),
                                (CloseChatButton = Named(
                                    Localized(
                                        new Button
                                        {
                                            IsVisible = false,
                                            [Grid.ColumnProperty] = 3,
                                            Classes = { "quiet" },
                                            FontSize = 12,
                                        },
                                        ContentControl.ContentProperty,
                                        "close"),
                                    "CloseChatButton")),
                            },
                        },
                        new StackPanel
                        {
                            IsVisible = false,
                            Children =
                            {
                                BindResource(new Border { Height = 1 }, Border.BackgroundProperty, "Rule"),
                                (AgentPicker = Named(
                                    new ComboBox
                                    {
                                        IsVisible = false,
                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                        ItemTemplate = CreateNameItemTemplate(),
                                    },
                                    "AgentPicker")),
                                (ModelText = Named(
                                    new LiveStatusTextBlock
                                    {
                                        IsVisible = false,
                                        Classes = { "muted" },
                                        TextWrapping = TextWrapping.Wrap,
                                        FontSize = 11,
                                    },
                                    "ModelText")),
                                (ConnectionText = Named(
                                    new LiveStatusTextBlock
                                    {
                                        IsVisible = false,
                                        Classes = { "muted" },
                                        TextWrapping = TextWrapping.Wrap,
                                        FontSize = 11,
                                    },
                                    "ConnectionText")),
                                (ActionPicker = Named(
                                    new ComboBox { IsVisible = false, HorizontalAlignment = HorizontalAlignment.Stretch },
                                    "ActionPicker")),
                            },
                        },
                        (ClearConfirmation = Named(
                            new StackPanel
                            {
                                IsVisible = false,
                                Spacing = 4,
                                Children =
                                {
                                    (ClearExplanation = Named(new TextBlock { TextWrapping = TextWrapping.Wrap }, "ClearExplanation")),
                                    new WrapPanel
                                    {
                                        Children =
                                        {
                                            (ConfirmClearButton = Named(new Button(), "ConfirmClearButton")),
                                            (CancelClearButton = Named(new Button { Classes = { "quiet" } }, "CancelClearButton")),
                                        },
                                    },
                                },
                            },
                            "ClearConfirmation")),
                        (ConversationHistory = Named(
                            new ComboBox
                            {
                                IsVisible = false,
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                ItemTemplate = CreateTitleDetailsItemTemplate(),
                            },
                            "ConversationHistory")),
                    },
                },
                (ConversationScroll = Named(
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 1,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new StackPanel
                        {
                            Spacing = 18,
                            Margin = new Thickness(0, 4, 4, 8),
                            Children =
                            {
                                (EarlierButton = Named(
                                    new Button
                                    {
                                        IsVisible = false,
                                        Classes = { "quiet" },
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                    },
                                    "EarlierButton")),
                                (EmptyConversation = Named(
                                    Localized(
                                        new TextBlock
                                        {
                                            Classes = { "muted" },
                                            TextWrapping = TextWrapping.Wrap,
                                            LineHeight = 22,
                                            Margin = new Thickness(4, 24, 4, 24),
                                        },
                                        TextBlock.TextProperty,
                                        "chat-29793f4d9b75"),
                                    "EmptyConversation")),
                                (ConversationPanel = Named(
                                    new StackPanel
                                    {
                                        Spacing = 18,
                                        Children =
                                        {
                                            (ProposalsPanel = Named(new StackPanel { Spacing = 10 }, "ProposalsPanel")),
                                        },
                                    },
                                    "ConversationPanel")),
                                (RouteCardHost = Named(new ContentControl { IsVisible = false }, "RouteCardHost")),
                                (PendingTurn = Named(
                                    new StackPanel
                                    {
                                        IsVisible = false,
                                        Spacing = 12,
                                        Children =
                                        {
                                            new Border
                                            {
                                                Classes = { "chatBubble", "chatAuthor" },
                                                Child = new StackPanel
                                                {
                                                    Spacing = 6,
                                                    Children =
                                                    {
                                                        (PendingSourceText = Named(
                                                            new TextBlock
                                                            {
                                                                Classes = { "muted" },
                                                                FontSize = 11,
                                                                TextWrapping = TextWrapping.Wrap,
                                                            },
                                                            "PendingSourceText")),
                                                        (PendingQuestionText = Named(
                                                            new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 21 },
                                                            "PendingQuestionText")),
                                                    },
                                                },
                                            },
                                            new Border
                                            {
                                                Classes = { "chatBubble" },
                                                Child = (ReplyText = Named(
                                                    new TextBox
                                                    {
                                                        IsReadOnly = true,
                                                        AcceptsReturn = true,
                                                        TextWrapping = TextWrapping.Wrap,
                                                        MinHeight = 42,
                                                        Background = Brushes.Transparent,
                                                        BorderThickness = new Thickness(0),
                                                        Padding = new Thickness(0),
                                                    },
                                                    "ReplyText")),
                                            },
                                            (PendingReportCards = Named(new StackPanel { Spacing = 8 }, "PendingReportCards")),
                                        },
                                    },
                                    "PendingTurn")),
                            },
                        },
                    },
                    "ConversationScroll")),
                new StackPanel
                {
                    [Grid.RowProperty] = 2,
                    Spacing = 6,
                    Children =
                    {
                        (ComposerCard = Named(
                            BindResource(
                                BindResource(
                                    new Border
                                    {
                                        BorderThickness = new Thickness(1),
                                        CornerRadius = new CornerRadius(12),
                                        Padding = new Thickness(12, 8, 12, 8),
                                        Child = new StackPanel
                                        {
                                            Spacing = 6,
                                            Children =
                                            {
                                                (PassageCard = Named(
                                                    new Expander
                                                    {
                                                        Theme = chatDisclosure,
                                                        IsVisible = false,
                                                        Header = (SourceText = Named(
                                                            new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 },
                                                            "SourceText")),
                                                        Content = new StackPanel
                                                        {
                                                            Spacing = 8,
                                                            Children =
                                                            {
                                                                (PassageText = Named(
                                                                    new TextBox
                                                                    {
                                                                        IsReadOnly = true,
                                                                        AcceptsReturn = true,
                                                                        TextWrapping = TextWrapping.Wrap,
                                                                        MaxHeight = 90,
                                                                    },
                                                                    "PassageText")),
                                                                (ScopeSummary = Named(
                                                                    new LiveStatusTextBlock
                                                                    {
                                                                        IsVisible = false,
                                                                        Classes = { "muted" },
                                                                        TextWrapping = TextWrapping.Wrap,
                                                                        FontSize = 11,
                                                                    },
                                                                    "ScopeSummary")),
                                                                (ScopeText = Named(
                                                                    new TextBlock
                                                                    {
                                                                        TextWrapping = TextWrapping.Wrap,
                                                                        Classes = { "muted" },
                                                                        FontSize = 11,
                                                                    },
                                                                    "ScopeText")),
                                                                (ScopePicker = Named(
                                                                    Localized(
                                                                        new Button
                                                                        {
                                                                            Classes = { "quiet" },
                                                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                                                            Flyout = new Flyout
                                                                            {
                                                                                Content = new StackPanel
                                                                                {
                                                                                    Children =
                                                                                    {
                                                                                        CreateScopeButton("tools-passage", "passage"),
                                                                                        CreateScopeButton("continuity-chapter", "chapter"),
                                                                                        CreateScopeButton("tools-book", "book"),
                                                                                        CreateScopeButton("tools-series", "series"),
                                                                                    },
                                                                                },
                                                                            },
                                                                        },
                                                                        ContentControl.ContentProperty,
                                                                        "tools-scope"),
                                                                    "ScopePicker")),
                                                                (RequestTools = Named(
                                                                    new Expander
                                                                    {
                                                                        Theme = chatDisclosure,
                                                                        IsVisible = false,
                                                                        Content = new StackPanel
                                                                        {
                                                                            Spacing = 6,
                                                                            Children =
                                                                            {
                                                                                (TargetSearch = Named(new TextBox { IsVisible = false }, "TargetSearch")),
                                                                                (TargetPicker = Named(
                                                                                    new ComboBox
                                                                                    {
                                                                                        IsVisible = false,
                                                                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                                                                        ItemTemplate = CreateTitleItemTemplate(),
                                                                                    },
                                                                                    "TargetPicker")),
                                                                            },
                                                                        },
                                                                    },
                                                                    "RequestTools")),
                                                                (ContinuityContextDisclosure = Named(
                                                                    Localized(
                                                                        new Expander
                                                                        {
                                                                            Theme = chatDisclosure,
                                                                            Content = (ContextControlsHost = Named(new ContentControl(), "ContextControlsHost")),
                                                                        },
                                                                        HeaderedContentControl.HeaderProperty,
                                                                        "context-b7489b3837af"),
                                                                    "ContinuityContextDisclosure")),
                                                                (RephraseButton = Named(
                                                                    new Button
                                                                    {
                                                                        IsVisible = false,
                                                                        Classes = { "quiet" },
                                                                        HorizontalAlignment = HorizontalAlignment.Left,
                                                                    },
                                                                    "RephraseButton")),
                                                                (RemoveContextButton = Named(
                                                                    new Button
                                                                    {
                                                                        Classes = { "quiet" },
                                                                        HorizontalAlignment = HorizontalAlignment.Left,
                                                                    },
                                                                    "RemoveContextButton")),
                                                            },
                                                        },
                                                    },
                                                    "PassageCard")),
                                                (AttachedContextHost = Named(new ContentControl { IsVisible = false }, "AttachedContextHost")),
                                                (QuestionText = Named(
                                                    new ChatComposer
                                                    {
                                                        AcceptsReturn = true,
                                                        TextWrapping = TextWrapping.Wrap,
                                                        MinHeight = 50,
                                                        MaxHeight = 160,
                                                        MaxLength = 8000,
                                                    },
                                                    "QuestionText")),
                                                new Grid
                                                {
                                                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                                                    ColumnSpacing = 6,
                                                    Children =
                                                    {
                                                        (AttachButton = Named(
                                                            new Button
                                                            {
                                                                Classes = { "quiet" },
                                                                HorizontalAlignment = HorizontalAlignment.Left,
                                                            },
                                                            "AttachButton")),
                                                        (StopButton = Named(
                                                            new Button { [Grid.ColumnProperty] = 1, IsVisible = false },
                                                            "StopButton")),
                                                        (SendButton = Named(
                                                            new Button { [Grid.ColumnProperty] = 2, Classes = { "primary" } },
                                                            "SendButton")),
                                                    },
                                                },
                                            },
                                        },
                                    },
                                    Border.BorderBrushProperty,
                                    "Rule"),
                                Border.BackgroundProperty,
                                "Surface"),
                            "ComposerCard")),
                        (SendHint = Named(
                            new TextBlock
                            {
                                FontSize = 10,
                                Classes = { "muted" },
                                TextAlignment = TextAlignment.Center,
                            },
                            "SendHint")),
                        (ReadinessText = Named(
                            new LiveStatusTextBlock
                            {
                                IsVisible = false,
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 11,
                                Classes = { "muted" },
                            },
                            "ReadinessText")),
                        (ConnectionActionButton = Named(
                            Localized(
                                new Button
                                {
                                    IsVisible = false,
                                    Classes = { "quiet" },
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                },
                                ContentControl.ContentProperty,
                                "continuity-set-up-an-agent"),
                            "ConnectionActionButton")),
                        (RetryButton = Named(
                            new Button
                            {
                                IsVisible = false,
                                Classes = { "quiet" },
                                HorizontalAlignment = HorizontalAlignment.Left,
                            },
                            "RetryButton")),
                        (StatusText = Named(
                            new LiveStatusTextBlock
                            {
                                IsVisible = false,
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 11,
                                Classes = { "muted" },
                                Margin = new Thickness(2),
                            },
                            "StatusText")),
                        (Progress = Named(
                            new ProgressBar { IsVisible = false, IsIndeterminate = true, Height = 2 },
                            "Progress")),
                    },
                },
            },
        };

        QuestionText.Resources.Add("TextControlBorderBrushFocused", CreateTransparentBrush());
        QuestionText.Resources.Add("TextControlBorderBrushPointerOver", CreateTransparentBrush());

        NewChatButton.Click += NewChat_Click;
        HistoryButton.Click += OpenChatMenu;
        ClearChatButton.Click += ClearChat_Click;
        ContextButton.Click += ShowContext_Click;
        SetupButton.Click += Setup_Click;
        PendingProposalsButton.Click += PendingProposals_Click;
        CloseChatButton.Click += CloseChat_Click;
        AgentPicker.SelectionChanged += Agent_Changed;
        ActionPicker.SelectionChanged += Action_Changed;
        ConfirmClearButton.Click += ConfirmClear_Click;
        CancelClearButton.Click += CancelClear_Click;
        ConversationHistory.SelectionChanged += History_Changed;
        EarlierButton.Click += Earlier_Click;
        TargetSearch.TextChanged += TargetSearch_Changed;
        TargetPicker.SelectionChanged += Target_Changed;
        RephraseButton.Click += RephraseButton_Click;
        RemoveContextButton.Click += RemoveContext_Click;
        AttachButton.Click += Attach_Click;
        StopButton.Click += Stop_Click;
        SendButton.Click += Send_Click;
        ConnectionActionButton.Click += Setup_Click;
        RetryButton.Click += Retry_Click;

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// The scope word goes into Tag, for example "chapter", so one Scope_Click handler serves all
    /// four buttons.
    /// </summary>
    private Button CreateScopeButton(string key, string scope)
    {
        var button = Localized(
            new Button { Classes = { "quiet" }, Tag = scope },
            ContentControl.ContentProperty,
            key);
        button.Click += Scope_Click;
        return button;
    }

    private static T Localized<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // No service provider is passed. A binding result is bound so the text can update, and any
        // other value is set once.
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }

    private static T BindResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        // Binding to the resource observable keeps the brush current when the resource changes,
        // instead of fixing the value found at creation.
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }
}
