using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Corkboard.Media;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Controls;

// The item's lifecycle: wiring up when the XAML Loaded event fires (finding the canvas, the
// initial layout, subscribing to the PropertyChanged the rest of the control reacts to), tearing it
// all down when the item is unloaded (unsubscribing, finishing any in-progress edit in both its
// forms), and the little "stay in sync with what the model and app just told us" updates.
public partial class BoardItemControl
{
    static bool IsInside(DependencyObject element, DependencyObject container)
    {
        // Visuals walk the visual tree, others such as text elements walk the logical tree, so
        // content inside a TextBlock is still found.
        for (var node = element; node is not null; node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                                                               ? VisualTreeHelper.GetParent(node)
                                                               : LogicalTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, container))
                return true;
        }
        return false;
    }

    static T? FindAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        // Returns null if no ancestor of that type exists, as with an item not hosted on a canvas.
        while (parent is not null && parent is not T)
            parent = VisualTreeHelper.GetParent(parent);
        return parent as T;
    }

    // A removed item must not keep live subscriptions or a drag-render handler
    void BoardItemControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Rendering is a static event; a leftover handler would keep this control alive and
        // running each frame.
        if (_dragRenderingHooked)
        {
            System.Windows.Media.CompositionTarget.Rendering -= ApplyPendingDrag;
            _dragRenderingHooked = false;
        }
        _dragMovers = null;
        if (_resizeRenderingHooked)
        {
            System.Windows.Media.CompositionTarget.Rendering -= ApplyPendingResize;
            _resizeRenderingHooked = false;
        }
        _pendingResizeThumb = null;
        ChromeScale.Counter.Changed -= Zoom_Changed;
        if (_watchedItem is { } item)
        {
            item.PropertyChanged -= ViewModel_PropertyChanged;
            // Recycling mid-edit (an undo, a cleared board) must not orphan the edit's undo capture
            // or the title's edit state
            if (item.IsEditing)
            {
                // The title and text edits use one IsEditing flag, so the item type picks which to
                // finish.
                if (GroupTitle.Applies(item))
                    FinishTitleEdit(item, keep: true);
                else
                    FinishEditing(item);
            }
        }
        if (_watchedApp is { } app)
            app.PropertyChanged -= App_PropertyChanged;
        _watchedItem = null;
        _watchedApp = null;
    }

    void BoardItemControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Find the canvas
        _canvas = FindAncestor<BoardCanvas>(this);

        if (ViewModel is not { } vm)
            return;

        if (vm.Type == BoardItemType.Group)
            LayoutTitle(vm);
        if (vm.Type == BoardItemType.Link)
            LinkOpenButton.Visibility = Visibility.Visible;

        // Loaded can fire again after reparenting; the guard keeps subscriptions single.
        if (_watchedItem is null)
        {
            _watchedItem = vm;
            vm.PropertyChanged += ViewModel_PropertyChanged;
            ChromeScale.Counter.Changed += Zoom_Changed;
        }
        if (_watchedApp is null)
        {
            // The app may be missing on the first load and is subscribed on a later one.
            if (App is { } app)
            {
                _watchedApp = app;
                app.PropertyChanged += App_PropertyChanged;
            }
        }

        UpdateHandles(vm);

        // A freshly created item can ask to step straight into its editor
        if (vm.RequestFocus)
            ApplyRequestedFocus();
    }

    void ApplyRequestedFocus()
    {
        if (ViewModel is not { } vm)
            return;
        // Cleared first so the PropertyChanged it raises does not start editing again.
        vm.RequestFocus = false;
        if (GroupTitle.Applies(vm))
            BeginTitleEdit();
        else
            BeginEditing();
    }

    void Zoom_Changed(object? sender, EventArgs e)
    {
        if (ViewModel is not { } vm)
            return;
        UpdateHandles(vm);
        LayoutTitle(vm);
    }

    void UpdateHandles(BoardItemViewModel viewModel)
    {
        // Handles belong to a single selected item
        var show = viewModel.IsSelected && App?.HasMultiSelection != true ? Visibility.Visible : Visibility.Collapsed;
        HandleTl.Visibility = HandleTr.Visibility = HandleBl.Visibility = HandleBr.Visibility = show;
        if (show == Visibility.Visible)
            PlaceCornerHandles(viewModel);

        // Text fits its content, so a text item offers side handles to wrap it to a width -
        // unless a port sits on that side
        var horizontal = show == Visibility.Visible && TextFit.Applies(viewModel)
                         && viewModel.Height * (_canvas?.Zoom ?? 1) >= SideHandleNeedsHeight;
        HandleW.Visibility = horizontal && !viewModel.PortSides.Contains(ConnectionSide.Left)
            ? Visibility.Visible : Visibility.Collapsed;
        HandleE.Visibility = horizontal && !viewModel.PortSides.Contains(ConnectionSide.Right)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // Sits the corner handles on the item's drawn outline, which a rounded item pulls in from its
    // square box; a group's frame gets no outward allowance.
    void PlaceCornerHandles(BoardItemViewModel viewModel)
    {
        // A zero or negative zoom falls back to 1 to avoid dividing by it.
        var zoom = _canvas?.Zoom is > 0 ? _canvas.Zoom : 1;
        // 4 board units scale to 4 screen pixels at any zoom, e.g. 2 at zoom 2.
        var allow = viewModel.Type == BoardItemType.Group ? 0 : 4 / zoom;
        var radius = App?.RoundedCorners == false
        ? 0
        : (TryFindResource("RadiusCard") is CornerRadius r ? r.TopLeft : 8);
        var rim = ItemRenderer.RadiusFor(viewModel.Type, radius);

        var outline = new Rect(0, 0, Math.Max(0, viewModel.Width), Math.Max(0, viewModel.Height));
        outline.Inflate(allow, allow);
        var inset = CornerMarks.MiddleInset(
                    outline,
                    ItemRenderer.SelectionCornerRadius(rim > 0, rim, allow))
                - allow - HandleTl.Width / 2;
        HandleTl.Margin = new Thickness(inset, inset, 0, 0);
        HandleTr.Margin = new Thickness(0, inset, inset, 0);
        HandleBl.Margin = new Thickness(inset, 0, 0, inset);
        HandleBr.Margin = new Thickness(0, 0, inset, inset);
    }

    void App_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppViewModel.IsDarkMode)
            && ViewModel is { IsEditing: true } editing)
        {
            ApplyTextStyle();
        }
        // The && binds to the second name only, so HasMultiSelection runs even with a null view
        // model.
        if (e.PropertyName is nameof(AppViewModel.HasMultiSelection) or nameof(AppViewModel.RoundedCorners) && ViewModel is not null)
        {
            UpdateHandles(ViewModel);
        }
    }

    void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (ViewModel is null)
            return;

        // Covers an item already loaded when focus is requested.
        if (e.PropertyName == nameof(BoardItemViewModel.RequestFocus) && ViewModel.RequestFocus)
            ApplyRequestedFocus();
        if (e.PropertyName is nameof(BoardItemViewModel.Height) or nameof(BoardItemViewModel.Width) or nameof(BoardItemViewModel.IsSelected)
            or nameof(BoardItemViewModel.PortSides))
            UpdateHandles(ViewModel);
        if (ViewModel.Type == BoardItemType.Group && e.PropertyName is
                nameof(BoardItemViewModel.NoteText) or nameof(BoardItemViewModel.Width)
                or nameof(BoardItemViewModel.GroupColorHex) or nameof(BoardItemViewModel.IsReferenceSet))
            LayoutTitle(ViewModel);
        // A PDF card filled while selected brings up its page bar
        if (e.PropertyName == nameof(BoardItemViewModel.HasPdf))
            _canvas?.UpdatePdfBar();
        // Any property change while editing restyles and relays the editor to stay in step with
        // the box.
        if (ViewModel.IsEditing && TextFit.Applies(ViewModel))
        {
            ApplyTextStyle();
            LayoutEditor(ViewModel);
        }
    }
}
