/*
 * Builds the export window's whole control tree in code: a header with preview controls, a body
 * with tabbed settings beside a PDF preview pane, a status area and a row of export actions. Each
 * control that needs to be found later gets a name and is registered in one NameScope, which is
 * attached to the window only after the tree is finished. Click and selection handlers are
 * attached as each control is created. Most action buttons and the settings tabs start disabled,
 * and the progress bar starts indeterminate, so other code has to enable or change them once
 * settings are loaded. Small static helpers at the end set grid rows and columns, automation names
 * and tab wrappers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Belretor.Desktop.Views;

public partial class ExportWindow : Window
{
    /// <summary>
    /// Runs once to create every control and assign the result to Content. Nothing here loads data;
    /// controls are left empty or disabled for other methods to fill in.
    /// </summary>
    private void BuildLayout()
    {
        // Collects every named control while the tree is built. It is attached to the window and
        // completed only at the end, so every Named call must happen before that point.
        var names = new NameScope();

        // Sets the element's Name and registers it in the shared scope, then returns the same
        // element so it can be nested inline in initialisers. All names share one scope, so each
        // name used here must be unique in the window.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            names.Register(name, element);
            return element;
        }

        // A ComboBox that is both named and given an automation name, so screen readers announce
        // the given label rather than the control's name.
        ComboBox Picker(string name, string automationName) =>
            Described(Named(new ComboBox(), name), automationName);

        TextBox Input(string name, string automationName) =>
            Described(Named(new TextBox(), name), automationName);

        // The "Inherit" placeholder appears only while the box is empty, which matches the Type
        // tab's rule that blank values take the book style.
        TextBox InheritInput(string name, string automationName) =>
            Described(Named(new TextBox { PlaceholderText = "Inherit" }, name), automationName);

        // A multi-line box that grows from 150 to 300 pixels tall and then scrolls inside, so long
        // Markdown cannot push the rest of the tab away.
        TextBox MarkdownInput(string name, string automationName) =>
            Described(Named(new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 150,
                MaxHeight = 300
            }, name), automationName);

        // Like MarkdownInput but monospaced and taller, with MaxLength capping typed or pasted CSS
        // at 64000 characters.
        TextBox CssInput(string name, string automationName) =>
            Described(Named(new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Menlo,monospace"),
                MinHeight = 210,
                MaxHeight = 360,
                MaxLength = 64000
            }, name), automationName);

        // Unlike the other helpers, this sets no automation name; the visible Content text is all
        // that describes the check box.
        CheckBox Choice(string name, string content) =>
            Named(new CheckBox { Content = content }, name);

        // The title and initial size apply before the window is shown.
        Title = "Export book";
        Width = 1120;
        Height = 790;
        // The minimum size keeps the fixed 390-pixel settings column and the preview usable; see
        // the body grid for the resulting width.
        MinWidth = 940;
        MinHeight = 680;
        // CenterOwner only places the window over its owner when it is shown with one, for example
        // through ShowDialog(owner).
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Window-level styles reach every TextBox below, including those inside tabs; the d suffix
        // makes 32 a double to match the property's type.
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters = { new Setter(Layoutable.MinHeightProperty, 32d) }
        });
        // ComboBoxes stretch to fill their cell, so paired fields line up at equal widths.
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.MinHeightProperty, 32d)
            }
        });
        // Applies only to TextBlocks with the "field" class, which FieldLabel adds: 12-point text,
        // 9 pixels above and 3 below.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("field"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 9, 0, 3))
            }
        });

        // One brush is shared by the preview hint and the page label so both use the same muted
        // colour.
        var mutedInk = new ImmutableSolidColorBrush(0xFF534E46);

        // Title row
        var previewButton = Named(new Button { Content = "Preview", IsEnabled = false }, "PreviewButton");
        // Preview starts disabled; other code must enable it before Preview_Click can ever run.
        previewButton.Click += Preview_Click;

        // The star column takes whatever width the preview controls in the Auto column leave, so a
        // long book title is cut with an ellipsis instead of pushing the controls away.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
            Children =
            {
                new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        Named(new TextBlock
                        {
                            FontFamily = new FontFamily("Georgia"),
                            FontSize = 25,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        }, "BookTitleLabel"),
                        new TextBlock { Text = "Style your book, then export a copy.", Classes = { "muted" } }
                    }
                },
                InColumn(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        Described(Named(new ComboBox { Width = 130 }, "PreviewFormatPicker"), "Preview format"),
                        previewButton
                    }
                }, 1)
            }
        };

        // Type tab
        var rolePicker = Picker("RolePicker", "Type element");
        // Changing the chosen element raises Role_Changed; the fields below show values for one
        // element at a time.
        rolePicker.SelectionChanged += Role_Changed;

        // Named so other code can find the button; its click goes to ResetRole_Click.
        var resetRoleButton = Named(new Button
        {
            Content = "Reset element to inherit",
            Margin = new Thickness(0, 12, 0, 0)
        }, "ResetRoleButton");
        resetRoleButton.Click += ResetRole_Click;

        // TypeCssNotice starts hidden and is only shown if other code sets it visible. The italic
        // box is three-state, so besides checked and unchecked it can hold a third, indeterminate
        // state.
        var typePanel = new StackPanel
        {
            Children =
            {
                Named(new TextBlock
                {
                    Text = "Custom CSS may override these element settings in PDF and EPUB.",
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap,
                    IsVisible = false
                }, "TypeCssNotice"),
                FieldLabel("Element"),
                rolePicker,
                new TextBlock
                {
                    Text = "Blank values inherit the book style.",
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 9, 0, 0)
                },
                FieldLabel("Font"),
                Picker("RoleFontPicker", "Element font"),
                FieldPair(
                    FieldStack("Size (pt)", InheritInput("RoleSizeInput", "Element size in points")),
                    FieldStack("Relative size (em)", InheritInput("RoleRelativeSizeInput", "Element relative size"))),
                FieldPair(
                    FieldStack("Weight", Picker("RoleWeightPicker", "Element weight")),
                    FieldStack("Line height", InheritInput("RoleLeadingInput", "Element line height"))),
                Described(Named(new CheckBox
                {
                    Content = "Italic",
                    IsThreeState = true,
                    Margin = new Thickness(0, 9, 0, 0)
                }, "RoleItalicChoice"), "Element italic"),
                FieldPair(
                    FieldStack("Alignment", Picker("RoleAlignPicker", "Element alignment")),
                    FieldStack("Letter case", Picker("RoleCasePicker", "Element letter case"))),
                FieldLabel("Tracking (em)"),
                InheritInput("RoleTrackingInput", "Element tracking"),
                FieldPair(
                    FieldStack("Space before (em)", InheritInput("RoleBeforeInput", "Element space before")),
                    FieldStack("Space after (em)", InheritInput("RoleAfterInput", "Element space after"))),
                FieldLabel("First line indent (em)"),
                InheritInput("RoleIndentInput", "Element first line indent"),
                resetRoleButton
            }
        };

        // Layout tab
        var applyPresetButton = new Button { Content = "Apply starting style", Margin = new Thickness(0, 8, 0, 0) };
        // This button has no name, so no other code can look it up; it is reached only through
        // Preset_Click.
        applyPresetButton.Click += Preset_Click;

        // Layout fields follow one after another in a single column, with FieldPair putting two
        // related inputs side by side. The scene break glyph box accepts at most 24 characters.
        var layoutPanel = new StackPanel
        {
            Children =
            {
                FieldLabel("Starting style"),
                Picker("PresetPicker", "Starting style"),
                applyPresetButton,
                FieldLabel("Body font"),
                Picker("BodyFontPicker", "Body font"),
                FieldLabel("Heading font"),
                Picker("HeadingFontPicker", "Heading font"),
                FieldPair(
                    FieldStack("Body size (pt)", Input("BodySizeInput", "Body size in points")),
                    FieldStack("Body line height", Input("BodyLeadingInput", "Body line height"))),
                FieldLabel("Body alignment"),
                Picker("BodyAlignmentPicker", "Body alignment"),
                FieldLabel("Trim size (inches)"),
                Picker("PageSizePicker", "Trim size"),
                FieldPair(
                    FieldStack("Top margin (in)", Input("MarginTopInput", "Top margin in inches")),
                    FieldStack("Bottom margin (in)", Input("MarginBottomInput", "Bottom margin in inches"))),
                FieldPair(
                    FieldStack("Inside margin (in)", Input("MarginInsideInput", "Inside margin in inches")),
                    FieldStack("Outside margin (in)", Input("MarginOutsideInput", "Outside margin in inches"))),
                FieldLabel("Paper"),
                Picker("PaperPicker", "Paper colour"),
                FieldLabel("Running header"),
                Picker("HeaderPicker", "Running header"),
                FieldLabel("Running footer"),
                Picker("FooterPicker", "Running footer"),
                FieldLabel("Chapter opening"),
                Picker("ChapterOpenerPicker", "Chapter opening"),
                Choice("ChapterNumberChoice", "Show chapter numbers"),
                Choice("ChapterTitleChoice", "Show chapter titles"),
                Choice("DropCapChoice", "Drop cap"),
                Choice("SpecialBlocksChoice", "Style message and status panels"),
                FieldLabel("Scene break"),
                Described(Named(new TextBox { MaxLength = 24 }, "SceneGlyphInput"), "Scene break glyph")
            }
        };

        // Matter tab
        var matterPanel = new StackPanel
        {
            Children =
            {
                FieldLabel("Author"),
                Described(Named(new TextBox { MaxLength = 1000 }, "AuthorInput"), "Author"),
                FieldLabel("Subtitle"),
                Described(Named(new TextBox { MaxLength = 1000 }, "SubtitleInput"), "Subtitle"),
                FieldLabel("Language"),
                Described(Named(new TextBox { MaxLength = 63, PlaceholderText = "en-GB" }, "LanguageInput"), "Publication language"),
                Named(new CheckBox { Content = "Include contents", Margin = new Thickness(0, 9, 0, 0) }, "ContentsChoice"),
                FieldLabel("PDF and DOCX contents"),
                Picker("PrintContentsPicker", "Print contents"),
                FieldLabel("Front matter (Markdown)"),
                MarkdownInput("FrontMatterInput", "Front matter Markdown"),
                FieldLabel("Back matter (Markdown)"),
                MarkdownInput("BackMatterInput", "Back matter Markdown"),
                Named(new CheckBox
                {
                    Content = "Use different matter for PDF and DOCX",
                    Margin = new Thickness(0, 12, 0, 0)
                }, "PrintMatterChoice"),
                Named(new StackPanel
                {
                    IsVisible = false,
                    Children =
                    {
                        FieldLabel("Print front matter (Markdown)"),
                        MarkdownInput("PrintFrontMatterInput", "Print front matter Markdown"),
                        FieldLabel("Print back matter (Markdown)"),
                        MarkdownInput("PrintBackMatterInput", "Print back matter Markdown")
                    }
                }, "PrintMatterFields")
            }
        };

        // Fonts tab
        var downloadFontButton = Named(new Button { Content = "Download family" }, "DownloadFontButton");
        // The Google Fonts picker and this button are created separately so the handler wiring
        // sits next to them.
        downloadFontButton.Click += DownloadFont_Click;

        // The ellipsis in the label marks an action that asks for more input before it runs.
        var uploadFontButton = Named(new Button { Content = "Add font file and licence…" }, "UploadFontButton");
        uploadFontButton.Click += UploadFont_Click;

        var googleFamilyPicker = Picker("GoogleFamilyPicker", "Google Fonts family");

        var cachedFontPicker = Picker("CachedFontPicker", "Cached font face");
        // Picking a cached face raises CachedFont_Changed; the remove button below starts
        // disabled, so other code has to enable it once a face is selected.
        cachedFontPicker.SelectionChanged += CachedFont_Changed;

        var removeFontButton = Named(new Button { Content = "Remove selected face", IsEnabled = false }, "RemoveFontButton");
        removeFontButton.Click += RemoveFont_Click;

        // The licence box at the bottom is read-only, so its text can be selected and copied but
        // not edited here.
        var fontsPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "Add a font once to keep this book available offline.",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "muted" }
                },
                FieldLabel("Google Fonts"),
                googleFamilyPicker,
                downloadFontButton,
                uploadFontButton,
                new TextBlock
                {
                    Text = "Use fonts whose original licence permits embedding and keeping copies with your library.",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "muted" }
                },
                FieldLabel("Fonts kept with this book"),
                cachedFontPicker,
                removeFontButton,
                Described(Named(new TextBox
                {
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 230,
                    MaxHeight = 360
                }, "FontNoticeInput"), "Original font licence and source")
            }
        };

        // CSS tab
        var importPrintCssButton = new Button { Content = "Import print CSS…" };
        // The two import buttons and the template buttons are unnamed and are reached only through
        // their handlers.
        importPrintCssButton.Click += ImportPrintCss_Click;

        var importEbookCssButton = new Button { Content = "Import ebook CSS…" };
        importEbookCssButton.Click += ImportEbookCss_Click;

        // Named, unlike its neighbours, so other code can find it by name.
        var importReferenceButton = Named(new Button { Content = "Import style from EPUB…" }, "ImportReferenceButton");
        importReferenceButton.Click += ImportReference_Click;

        var saveTemplateButton = new Button { Content = "Save style template…" };
        saveTemplateButton.Click += SaveTemplate_Click;

        var loadTemplateButton = new Button { Content = "Load style template…" };
        loadTemplateButton.Click += LoadTemplate_Click;

        // Print and ebook stylesheets each get their own box, placed next to the button that
        // imports into it.
        var cssPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Named(new CheckBox { Content = "Use advanced stylesheets" }, "AdvancedCssChoice"),
                new TextBlock
                {
                    Text = "Advanced stylesheets replace the generated type rules. Layout and font assets still apply.",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "muted" }
                },
                FieldLabel("Print CSS"),
                CssInput("PrintCssInput", "Print CSS"),
                importPrintCssButton,
                FieldLabel("Ebook CSS"),
                CssInput("EbookCssInput", "Ebook CSS"),
                importEbookCssButton,
                importReferenceButton,
                saveTemplateButton,
                loadTemplateButton
            }
        };

        // The whole tab set starts disabled until other code enables it. Tabs appear in the order
        // they are added: Type, Layout, Matter, Fonts, CSS.
        var settingsTabs = Named(new TabControl { IsEnabled = false }, "SettingsTabs");
        settingsTabs.Items.Add(SettingsTab("Type", typePanel));
        settingsTabs.Items.Add(SettingsTab("Layout", layoutPanel));
        settingsTabs.Items.Add(SettingsTab("Matter", matterPanel));
        settingsTabs.Items.Add(SettingsTab("Fonts", fontsPanel));
        settingsTabs.Items.Add(SettingsTab("CSS", cssPanel));

        // InRow puts the button in row 1 of the settings column and returns the same button, so
        // the handler can be attached straight after.
        var saveStyleButton = InRow(Named(new Button
        {
            Content = "Save style",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsEnabled = false
        }, "SaveStyleButton"), 1);
        saveStyleButton.Click += SaveStyle_Click;

        // The star row gives the tabs all the height the Save style button leaves.
        var settingsColumn = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 10,
            Children = { settingsTabs, saveStyleButton }
        };

        // Preview
        var previewViewport = Named(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, "PreviewViewport");

        // Stretch.Uniform scales the page image to fit its bounds without changing its aspect
        // ratio.
        var previewImage = Described(Named(new Image
        {
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Top
        }, "PdfPreviewImage"), "Generated PDF page");
        // Limits the image's height to the viewport's current height. Width is already limited
        // because horizontal scrolling is off, so a rendered page fits whole: in a 600-pixel-tall
        // viewport the image is at most 600 pixels tall and scales down in both directions.
        previewImage.Bind(Layoutable.MaxHeightProperty, new Binding("Bounds.Height") { Source = previewViewport });

        // The image and the hint share one grid cell, so the hint is drawn over the centre of the
        // image area.
        previewViewport.Content = new Grid
        {
            Children =
            {
                previewImage,
                Named(new TextBlock
                {
                    Text = "Choose Preview to see the generated PDF.",
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = mutedInk,
                    MaxWidth = 290,
                    TextAlignment = TextAlignment.Center
                }, "PreviewHint")
            }
        };

        // Page buttons start disabled; other code has to enable them when there are pages to move
        // between.
        var previousPageButton = Named(new Button { Content = "Previous", IsEnabled = false }, "PreviousPageButton");
        previousPageButton.Click += PreviousPage_Click;

        var nextPageButton = Named(new Button { Content = "Next", IsEnabled = false }, "NextPageButton");
        nextPageButton.Click += NextPage_Click;

        // Hidden, not just disabled, so it takes no space in the row until other code shows it.
        var openPdfButton = Named(new Button { Content = "Open PDF", IsVisible = false }, "OpenPdfButton");
        openPdfButton.Click += OpenPdf_Click;

        // Placed in column 1 of the body grid. Inside it, the star row gives the viewport all the
        // height the page controls leave.
        var previewFrame = InColumn(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Background = new ImmutableSolidColorBrush(0xFFE8E5DF),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Margin = new Thickness(12),
                RowSpacing = 10,
                Children =
                {
                    previewViewport,
                    InRow(new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 10,
                        Children =
                        {
                            previousPageButton,
                            Named(new TextBlock
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                                Foreground = mutedInk
                            }, "PageLabel"),
                            nextPageButton,
                            openPdfButton
                        }
                    }, 1)
                }
            }
        }, 1);
        // The border colour comes from the "Rule" resource through an observable, so it follows
        // changes to that resource after the window is built.
        previewFrame.Bind(Border.BorderBrushProperty, previewFrame.GetResourceObservable("Rule"));

        // Row 1 of the root grid. The settings column is fixed at 390 pixels and the preview takes
        // the rest. At the 940-pixel minimum width, after 24-pixel margins on both sides and 20
        // pixels of spacing, the preview keeps about 940 − 48 − 390 − 20 = 482 pixels.
        var body = InRow(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("390,*"),
            ColumnSpacing = 20,
            Children = { settingsColumn, previewFrame }
        }, 1);

        // Status
        var statusArea = InRow(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Named(new TextBlock
                {
                    Text = "DOCX uses element styles. Custom CSS effects apply to PDF and EPUB only.",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "muted" },
                    IsVisible = false
                }, "DocxCssNotice"),
                Named(new TextBlock
                {
                    Text = "Loading publication settings…",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "muted" }
                }, "StatusLabel"),
                Named(new ProgressBar { Height = 3, IsIndeterminate = true }, "OperationProgress")
            }
        }, 2);

        // Actions
        var exportPackButton = Named(new Button
        {
            Classes = { "primary" },
            Content = "Export pack",
            IsEnabled = false,
            Margin = new Thickness(0, 0, 8, 0)
        }, "ExportPackButton");
        // Export pack is the only button with the "primary" class. All four export buttons start
        // disabled.
        exportPackButton.Click += ExportPack_Click;

        var exportEpubButton = Named(new Button
        {
            Content = "EPUB",
            IsEnabled = false,
            Margin = new Thickness(0, 0, 6, 0)
        }, "ExportEpubButton");
        exportEpubButton.Click += ExportEpub_Click;

        var exportPdfButton = Named(new Button
        {
            Content = "PDF",
            IsEnabled = false,
            Margin = new Thickness(0, 0, 6, 0)
        }, "ExportPdfButton");
        exportPdfButton.Click += ExportPdf_Click;

        var exportDocxButton = Named(new Button { Content = "DOCX", IsEnabled = false }, "ExportDocxButton");
        // The DOCX button has no right margin because it is last in its panel.
        exportDocxButton.Click += ExportDocx_Click;

        var cancelOperationButton = Named(new Button { Content = "Cancel", IsVisible = false }, "CancelOperationButton");
        // Cancel starts hidden and is only shown if other code sets it visible.
        cancelOperationButton.Click += CancelOperation_Click;

        var closeButton = new Button { Content = "Close" };
        // Close is unnamed and is reached only through Close_Click.
        closeButton.Click += Close_Click;

        // Row 3 of the root grid. Export buttons sit in the star column, and Cancel and Close are
        // pinned to the Auto column on the right.
        var actions = InRow(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            Children =
            {
                new WrapPanel
                {
                    // A WrapPanel moves export buttons to a new line when the star column is too
                    // narrow, instead of clipping them.
                    Orientation = Orientation.Horizontal,
                    Children = { exportPackButton, exportEpubButton, exportPdfButton, exportDocxButton }
                },
                InColumn(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { cancelOperationButton, closeButton }
                }, 1)
            }
        }, 3);

        // Rows run header, body, status, actions. Only the body row is star-sized, so it takes the
        // height left after the three Auto rows.
        Content = Named(new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(24),
            RowSpacing = 14,
            Children = { header, body, statusArea, actions }
        }, "ExportLayout");

        // Attaching the scope makes the registered names findable from the window. It runs after
        // the whole tree is built, so every Named call has already run.
        NameScope.SetNameScope(this, names);
        // Complete must come after every Named call, so it sits at the very end of the method.
        names.Complete();
    }

    /// <summary>
    /// Changes the given page's margin and wraps the page in a vertical-only ScrollViewer, so long
    /// tabs scroll and wrapping text is held to the tab's width.
    /// </summary>
    private static TabItem SettingsTab(string header, StackPanel page)
    {
        page.Margin = new Thickness(4, 8, 14, 12);
        return new TabItem
        {
            Header = header,
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = page
            }
        };
    }

    /// <summary>
    /// The "field" class picks up the 12-point style with top and bottom margins defined in
    /// BuildLayout.
    /// </summary>
    private static TextBlock FieldLabel(string text) =>
        new TextBlock { Classes = { "field" }, Text = text };

    /// <summary>
    /// Puts the label above the input in one stack, for use as one half of a FieldPair.
    /// </summary>
    private static StackPanel FieldStack(string label, Control input) =>
        new StackPanel { Children = { FieldLabel(label), input } };

    /// <summary>
    /// Only the right control's column is set. The left one keeps the default column 0, and the two
    /// star columns split the width equally.
    /// </summary>
    private static Grid FieldPair(Control left, Control right)
    {
        Grid.SetColumn(right, 1);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12,
            Children = { left, right }
        };
    }

    /// <summary>
    /// Sets the name that assistive technology reads for the control, and returns the same control
    /// so the call can be nested.
    /// </summary>
    private static T Described<T>(T control, string automationName) where T : Control
    {
        AutomationProperties.SetName(control, automationName);
        return control;
    }

    /// <summary>
    /// Sets Grid.Row on the control and returns it. The value only has an effect when the parent is
    /// a Grid.
    /// </summary>
    private static T InRow<T>(T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }

    /// <summary>
    /// Sets Grid.Column and returns the same control. As with InRow, it only matters inside a Grid.
    /// </summary>
    private static T InColumn<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }
}
