/*
 * Edits the text tool's options held in vm.Text. The options are a font from the bundled
 * FontLibrary (with a ×1 to ×4 scale) or an installed system font (with a point size), plus the
 * content and alignment. Control handlers write into vm.Text. Each PropertyChanged from vm.Text
 * runs Sync, which pushes the current state back into the controls while the syncing flag makes
 * those handlers ignore the echo. Checking the apply box calls vm.ApplyText. Closing the window
 * calls vm.CancelText, unless the view model ended the text itself through TextEnded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TitanPaint.App.Services;
using TitanPaint.App.ViewModels;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Text;
using TextOptions = System.Windows.Media.TextOptions;

namespace TitanPaint.App.Dialogs;

public sealed class TextWindow : DialogBase
{
    /// <summary>
    /// Both list templates draw this string as the preview under each font name: bitmap fonts
    /// render it to an image, system fonts show it in a TextBlock.
    /// </summary>
    private const string SampleText = "AaBb 0123";
    private const double ListWidth = 340;

    private readonly MainViewModel vm;
    private readonly ListBox internalList = new() { Height = 236, Width = ListWidth };
    private readonly ListBox systemList = new() { Height = 236, Width = ListWidth };
    private readonly TextBlock internalTitle;
    private readonly TextBlock systemTitle;
    private readonly ComboBox systemSize = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly RepeatButton sizeMinus;
    private readonly RepeatButton sizePlus;
    /// <summary>
    /// Each chip is paired with a predicate over vm.Text, because IsChecked is not data-bound; Sync
    /// re-evaluates every predicate to check the right chip after any option change.
    /// </summary>
    private readonly List<(RadioButton Button, Func<bool> IsOn)> chips = [];
    /// <summary>
    /// Set when the view model raises TextEnded, so the Closed handler does not also call
    /// CancelText on text that has already been finished.
    /// </summary>
    private bool ending;
    /// <summary>
    /// True while Sync or a filter swap writes to the controls; the selection and text handlers
    /// return early so these programmatic changes are not fed back into vm.Text.
    /// </summary>
    private bool syncing;

    public TextWindow(Window owner, MainViewModel vm) : base(owner, Loc.Get("Text.Title"))
    {
        this.vm = vm;
        DataContext = vm.Text;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;

        Grid columns = new();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        internalList.ItemTemplate = BitmapFontTemplate();
        internalList.ItemsSource = FontLibrary.Names;
        // A null selection, which Sync produces when the system source is active, fails the
        // pattern test and is ignored.
        internalList.SelectionChanged += (_, _) => { if (!syncing && internalList.SelectedItem is string name) vm.Text.UseInternal(name); };

        StackPanel sizes = new() { Orientation = Orientation.Horizontal };
        for (int scale = 1; scale <= 4; scale++)
        {
            // The copy is needed because the for variable is shared across iterations; without it
            // every chip would capture the final value 5 instead of 1 to 4.
            int size = scale;
            sizes.Children.Add(Chip($"×{size}", 38, () => vm.Text.Scale == size, () =>
            {
                vm.Text.Scale = size;
                // Calls UseInternal with the current font name, just as a list selection does, so
                // the new scale goes through the same path.
                vm.Text.UseInternal(vm.Text.FontName);
            }, "Scale"));
        }
        StackPanel internalColumn = FontColumn("Text.InternalFonts", internalList, FontLibrary.Names, sizes, out internalTitle);
        Grid.SetColumn(internalColumn, 0);
        columns.Children.Add(internalColumn);

        systemList.ItemTemplate = SystemFontTemplate();
        systemList.ItemsSource = SystemFontLibrary.Names;
        systemList.SelectionChanged += (_, _) => { if (!syncing && systemList.SelectedItem is string name) vm.Text.UseSystem(name); };

        systemSize.ItemsSource = SystemFontLibrary.Sizes;
        systemSize.SelectionChanged += (_, _) =>
        {
            // SelectedItem is not an int when nothing is selected, for instance after a typed size
            // that is not in the preset list.
            if (syncing || systemSize.SelectedItem is not int size) return;
            vm.Text.SystemSize = size;
            vm.Text.UseSystem(vm.Text.SystemFontName);
        };
        systemSize.IsEditable = true;
        systemSize.ToolTip = Loc.Format("Text.SizeTyped", SystemFontLibrary.MinSize, SystemFontLibrary.MaxSize);
        // Catches the TextChanged event bubbling up from the editable combo box's inner text box.
        // Only a whole number within MinSize..MaxSize is applied; partial or out-of-range input is
        // left on screen until losing focus runs Sync, which puts the model's size back.
        systemSize.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) =>
        {
            if (syncing || !int.TryParse(systemSize.Text.Trim(), out int size) || size is < SystemFontLibrary.MinSize or > SystemFontLibrary.MaxSize) return;
            vm.Text.SystemSize = size;
            vm.Text.UseSystem(vm.Text.SystemFontName);
        }));
        systemSize.LostKeyboardFocus += (_, _) => Sync();
        // Enter is consumed and moves focus onward, which fires LostKeyboardFocus and so Sync,
        // committing the display to the model's value.
        systemSize.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            systemSize.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        };

        StackPanel unit = new() { Orientation = Orientation.Horizontal };
        unit.Children.Add(systemSize);
        sizeMinus = StepButton(plus: false, "Text.SizeDown");
        sizePlus = StepButton(plus: true, "Text.SizeUp");
        sizeMinus.Margin = new Thickness(8, 0, 0, 0);
        unit.Children.Add(sizeMinus);
        unit.Children.Add(sizePlus);

        StackPanel systemColumn = FontColumn("Text.SystemFonts", systemList, SystemFontLibrary.Names, unit, out systemTitle);
        Grid.SetColumn(systemColumn, 2);
        columns.Children.Add(systemColumn);
        Body.Children.Add(columns);

        TextBlock contentTitle = Section("Text.Content");
        contentTitle.Margin = new Thickness(0, 14, 0, 6);
        Body.Children.Add(contentTitle);

        TextBox text = new()
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 80,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = (FontFamily)FindResource("Font.Mono"),
        };
        text.SetBinding(TextBox.TextProperty, new Binding(nameof(vm.Text.Content)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        Body.Children.Add(text);

        TextBlock alignTitle = Section("Text.Align");
        alignTitle.Margin = new Thickness(0, 12, 0, 6);
        Body.Children.Add(alignTitle);

        StackPanel aligns = new() { Orientation = Orientation.Horizontal };
        foreach ((TextAlign mode, string key) in new[] { (TextAlign.Left, "Text.Left"), (TextAlign.Center, "Text.Center"), (TextAlign.Right, "Text.Right") })
            aligns.Children.Add(Chip(Loc.Get(key), 70, () => vm.Text.Align == mode, () => vm.Text.Align = mode, "Align"));
        Body.Children.Add(aligns);

        Body.Children.Add(new TextBlock
        {
            Text = Loc.Get("Text.Hint"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 704,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 11.5,
            Foreground = (Brush)FindResource("Brush.TextMuted"),
            Margin = new Thickness(0, 12, 0, 0),
        });

        CheckBox apply = new()
        {
            Content = new TextBlock { Text = Loc.Get("Text.Apply"), FontWeight = FontWeights.SemiBold, FontSize = 13.5 },
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        apply.Checked += (_, _) => vm.ApplyText();
        Body.Children.Add(apply);

        AddButton(Loc.Get("Common.Cancel"), false, false).Click += (_, _) => Close();

        // The first Sync fills selections, size and chip states before display; the syncing flag
        // keeps these assignments from calling back into vm.Text.
        Sync();
        Loaded += (_, _) =>
        {
            // ActualWidth is only known once loaded. The window sits 120 px in from the owner's
            // right edge but never left of the owner's left edge; e.g. owner Left 100, width 1200,
            // dialog 760 gives 100 + 1200 - 760 - 120 = 420.
            Left = Math.Max(owner.Left, owner.Left + owner.ActualWidth - ActualWidth - 120);
            Top = owner.Top + 60;
            if (internalList.SelectedItem is not null) internalList.ScrollIntoView(internalList.SelectedItem);
            if (systemList.SelectedItem is not null) systemList.ScrollIntoView(systemList.SelectedItem);
            text.Focus();
        };

        vm.Text.PropertyChanged += OnOptionsChanged;
        vm.TextEnded += OnTextEnded;
        // Handlers are detached so the view model no longer calls into the closed window; ending
        // is already true when the close came from TextEnded.
        Closed += (_, _) =>
        {
            vm.TextEnded -= OnTextEnded;
            vm.Text.PropertyChanged -= OnOptionsChanged;
            if (!ending) vm.CancelText();
        };
    }

    protected override void OnEscape() => Close();

    private void OnTextEnded(object? sender, EventArgs e)
    {
        // Must be set before Close, because Close raises Closed synchronously and that handler
        // reads the flag.
        ending = true;
        Close();
    }

    private void OnOptionsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Sync();

    /// <summary>
    /// Only the list matching vm.Text.Source keeps a selection; the other is cleared. The size box
    /// is left alone while it has keyboard focus, so typing "12" is not overwritten after the "1"
    /// has already been applied.
    /// </summary>
    private void Sync()
    {
        syncing = true;
        bool system = vm.Text.Source == TextSource.System;
        internalList.SelectedItem = system ? null : vm.Text.FontName;
        systemList.SelectedItem = system ? vm.Text.SystemFontName : null;
        if (!systemSize.IsKeyboardFocusWithin)
        {
            // A typed size missing from the preset list leaves no selected item, but the box text
            // still shows the number.
            systemSize.SelectedItem = SystemFontLibrary.Sizes.Contains(vm.Text.SystemSize) ? vm.Text.SystemSize : null;
            systemSize.Text = vm.Text.SystemSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // The step buttons are disabled at the bounds, so Clamp in StepButton does not have to
        // absorb repeated clicks.
        sizeMinus.IsEnabled = vm.Text.SystemSize > SystemFontLibrary.MinSize;
        sizePlus.IsEnabled = vm.Text.SystemSize < SystemFontLibrary.MaxSize;
        Brush accent = (Brush)FindResource("Brush.AccentBright");
        Brush muted = (Brush)FindResource("Brush.TextMuted");
        // The title of the active font source is highlighted and the other one is muted.
        internalTitle.Foreground = system ? muted : accent;
        systemTitle.Foreground = system ? accent : muted;
        foreach ((RadioButton check, Func<bool> isOn) in chips) check.IsChecked = isOn();
        syncing = false;
    }

    /// <summary>
    /// Builds one font column (title, search filter, list and the given size control) and hands the
    /// title back through the out parameter so Sync can recolour it.
    /// </summary>
    private StackPanel FontColumn(string titleKey, ListBox list, IReadOnlyList<string> names, UIElement size, out TextBlock title)
    {
        StackPanel panel = new();
        title = new TextBlock { Text = Loc.Get(titleKey), FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(title);

        TextBox search = new() { Padding = new Thickness(8, 5, 8, 5) };
        DockPanel filter = new() { Margin = new Thickness(0, 0, 0, 6), Width = ListWidth, HorizontalAlignment = HorizontalAlignment.Left };
        TextBlock filterLabel = new()
        {
            Text = Loc.Get("Text.Search"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = (Brush)FindResource("Brush.TextMuted"),
        };
        DockPanel.SetDock(filterLabel, Dock.Left);
        filter.Children.Add(filterLabel);
        filter.Children.Add(search);
        panel.Children.Add(filter);
        search.TextChanged += (_, _) =>
        {
            string q = search.Text.Trim();
            syncing = true;
            // Swapping ItemsSource drops the selection, which would fire SelectionChanged with a
            // null item, so syncing is set around it. An empty query restores the full names list.
            list.ItemsSource = q.Length == 0 ? names : names.Where(n => n.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            syncing = false;
            // Sync reselects the active font if it is still in the filtered list.
            Sync();
        };
        list.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(list);

        TextBlock sizeTitle = Section("Text.Size");
        sizeTitle.Margin = new Thickness(0, 10, 0, 6);
        panel.Children.Add(sizeTitle);
        panel.Children.Add(size);
        return panel;
    }

    private RepeatButton StepButton(bool plus, string tipKey)
    {
        Path glyph = new()
        {
            Data = Geometry.Parse(plus ? "M0,5 H10 M5,0 V10" : "M0,5 H10"),
            Stroke = (Brush)FindResource("Brush.Text"),
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 10,
            Height = 10,
            SnapsToDevicePixels = true,
        };
        RepeatButton button = new() { Style = (Style)FindResource("Btn.Step"), Content = glyph, ToolTip = Loc.Get(tipKey) };
        button.Click += (_, _) =>
        {
            // Steps one point and clamps to the allowed range, then reapplies the system font.
            int next = Math.Clamp(vm.Text.SystemSize + (plus ? 1 : -1), SystemFontLibrary.MinSize, SystemFontLibrary.MaxSize);
            vm.Text.SystemSize = next;
            vm.Text.UseSystem(vm.Text.SystemFontName);
            // Sync skips the size box while it is focused, so the text is written here instead,
            // under syncing so the TextChanged handler does not apply it a second time.
            if (systemSize.IsKeyboardFocusWithin)
            {
                syncing = true;
                systemSize.Text = next.ToString(System.Globalization.CultureInfo.InvariantCulture);
                syncing = false;
            }
        };
        return button;
    }

    private static TextBlock Section(string key) => new()
    {
        Text = Loc.Get(key),
        Style = (Style)Application.Current.FindResource("Text.Section"),
    };

    /// <summary>
    /// Creates a chip whose click runs choose; its checked state is later refreshed by Sync through
    /// isOn. Adding this window's hash code to the group name keeps the name specific to this
    /// instance.
    /// </summary>
    private RadioButton Chip(string text, double width, Func<bool> isOn, Action choose, string group)
    {
        RadioButton control = new()
        {
            Style = (Style)FindResource("Chip"),
            Content = text,
            Width = width,
            GroupName = group + GetHashCode(),
            IsChecked = isOn(),
        };
        control.Click += (_, _) => choose();
        chips.Add((control, isOn));
        return control;
    }

    /// <summary>
    /// Item layout for bitmap fonts: the name, then an image rendered by SampleConverter. The image
    /// is shown at its natural pixel size and doubled by the layout transform, with
    /// nearest-neighbour scaling so pixels stay sharp.
    /// </summary>
    private static DataTemplate BitmapFontTemplate()
    {
        FrameworkElementFactory list = new(typeof(StackPanel));
        list.AppendChild(NameLine());
        FrameworkElementFactory sample = new(typeof(Image));
        sample.SetBinding(Image.SourceProperty, new Binding { Converter = new SampleConverter() });
        sample.SetValue(Image.StretchProperty, Stretch.None);
        sample.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        sample.SetValue(LayoutTransformProperty, new ScaleTransform(2, 2));
        sample.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.NearestNeighbor);
        list.AppendChild(sample);
        return new DataTemplate { VisualTree = list };
    }

    /// <summary>
    /// Item layout for system fonts: the name, then SampleText drawn in that family at size 17 with
    /// aliased, display-mode rendering.
    /// </summary>
    private static DataTemplate SystemFontTemplate()
    {
        FrameworkElementFactory list = new(typeof(StackPanel));
        list.AppendChild(NameLine());
        FrameworkElementFactory sample = new(typeof(TextBlock));
        sample.SetValue(TextBlock.TextProperty, SampleText);
        sample.SetBinding(TextBlock.FontFamilyProperty, new Binding { Converter = new FamilyConverter() });
        sample.SetValue(TextBlock.FontSizeProperty, 17.0);
        sample.SetValue(TextOptions.TextRenderingModeProperty, TextRenderingMode.Aliased);
        sample.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
        list.AppendChild(sample);
        return new DataTemplate { VisualTree = list };
    }

    private static FrameworkElementFactory NameLine()
    {
        FrameworkElementFactory name = new(typeof(TextBlock));
        // An empty Binding binds to the item itself, which is the font name string.
        name.SetBinding(TextBlock.TextProperty, new Binding());
        name.SetValue(TextBlock.FontSizeProperty, 11.5);
        name.SetValue(MarginProperty, new Thickness(0, 0, 0, 3));
        return name;
    }

    private sealed class SampleConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is string name ? FontLibrary.Sample(name, SampleText, unchecked((int)0xFFE8DEFF)) : null;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    private sealed class FamilyConverter : IValueConverter
    {
        /// <summary>
        /// Turns the family name in the list into a FontFamily for the preview; other values
        /// produce null.
        /// </summary>
        public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is string family ? new FontFamily(family) : null;

        /// <summary>
        /// The bindings are one-way, so converting back is never supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
