/*
 * A borderless, transparent WPF window that searches either the active board's items or the app's
 * open and recent boards, and opens the result the user picks. The constructor builds the whole
 * visual tree in code, parses the row template and row style from XAML strings, and wires the
 * keyboard, mouse and window events. When the window loads, it chooses glass or plain styling,
 * positions itself over the owner and applies the starting scope. Every text change or scope
 * switch calls Reload, which rebuilds the result list, increments the shared _generation counter
 * and starts thumbnail loads that are applied only while that generation is still current.
 * Choosing a row closes the window before the row's Open action runs, and closing also increments
 * _generation so that late thumbnails are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Corkboard.Controls;
using Corkboard.Models;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Dialogs;

/// <summary>
/// Spotlight-style finder: the current board's searchable content first, or
/// open and recent boards under "Recent". Up/down moves through the list;
/// Enter opens the highlighted result; Tab switches between the two scopes.
/// </summary>
internal sealed class BoardSearchDialog : Window
{
    /// <summary>
    /// The sheet is 640 DIPs wide, and the window adds Radius on each side, so the window is 640 +
    /// 2 × 22 = 684 wide.
    /// </summary>
    const double SheetWidth = 640;
    const double Radius = 22;
    /// <summary>
    /// This must match the Grid Height="54" in RowTemplate, because the list's MaxHeight is
    /// computed from these constants rather than measured.
    /// </summary>
    const double RowHeight = 54;
    const int MostRows = 7;
    const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

    /// <summary>
    /// These namespace declarations are spliced into both XAML strings so that XamlReader.Parse can
    /// resolve the default and x: prefixes in a fragment that has no enclosing document.
    /// </summary>
    const string Presentation = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    /// <summary>
    /// The glyph tile sits under the Picture border. While Thumbnail is null, the trigger collapses
    /// Picture and the glyph shows. Hit raises PropertyChanged, so a thumbnail that arrives later
    /// replaces the glyph in a row that is already shown.
    /// </summary>
    const string RowTemplate = $$"""
    <DataTemplate {{Presentation}}>
      <Grid Height="54">
        <Grid.ColumnDefinitions><ColumnDefinition Width="Auto"/><ColumnDefinition/></Grid.ColumnDefinitions>
        <Border x:Name="Tile" Width="40" Height="40" Margin="12,0,12,0" CornerRadius="8" Background="{DynamicResource GlassHoverBrush}">
          <Grid>
            <TextBlock x:Name="Glyph" Text="{Binding Glyph}" FontFamily="{{IconFont}}" FontSize="17"
                       HorizontalAlignment="Center" VerticalAlignment="Center"/>
            <Border x:Name="Picture" CornerRadius="8">
              <Border.Background><ImageBrush ImageSource="{Binding Thumbnail}" Stretch="UniformToFill"/></Border.Background>
            </Border>
          </Grid>
        </Border>
        <StackPanel Grid.Column="1" VerticalAlignment="Center" Margin="0,0,16,0">
          <TextBlock Text="{Binding Title}" FontSize="14" FontWeight="Medium" TextTrimming="CharacterEllipsis" TextWrapping="NoWrap"/>
          <TextBlock Text="{Binding Detail}" FontSize="11.5" Opacity="0.72" TextTrimming="CharacterEllipsis" TextWrapping="NoWrap" Margin="0,1,0,0"/>
        </StackPanel>
      </Grid>
      <DataTemplate.Triggers>
        <DataTrigger Binding="{Binding Thumbnail}" Value="{x:Null}">
          <Setter TargetName="Picture" Property="Visibility" Value="Collapsed"/>
        </DataTrigger>
      </DataTemplate.Triggers>
    </DataTemplate>
    """;

    /// <summary>
    /// This template replaces the ListBoxItem template entirely, so hover and selection colours
    /// come only from the theme's dynamic brushes. The IsSelected trigger is declared after
    /// IsMouseOver, so a selected row keeps its accent background while the mouse is over it.
    /// </summary>
    const string RowStyle = $$"""
    <Style TargetType="ListBoxItem" {{Presentation}}>
      <Setter Property="Foreground" Value="{DynamicResource TextPrimaryBrush}"/>
      <Setter Property="FocusVisualStyle" Value="{x:Null}"/>
      <Setter Property="Template">
        <Setter.Value>
          <ControlTemplate TargetType="ListBoxItem">
            <Border x:Name="Row" CornerRadius="11" Margin="4,2,4,2" Background="Transparent">
              <ContentPresenter/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property="IsMouseOver" Value="True">
                <Setter TargetName="Row" Property="Background" Value="{DynamicResource GlassHoverBrush}"/>
              </Trigger>
              <Trigger Property="IsSelected" Value="True">
                <Setter TargetName="Row" Property="Background" Value="{DynamicResource AccentBrush}"/>
                <Setter Property="Foreground" Value="{DynamicResource AccentForegroundBrush}"/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    """;

    readonly AppViewModel _app;
    readonly GlassSurface _glass;
    readonly Squircle _ground;
    readonly TextBox _search;
    readonly TextBlock _placeholder;
    /// <summary>
    /// Both arrays are indexed by the scope value, 0 or 1, and SetScope restyles both entries on
    /// every call.
    /// </summary>
    readonly TextBlock[] _scopes;
    readonly Border[] _scopePills;
    readonly ListBox _list;
    readonly Border _divider;
    readonly TextBlock _status;
    int _scope;          // 0 "This Board"  1 "Recent"
    /// <summary>
    /// Reload and Closed each increment this counter. Thumbnail callbacks compare the value they
    /// captured against it, so images for an outdated query or a closed window are discarded.
    /// </summary>
    int _generation;
    /// <summary>
    /// This becomes true once Closing fires, so losing activation during the close does not call
    /// Close a second time.
    /// </summary>
    bool _closing;

    /// <summary>
    /// The library flag sets only the starting scope: true starts on Recent and false on This
    /// Board. The list is first filled when Loaded calls SetScope.
    /// </summary>
    internal BoardSearchDialog(AppViewModel app, bool library)
    {
        _app = app;
        _scope = library ? 1 : 0;
        Title = "Find";
        WindowStyle = WindowStyle.None;
        // WPF permits a transparent window only when WindowStyle is None, which is set on the line
        // above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Width = SheetWidth + Radius * 2; // rim room for the shadow + glass bleed
        // The height follows the content, so the window grows with the list up to its MaxHeight
        // and shrinks when the list collapses for zero results.
        SizeToContent = SizeToContent.Height;

        // The lens sits below the sheet; while it is live the sheet's own
        // background and outline go transparent.
        _glass = new GlassSurface { GlassRadius = Radius, RimScale = 0.75, GlareScale = 0.4, LeastTint = 0.62, Visibility = Visibility.Collapsed };
        _ground = new Squircle { CornerRadius = new CornerRadius(Radius), BorderThickness = new Thickness(1) };

        _search = new TextBox
        {
            FontSize = 22, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0), Margin = new Thickness(12, 0, 12, 0),
        };
        // The placeholder shares the text box's grid cell and takes no hit tests, so clicks reach
        // the text box. Reload shows it only while the text is empty.
        _placeholder = new TextBlock
        {
            Text = "Text, filename or URL", FontSize = 22, IsHitTestVisible = false,
            Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        _scopes = [
            new TextBlock { Text = "This Board", FontSize = 11, FontWeight = FontWeights.Medium },
            new TextBlock { Text = "Recent", FontSize = 11, FontWeight = FontWeights.Medium }];
        _scopePills = new Border[2];

        _list = new ListBox
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Padding = new Thickness(0, 6, 0, 6),
        };
        _divider = new Border { Height = 1, Margin = new Thickness(16, 0, 16, 0) };
        _status = new TextBlock { FontSize = 11, Margin = new Thickness(Radius, 8, Radius, 10), TextTrimming = TextTrimming.CharacterEllipsis };

        var search = new TextBlock
        {
            Text = "\uE721", FontFamily = new FontFamily(IconFont), FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0),
        };
        search.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        _placeholder.Opacity = 0.7;
        _search.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        _search.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextPrimaryBrush");
        _search.SetResourceReference(Control.FontFamilyProperty, "BodyFont");
        _search.FocusVisualStyle = null;
        _search.Style = null;

        var field = new Grid();
        field.Children.Add(_placeholder); field.Children.Add(_search);

        var scopeBar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
        for (int i = 0; i < 2; i++)
        {
            // The handler captures this per-iteration copy. Capturing i would leave both handlers
            // reading the shared loop variable, which equals 2 once the loop ends.
            int chosen = i;
            _scopePills[i] = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 3, 8, 3), Child = _scopes[i], Cursor = Cursors.Hand };
            // The click is marked handled so it goes no further than the pill.
            _scopePills[i].MouseLeftButtonDown += (_, e) => { SetScope(chosen); e.Handled = true; };
            scopeBar.Children.Add(_scopePills[i]);
        }

        // The search row has three columns: the icon, a field that stretches, and the scope pills.
        var row = new Grid { Height = 60 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(field, 1); Grid.SetColumn(scopeBar, 2);
        row.Children.Add(search); row.Children.Add(field); row.Children.Add(scopeBar);
        _divider.SetResourceReference(Border.BackgroundProperty, "HairlineBrush");
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

        // Each dialog parses both strings once. The casts throw if the parsed root is not a
        // DataTemplate or a Style.
        _list.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(RowTemplate);
        _list.ItemContainerStyle = (Style)System.Windows.Markup.XamlReader.Parse(RowStyle);
        // Seven 54-high rows with their 2+2 margin, plus the list's 6+6 padding and the 1+1 padding
        // inside the stock ListBox's border, give 420, so at most seven rows show before scrolling.
        _list.MaxHeight = MostRows * (RowHeight + 4) + 12 + 2;
        _list.Margin = new Thickness(8, 0, 8, 0);
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.Focusable = false;     // typing never leaves the search field

        var sheet = new StackPanel();
        sheet.Children.Add(row); sheet.Children.Add(_divider); sheet.Children.Add(_list); sheet.Children.Add(_status);
        _ground.Child = sheet;
        _ground.Margin = new Thickness(Radius);
        var root = new Grid();
        // The lens is added first, so it draws beneath the sheet.
        root.Children.Add(_glass); root.Children.Add(_ground);
        Content = root;

        // Every keystroke runs a full Reload with no delay. Overlapping thumbnail work is sorted
        // out by _generation.
        _search.TextChanged += (_, _) => Reload();
        // By the time the button is released, mouse-down has already selected the clicked row.
        // ContainerFromElement ensures that clicks on padding or the scroll bar, which hit no
        // ListBoxItem, open nothing.
        _list.PreviewMouseLeftButtonUp += async (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is ListBoxItem) await ChooseAsync();
        };
        PreviewKeyDown += async (_, e) =>
        {
            // Handling keys in the preview phase catches them before the text box does, so Enter,
            // Tab and the arrow keys never edit the text or move focus.
            if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
            if (e.Key == Key.Space && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { e.Handled = true; Close(); return; }

            if (e.Key == Key.Enter) { e.Handled = true; await ChooseAsync(); return; }
            if (e.Key == Key.Tab) { e.Handled = true; SetScope(1 - _scope); return; }
            if (e.Key is Key.Down or Key.Up)
            { // keyboard drives the highlight while typing continues
                if (_list.Items.Count > 0)
                {
                    // The highlight stops at the ends and does not wrap. From index 0, Up gives
                    // -1, which is clamped to 0. With 5 rows at index 4, Down gives 5, which is
                    // clamped to 4. With nothing selected (-1), Down gives 0.
                    _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, _list.Items.Count - 1);
                    _list.ScrollIntoView(_list.SelectedItem);
                }
                e.Handled = true;
            }
        };
        // The finder closes like a popup when activation moves to any other window.
        Deactivated += (_, _) => { if (!_closing) Close(); };
        Closing += (_, _) => _closing = true;
        // Incrementing the counter after the close makes every pending thumbnail callback fail its
        // check, and clearing ItemsSource releases the hits.
        Closed += (_, _) => { _generation++; _list.ItemsSource = null; };

        LocationChanged += (_, _) => _glass.Follow();
        SizeChanged += (_, _) => _glass.Follow();
        // Styling comes first, and Place runs once layout has given the window an ActualWidth.
        // SetScope then fills the list and highlights the starting pill.
        Loaded += (_, _) =>
        {
            ApplyGlass();
            Place();
            SetScope(_scope);
            _search.Focus();
        };
    }

    /// <summary>The lens when the owner hosts the glass window layer; otherwise
    /// the menu brushes with a drop shadow.</summary>
    void ApplyGlass()
    {
        bool live = GlassLook.Active && GlassSurface.WindowLayer != null &&
                    ReferenceEquals(Window.GetWindow(GlassSurface.WindowLayer), Owner);
        if (live) _glass.Behind = GlassSurface.WindowLayer;
        _glass.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        if (live)
        {
            _ground.Background = Brushes.Transparent;
            _ground.BorderBrush = Brushes.Transparent;
            _ground.Effect = null;
            // Window resources are searched before application resources, so the dialog's
            // DynamicResource lookups check this palette first.
            Resources.MergedDictionaries.Add(GlassLook.Palette);
        }
        else
        {
            // Resource references rather than fixed brushes let the plain look follow theme
            // changes.
            _ground.SetResourceReference(Border.BackgroundProperty, "MenuBgBrush");
            _ground.SetResourceReference(Border.BorderBrushProperty, "MenuBorderBrush");
            _ground.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.25, Color = Colors.Black };
        }
    }

    void Place()
    {
        // If the owner has no FrameworkElement content, or that content is not yet in a
        // presentation source, the window is not moved and stays where WPF placed it.
        if (Owner?.Content is not FrameworkElement host ||
            PresentationSource.FromVisual(host)?.CompositionTarget is not { } target) return;
        var origin = host.PointToScreen(new Point(0, 0));
        // PointToScreen returns device pixels, but Left and Top are in DIPs. At 150% scaling, a
        // screen point of (300, 150) becomes (200, 100).
        var dip = target.TransformFromDevice.Transform(origin);
        Left = dip.X + (host.ActualWidth - ActualWidth) / 2;
        // For a host 900 high, 0.2 × 900 = 180 is capped at 140. For a host 500 high, the offset
        // is 100. Radius is then subtracted so that the sheet, not the window's transparent rim,
        // lands at that offset.
        Top = dip.Y + Math.Min(140, host.ActualHeight * 0.2) - Radius; // search row near the top third; rim offsets the shadow
        _glass.Follow();
    }

    /// <summary>
    /// This runs even when the scope is unchanged, because Loaded uses it for the first styling and
    /// fill. It refocuses the field because clicking a pill could take focus away.
    /// </summary>
    void SetScope(int scope)
    {
        _scope = scope;
        for (int i = 0; i < 2; i++)
        {
            bool on = i == scope;
            if (on) _scopePills[i].SetResourceReference(Border.BackgroundProperty, "GlassHoverBrush");
            else _scopePills[i].Background = Brushes.Transparent;
            _scopes[i].SetResourceReference(TextBlock.ForegroundProperty, on ? "TextPrimaryBrush" : "TextMutedBrush");
        }
        Reload();
        _search.Focus();
    }

    /// One result row.
    sealed class Hit : INotifyPropertyChanged
    {
        ImageSource _thumbnail;
        public required string Title { get; init; }
        public required string Detail { get; init; }
        public required string Glyph { get; init; }
        /// <summary>
        /// This runs after the dialog has closed. Board hits complete synchronously and return a
        /// completed task.
        /// </summary>
        public required Func<Task> Open { get; init; }
        /// <summary>May arrive after the list is already shown.</summary>
        public ImageSource Thumbnail
        {
            get => _thumbnail;
            set { _thumbnail = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail))); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public override string ToString() => $"{Title}, {Detail}";
    }

    void Reload()
    {
        int generation = ++_generation; // searches can overlap; last one wins
        _placeholder.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var hits = new List<Hit>();
        string query = _search.Text;

        // Recent lists open boards first, then recent entries that are not open. A blank or
        // whitespace query lists everything, while This Board passes the query unchanged to
        // BoardSearch.Items.
        if (_scope == 1)
        {
            foreach (var board in _app.Boards.Where(board => string.IsNullOrWhiteSpace(query) || BoardSearch.Matches(query, board.Name, board.FilePath)))
            {
                // An open board borrows the picture of the recent entry that has the same path,
                // and gets none if no entry matches.
                BitmapSource image = _app.Recent.FirstOrDefault(recent => RecentBoards.SamePath(board.FilePath, recent.Path))?.Picture;
                hits.Add(new Hit { Title = board.Name,
                    Detail = board.FilePath ?? "Unsaved board",
                    Glyph = "\uE8A1", Thumbnail = image,
                    Open = () => { _app.ActiveBoard = board; return Task.CompletedTask; } });
            }
            // Recent entries whose path matches an open board are skipped, so each board appears
            // once.
            foreach (var recent in _app.Recent.Where(recent => !_app.Boards.Any(board => RecentBoards.SamePath(board.FilePath, recent.Path)) && (string.IsNullOrWhiteSpace(query) || BoardSearch.Matches(query, recent.Name, recent.Path))))
            {
                hits.Add(new Hit { Title = recent.Name,
                    Detail = recent.Path, Glyph = "\uE8A1",
                    Thumbnail = recent.Picture, Open = () => _app.OpenBoardFileFromPath(recent.Path) });
            }
        }
        // "This Board" grounds in the open board; on the home screen it has nothing to list.
        else if (_app.ActiveBoard is { } board)
        {
            // Labels first; missing thumbnails load one by one afterwards.
            var late = new List<(Hit Hit, BoardItemViewModel Item)>();
            foreach (var item in BoardSearch.Items(board, query))
            {
                // The title falls back from the link title to the note text, then to the file
                // name. Path.GetFileName returns null for a null path, and in that case the type
                // name is used.
                string text = item.LinkTitle.Length > 0 ? item.LinkTitle
                        : item.NoteText.Length > 0 ? item.NoteText
                        : Path.GetFileName(item.SourceFilePath) ?? item.Type.ToString();
                // The text is cut to 160 characters before line breaks are folded. The detail is
                // the type followed by the URL, the source path or the board name, such as "Link ·
                // " plus the URL.
                var hit = new Hit {
                    Title = OneLine(text.Length > 160 ? text[..160] : text),
                    Detail = OneLine($"{item.Type} · {(item.LinkUrl.Length > 0 ? item.LinkUrl : item.SourceFilePath ?? board.Name)}"),
                    Glyph = GlyphFor(item.Type), Thumbnail = item.CachedThumbnail(),
                    Open = () => { _app.FocusSearchResult(board, item); return Task.CompletedTask; } };
                hits.Add(hit);
                if (hit.Thumbnail is null)
                {
                    late.Add((hit, item));
                }
            }
            // Only the first 24 rows without a cached thumbnail start a load, and the rest keep
            // their glyph. Each load carries this Reload's generation.
            foreach (var (hit, item) in late.Take(24))
            {
                LoadThumbnail(hit, item, generation);
            }
        }

        _list.ItemsSource = hits;
        // The first row is selected straight away, so pressing Enter opens it without any arrow
        // key.
        if (hits.Count > 0)
        {
            _list.SelectedIndex = 0;
            _list.ScrollIntoView(_list.SelectedItem);
        }
        _list.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The counts read "1 result" and "3 results". The hint about Recent appears only for an
        // empty query on This Board.
        _status.Text = hits.Count == 0
            ? (query.Length == 0 && _scope == 0 ? "Search this board’s text, filenames and links  ·  Tab switches to Recent" : "No results")
            : $"{hits.Count} result{(hits.Count == 1 ? "" : "s")}  ·  ↑ ↓ to choose  ·  Enter to open  ·  Tab to switch scope";
    }

    /// <summary>A thumbnail for a row that had none cached — a card's own
    /// image, a link's saved preview, or a video's poster — loaded off the UI
    /// thread and assigned only if this search is still current.</summary>
    void LoadThumbnail(Hit hit, BoardItemViewModel item, int generation)
    {
        // This drops null images and any image that arrives after a newer Reload or after the
        // window has closed.
        void Set(ImageSource image)
        {
            if (image != null && generation == _generation) hit.Thumbnail = image;
        }
        // A video prefers its linked file to its source file and is skipped when the file does not
        // exist. The poster callback posts to the dispatcher, which then reads the poster from the
        // service's cache.
        if (item.Type == BoardItemType.Video && (item.LinkedVideoPath ?? item.SourceFilePath) is { } video && File.Exists(video))
        {
            VideoPosterService.RequestAsync(video, () => _ = Dispatcher.InvokeAsync(() => Set(VideoPosterService.TryGetCached(video))));
            return;
        }
        // Items of any type other than video, photo, GIF or link keep their glyph.
        if (item.Type is not (BoardItemType.Photo or BoardItemType.Gif or BoardItemType.Link)) return;
        // Reading and decoding bytes happens on a worker thread; both decodes freeze the bitmap so
        // the UI thread can use it. A photo or GIF is decoded upright by its EXIF orientation, as
        // the board draws it.
        _ = Task.Run(() =>
        {
            // A link uses its saved preview bytes, and a null or empty preview gives no image.
            var image = item.Type != BoardItemType.Link ? item.FullPicture(96)
                : item.PreviewBytes is { Length: > 0 } bytes ? Small(bytes) : null;
            if (image != null) _ = Dispatcher.InvokeAsync(() => Set(image));
        });
    }

    /// A 96px-wide, frozen decode for a search row; null when the bytes
    /// don't decode.
    static BitmapSource Small(byte[] bytes)
    {
        // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
        // afterwards. Setting only DecodePixelWidth keeps the aspect ratio. Freezing allows a
        // worker-thread decode to be used on the UI thread, and any failure returns null.
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(bytes, false);
            image.DecodePixelWidth = 96;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each line is trimmed, blank lines are removed, and the rest are joined with spaces. For
    /// example, "  Shopping\r\n\r\n milk " becomes "Shopping milk".
    /// </summary>
    static string OneLine(string text) =>
        string.Join(' ', text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Photo and Gif share a glyph, and any type not listed falls back to the default.
    /// </summary>
    static string GlyphFor(BoardItemType type) => type switch
    {
        BoardItemType.Photo or BoardItemType.Gif => "\uE91B",
        BoardItemType.Video => "\uE714",
        BoardItemType.Note => "\uE70B",
        BoardItemType.Text => "\uE8D2",
        BoardItemType.Link => "\uE71B",
        BoardItemType.Group => "\uE8A9",
        BoardItemType.Pdf => "\uE8A5",
        _ => "\uE774"
    };
    async Task ChooseAsync()
    {
        // With no row selected, for example when the list is empty, Enter and clicks do nothing.
        if (_list.SelectedItem is not Hit hit) return;
        var owner = Owner;           // close first,
        Close();                     // then bring the owner forward
        owner?.Activate();
        // Open runs after the close, when _generation has already moved on, so any thumbnail
        // callbacks from this search are ignored.
        await hit.Open();
    }
}
