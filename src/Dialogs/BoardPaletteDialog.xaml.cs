/*
 * Builds a list of colors from board images or typed values, then passes the finished list to the
 * insert callback and closes. Extraction gathers image bytes or file paths from
 * BoardPaletteExtractor.Sources, samples them on a background thread, and merges the results into
 * _colors, skipping any hex already present. The editor parses text in the chosen format through
 * ColorValue and either appends a swatch or replaces the one being edited. _colors backs both list
 * controls, and UpdatePalette must run after each change to keep the count, empty state and insert
 * button in step. Closing the window cancels a running extraction, and _closed stops later code
 * from touching the closed window.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Corkboard.Media;
using Corkboard.Services;
using Corkboard.ViewModels;

namespace Corkboard.Dialogs;

/// <summary>
/// Extracts a working palette from the board or selection and lets the user
/// refine, copy, or insert it as one movable palette item.
/// </summary>
public partial class BoardPaletteDialog : Window
{
    private readonly BoardViewModel _board;
    private readonly Action<IReadOnlyList<BoardPaletteColor>> _insert;
    /// <summary>
    /// Both PaletteItems and PaletteRibbon bind to this one collection, so a single change shows in
    /// both.
    /// </summary>
    private readonly ObservableCollection<BoardPaletteColor> _colors = [];
    private string _format = "HEX";
    /// <summary>
    /// Holds the last valid parsed color, which is reused when the format changes so the input can
    /// be rewritten in the new notation.
    /// </summary>
    private System.Windows.Media.Color _currentColor = System.Windows.Media.Color.FromRgb(0x5a, 0x7b, 0xf2);
    private bool _extracting;
    /// <summary>
    /// Set on Closed so code resuming after an await leaves the closed window's controls alone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Non-null only while an extraction runs, which lets the Closed handler cancel it.
    /// </summary>
    private CancellationTokenSource? _extractionCancellation;
    /// <summary>
    /// The swatch being edited; while it is null, Add appends a new swatch.
    /// </summary>
    private BoardPaletteColor? _editing;

    public BoardPaletteDialog(
        BoardViewModel board, Action<IReadOnlyList<BoardPaletteColor>> insert)
    {
        InitializeComponent();
        _board = board;
        _insert = insert;
        PaletteItems.ItemsSource = _colors;
        PaletteRibbon.ItemsSource = _colors;
        // Enabled only when the current selection yields at least one image source.
        SelectionButton.IsEnabled = BoardPaletteExtractor.Sources(board, true).Any();
        Closed += (_, _) =>
        {
            _closed = true;
            _extractionCancellation?.Cancel();
        };
        Loaded += (_, _) =>
        {
            ColorInput.Focus();
            ColorInput.SelectAll();
        };
        // Caps the surface at 600 by 560 but shrinks it to the work area minus 48, never below
        // zero.
        PaletteSurface.Width = Math.Min(600, Math.Max(0, SystemParameters.WorkArea.Width - 48));
        PaletteSurface.Height = Math.Min(560, Math.Max(0, SystemParameters.WorkArea.Height - 48));
        UpdateInput();
        UpdatePalette();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await ExtractAsync(selectedOnly: false);

    private async void Selection_Click(object sender, RoutedEventArgs e)
        => await ExtractAsync(selectedOnly: true);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async Task ExtractAsync(bool selectedOnly)
    {
        // A second click during an extraction is ignored.
        if (_extracting) return;
        _extracting = true;
        BoardButton.IsEnabled = SelectionButton.IsEnabled = false;
        FeedbackText.Text = "Extracting colors…";
        // The finally block clears _extractionCancellation before this source is disposed, so a
        // later Closed event never cancels a disposed source.
        using var cancellation = new CancellationTokenSource();
        (byte[]? Bytes, string? Path, ImageCrop? Part)[] sources;
        try
        {
            _extractionCancellation = cancellation;
            // Link items supply their preview bytes and no path; other items supply media bytes
            // with the linked file path as a fallback.
            sources = BoardPaletteExtractor.Sources(_board, selectedOnly)
                .Select(item => (
                    item.Type == Models.BoardItemType.Link ? item.PreviewBytes : item.MediaBytes,
                    item.Type == Models.BoardItemType.Link ? null : item.LinkedMediaPath,
                    BoardPaletteExtractor.PartOf(item)))
                .ToArray();
            // Pull sources one at a time on a background thread, loading each
            // image file fresh (no image cache), so only one decoded bitmap is
            // in memory at once no matter how many images the board holds.
            var colors = await Task.Run(
                () => BoardPaletteExtractor.ExtractParts(Sources(), cancellation.Token),
                cancellation.Token);
            // The window closed during the await, so the result is dropped.
            if (_closed) return;
            var added = 0;
            foreach (var color in colors)
            {
                // Deduplicates by hex alone, including against typed colors, so running the same
                // extraction twice reports "0 colors added" the second time.
                if (_colors.Any(existing => existing.Hex == color.Hex)) continue;
                _colors.Add(color);
                added++;
            }
            FeedbackText.Text = colors.Count == 0
                ? "No image colors found. Add a color below."
                : $"{added} colors added from {(selectedOnly ? "selected images" : "the board")}.";
            UpdatePalette();
        }
        catch
        {
            // This also catches the cancellation raised on close, and _closed suppresses the
            // message in that case.
            if (!_closed)
                FeedbackText.Text = "Could not read these images. Try another image.";
        }
        finally
        {
            _extractionCancellation = null;
            _extracting = false;
            if (!_closed)
            {
                BoardButton.IsEnabled = true;
                // Recomputed because the selection may have changed while extraction ran.
                SelectionButton.IsEnabled = BoardPaletteExtractor.Sources(_board, true).Any();
            }
        }

        // Enumerates sources lazily so each one is read only when the
        // extractor needs it, and dropped right after it is sampled.
        IEnumerable<(byte[]? Bytes, ImageCrop? Part)> Sources()
        {
            foreach (var (bytes, path, part) in sources)
            {
                // Checked before each source, so a cancel takes effect between files.
                cancellation.Token.ThrowIfCancellationRequested();
                // Sources without bytes carry only a path: read the file now.
                var data = bytes;
                if (data is null && path is not null)
                {
                    // Files that cannot be read are skipped.
                    try { data = File.ReadAllBytes(path); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // Null and zero-length data are skipped.
                if (data is { Length: > 0 })
                    yield return (data, part);
            }
        }
    }

    private void Format_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string format })
            _format = format;
        // Checked can fire while InitializeComponent is still running, before ColorInput is
        // assigned.
        if (ColorInput is null) return;
        // Rewrites the input from the last valid color rather than the current text, so invalid
        // text is replaced.
        ColorInput.Text = ColorValue.Format(_currentColor, _format);
        UpdateInput();
    }

    private void Input_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can also fire during initialization, before AddButton exists.
        if (AddButton is not null) UpdateInput();
    }

    private void UpdateInput()
    {
        var valid = ColorValue.TryParse(ColorInput.Text, _format, out var color);
        AddButton.IsEnabled = valid;
        var hint = _format switch
        {
            "RGB" => "R, G, B · 0–255 or percentages",
            "HSL" => "H 0–360 · S, L 0–100%",
            "CMYK" => "C, M, Y, K · 0–100% · digital preview",
            _ => "#RGB or #RRGGBB",
        };
        // A valid value shows the hint as is; an invalid one is shown as "Use …."
        InputHint.Text = valid ? hint : "Use " + hint + ".";
        if (!valid)
        {
            DigitalValues.Text = "Enter a valid " + _format + " value.";
            return;
        }
        // Only a valid parse updates _currentColor.
        _currentColor = color;
        ColorPreview.Background = new System.Windows.Media.SolidColorBrush(color);
        PreviewHex.Text = ColorValue.Hex(color);
        // Weighted luminance picks the text color: the default 90,123,242 gives about 126.7, so
        // white; pure yellow 255,255,0 gives about 225.9, so black.
        PreviewHex.Foreground = color.R * 0.299 + color.G * 0.587 + color.B * 0.114 > 156
            ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
        DigitalValues.Text = "RGB " + ColorValue.Rgb(color);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Re-parses the input rather than trusting _currentColor, so Enter on invalid text does
        // nothing.
        if (!ColorValue.TryParse(ColorInput.Text, _format, out var color)) return;
        var name = string.IsNullOrWhiteSpace(ColorName.Text) ? null : ColorName.Text.Trim();
        var swatch = new BoardPaletteColor(ColorValue.Hex(color), 0, name);
        // A typed color counts as a duplicate only when both hex and name match; the swatch being
        // edited is excluded, so saving it unchanged is allowed.
        if (_colors.Any(existing => !ReferenceEquals(existing, _editing) &&
            existing.Hex == swatch.Hex && existing.Name == name))
        {
            FeedbackText.Text = "This color is already in the palette.";
            return;
        }
        // If the edited swatch is no longer in the list, IndexOf returns -1 and the swatch is
        // appended instead.
        var index = _editing is null ? -1 : _colors.IndexOf(_editing);
        if (index >= 0)
        {
            // Replacing by index keeps the swatch's position in the palette.
            _colors[index] = swatch;
            FeedbackText.Text = "Updated " + swatch.Label;
        }
        else
        {
            _colors.Add(swatch);
            FeedbackText.Text = "Added " + swatch.Label;
        }
        // Returns the editor to new-color mode and clears the name, but keeps the color text.
        NewColor_Click(sender, e);
        UpdatePalette();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: BoardPaletteColor color }) return;
        _editing = color;
        EditorTitle.Text = "Edit color";
        AddButton.Content = "Save color";
        NewColorButton.Visibility = Visibility.Visible;
        // Parses the stored hex so it can be shown in the currently selected format.
        ColorValue.TryParse(color.Hex, "HEX", out _currentColor);
        ColorInput.Text = ColorValue.Format(_currentColor, _format);
        ColorName.Text = color.Name ?? "";
        ColorInput.Focus();
        ColorInput.SelectAll();
        UpdateInput();
    }

    private void NewColor_Click(object sender, RoutedEventArgs e)
    {
        _editing = null;
        EditorTitle.Text = "New color";
        AddButton.Content = "Add color";
        NewColorButton.Visibility = Visibility.Collapsed;
        ColorName.Clear();
    }

    private void UpdatePalette()
    {
        EmptyState.Visibility = _colors.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        InsertButton.IsEnabled = _colors.Count > 0;
        PaletteRibbon.Visibility = _colors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PaletteCount.Text = _colors.Count == 1 ? "1 color" : $"{_colors.Count} colors";
    }

    private void Swatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: BoardPaletteColor color }) return;
        try
        {
            // Another process can hold the clipboard, and then this call throws.
            Clipboard.SetText(color.Hex);
            FeedbackText.Text = "Copied " + color.Hex;
        }
        catch
        {
            FeedbackText.Text = "Clipboard is busy. Try Copy again.";
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: BoardPaletteColor color })
        {
            _colors.Remove(color);
            // Removing the swatch under edit resets the editor, so a later save cannot target a
            // missing item.
            if (ReferenceEquals(color, _editing)) NewColor_Click(sender, e);
        }
        UpdatePalette();
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        if (_colors.Count == 0) return;
        // Passes a copied array instead of the live collection.
        _insert(_colors.ToArray());
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on header buttons do not start a drag; DragMove throws if the left button has
        // already been released.
        if (e.OriginalSource is not Button && e.LeftButton == MouseButtonState.Pressed)
            try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase so Escape closes the dialog before child controls see it.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Keyboard.FocusedElement is TextBox)
        {
            Add_Click(sender, e);
            e.Handled = true;
        }
    }
}
