/*
 * Shows a form inside a grid viewport and lets the user zoom and pan it by changing the form's
 * margin. The zoom is a ScaleTransform in the form's LayoutTransform. Every move goes through
 * SetCanvasMargin, which clamps the margin to limits that UpdateMarginLimits derives from the grid
 * size, the form size and the zoom. UpdateScrollBars then mirrors the margin onto two scroll bars.
 * Mouse wheel, pan drags, scroll bar drags and container focus all feed this path, and the
 * remaining members pass form events and editing commands through unchanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Telranor.Forms
{
    public partial class FormEditorControl : UserControl
    {
        public delegate void ZoomScaleChangedHandler(double zoomScale);
        public delegate void NavigationModeChangedHandler(NavigationModes navigationMode);
        public delegate void OnPreviewLeftMouseButtonClickHandler();

        public event ZoomScaleChangedHandler OnZoomScaleChanged;
        public event NavigationModeChangedHandler OnNavigationModeChanged;
        public event OnPreviewLeftMouseButtonClickHandler OnPreviewLeftMouseButtonClick;

        /// <summary>
        /// Drag anchor in this control's coordinates; it is reset on every mouse move, so each move
        /// scrolls only by the distance since the previous one.
        /// </summary>
        private Point _dragStart;
        private Point _dragEnd;
        private NavigationModes _navigationMode;

        /// <summary>
        /// Uniform scale applied to the form, kept within MIN_ZOOM to MAX_ZOOM by ZoomScale.
        /// </summary>
        private double _zoomScale = 1.0;
        private const double ZOOM_SCALE_INCREMENT = 0.1;
        private const double MIN_ZOOM = 0.1;
        private const double MAX_ZOOM = 4.0;
        private const double SCROLL_INCREMENT = 10.0;
        /// <summary>
        /// Gap kept between the form and the grid edges; it enters the margin limits, the scroll
        /// bar range and the thumb position.
        /// </summary>
        private const double BORDER_MARGIN_SIZE = 1.0;

        /// <summary>
        /// Allowed range for the form's left and top margin, recomputed by UpdateMarginLimits when
        /// the zoom or size changes and enforced by SetCanvasMargin.
        /// </summary>
        private double _minLeftMargin;
        private double _maxLeftMargin;
        private double _minTopMargin;
        private double _maxTopMargin;

        public FormEditorControl()
        {
            this.InitializeComponent();

            // ZoomScale casts LayoutTransform to ScaleTransform, so this assignment must happen
            // before any zoom call.
            _form.LayoutTransform = new ScaleTransform();
            _form.OnAddedPage += _form_OnAddedPage;
            _form.OnDeletedPage += _form_OnDeletedPage;
        }

        private void FormEditorControl_Loaded(object sender, RoutedEventArgs e)
        {
            _grid.PreviewMouseWheel += _grid_PreviewMouseWheel;
            _grid.SizeChanged += _grid_SizeChanged;

            // In FillOut mode any left press on the grid or form that no inner element handled
            // starts a pan drag, even when Pan mode is not selected.
            if (Settings.Mode == Modes.FillOut)
            {
                _grid.MouseLeftButtonDown += _canvas_MouseLeftButtonDown;
                _form.MouseLeftButtonDown += _canvas_MouseLeftButtonDown;
            }

            // canvas
            _form.PreviewMouseLeftButtonDown += _canvas_PreviewMouseLeftButtonDown;
            _form.MouseMove += _canvas_MouseMove;
            _form.PreviewMouseLeftButtonUp += _canvas_PreviewMouseLeftButtonUp;
            _form.OnDeletedContainer += _form_OnDeletedContainer;
            _form.OnPreviewSelectionStateChanged += _form_OnPreviewSelectionStateChanged;
            _form.OnSelectionStateChanged += _form_OnSelectionStateChanged;
            _form.OnDraggedContainer += _form_OnDraggedContainer;
            _form.OnResizedContainer += _form_OnResizedContainer;
            _form.OnFormIsDirty += FormIsDirty;
            _form.OnContainerGotFocus += _form_OnContainerGotFocus;
        }

        private void _grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The grid has just been laid out, so the actual sizes are current.
            UpdateSize(true);
        }

        public event IsDirtyHandler OnFormIsDirty;

        private void FormIsDirty(bool isDirty)
        {
            if (OnFormIsDirty != null)
            {
                OnFormIsDirty(isDirty);
            }
        }

        /*
         * Navigation
         * */

        #region Navigation

        private void _grid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A positive Delta means the wheel rolled away from the user.
            bool scrollUp = e.Delta > 0;

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Position in form coordinates, so ZoomScale can keep that point of the form
                // roughly under the pointer.
                Point zoomCenter = Mouse.GetPosition(_form);

                if (scrollUp)
                {
                    ZoomDirection(Directions.In, zoomCenter);
                }
                else
                {
                    ZoomDirection(Directions.Out, zoomCenter);
                }
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                // With Shift held, wheel up raises the left margin to bring the left side into
                // view, and wheel down does the opposite.
                if (scrollUp)
                {
                    Scroll(Directions.Left, SCROLL_INCREMENT);
                }
                else
                {
                    Scroll(Directions.Right, SCROLL_INCREMENT);
                }
            }
            else
            {
                // Returning before e.Handled is set leaves the wheel event to the open drop-down
                // instead of scrolling the page.
                if (_form.IsAnyDropDownOpened)
                {
                    return;
                }

                if (scrollUp)
                {
                    // Up raises the top margin, moving the form down to reveal its upper part.
                    Scroll(Directions.Up, SCROLL_INCREMENT);
                }
                else
                {
                    Scroll(Directions.Down, SCROLL_INCREMENT);
                }
            }

            // Marked handled so no inner element scrolls on the same wheel event.
            e.Handled = true;
        }

        private void _canvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // In Pan mode the press is handled in the preview phase so the form's contents never
            // see it, and capture keeps MouseMove arriving even outside the form.
            if (_navigationMode == NavigationModes.Pan)
            {
                CursorHelper.SetCursor(_form, CursorTypes.ClosedHand);
                // Measured relative to this control rather than the form, because the form itself
                // moves as its margin changes.
                _dragStart = e.GetPosition(this);
                _form.CaptureMouse();
                e.Handled = true;
            }

            // Raised on every preview left press, in either navigation mode.
            if (OnPreviewLeftMouseButtonClick != null)
            {
                OnPreviewLeftMouseButtonClick();
            }
        }

        private void _canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CursorHelper.SetCursor(_form, CursorTypes.ClosedHand);
            _dragStart = e.GetPosition(this);
            _form.CaptureMouse();
        }

        private void _canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Only a captured mouse, set by either button-down handler, scrolls; plain hovering
            // does nothing.
            if (_form.IsMouseCaptured)
            {
                _dragEnd = e.GetPosition(this);
                Vector dragVector = _dragEnd - _dragStart;
                _dragStart = _dragEnd;

                // Zero-length moves are skipped. Example: an anchor at (100,100) and a move to
                // (110,95) scroll by (10,-5), so the form follows the pointer.
                if (dragVector.Length > 0)
                {
                    Scroll(dragVector.X, dragVector.Y);
                }
            }
        }

        private void _canvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Pan mode restores the open hand on release whether or not a drag was captured.
            if (_navigationMode == NavigationModes.Pan)
            {
                CursorHelper.SetCursor(_form, CursorTypes.OpenedHand);
            }

            if (_form.IsMouseCaptured)
            {
                _form.ReleaseMouseCapture();

                // In FillOut mode the closed hand set on press goes back to the arrow once the
                // drag ends.
                if (Settings.Mode == Modes.FillOut)
                {
                    CursorHelper.SetCursor(_form, CursorTypes.Arrow);
                }
            }
        }

        public void SetNavigationMode(NavigationModes navigationMode)
        {
            _navigationMode = navigationMode;
            // The form is given the mode too, so the editor and the form's contents agree on it.
            _form.SetNavigationMode(navigationMode);

            switch (_navigationMode)
            {
                case NavigationModes.Point:
                    CursorHelper.SetCursor(_form, CursorTypes.Arrow);
                    break;
                case NavigationModes.Pan:
                    CursorHelper.SetCursor(_form, CursorTypes.OpenedHand);
                    break;
            }

            if (OnNavigationModeChanged != null)
            {
                OnNavigationModeChanged(navigationMode);
            }
        }

        public void ZoomFit()
        {
            // Each form dimension gets 2 added, the same total as the two BORDER_MARGIN_SIZE gaps.
            // Example: a grid of 800 by 600 and a form of 998 by 498 give 0.8 and 1.2, so the zoom
            // becomes 0.8.
            double scaleWidth = _grid.ActualWidth / (_form.ActualWidth + 2);
            double scaleHeight = _grid.ActualHeight / (_form.ActualHeight + 2);
            ZoomScale(Math.Min(scaleWidth, scaleHeight));
            // Centering runs after the zoom so that it uses the new scale.
            CenterCanvas();
        }

        public void ZoomDirection(Directions direction)
        {
            // Zoom requests without a pointer position keep the grid center fixed.
            ZoomDirection(direction, new Point(_grid.ActualWidth / 2, _grid.ActualHeight / 2));
        }

        public void ZoomDirection(Directions direction, Point zoomCenter)
        {
            double scale = _zoomScale;
            double factor = 1.0;

            // Steps are 0.1 normally, 0.2 when zooming in from 2 or more, and 0.05 when zooming
            // out from 1 or less. Example: 2.0 in gives 2.2, 1.0 out gives 0.95, and 1.5 out gives
            // 1.4.
            if (_zoomScale >= 2 && direction == Directions.In)
            {
                factor = 2.0;
            }

            if (_zoomScale <= 1 && direction == Directions.Out)
            {
                factor = 0.5;
            }

            if (direction == Directions.In)
            {
                scale += (factor * ZOOM_SCALE_INCREMENT);
            }
            else if (direction == Directions.Out)
            {
                scale -= (factor * ZOOM_SCALE_INCREMENT);
            }

            ZoomScale(scale, zoomCenter);
        }

        public void ZoomPercentage(int zoomPercentage)
        {
            // Example: 150 gives 1.5; values below 10 or above 400 end up at the clamp limits.
            ZoomScale(zoomPercentage / 100.0);
        }

        public void ZoomScale(double scale, bool notifyParent = true)
        {
            ZoomScale(scale, new Point(_grid.ActualWidth / 2, _grid.ActualHeight / 2), notifyParent);
        }

        public void ZoomScale(double scale, Point zoomCenter, bool notifyParent = true)
        {
            double oldZoomScale = _zoomScale;
            // Values outside 0.1 to 4.0 are pinned to the nearer limit.
            _zoomScale = scale.Clamp(MIN_ZOOM, MAX_ZOOM);

            // With notifyParent false, a parent that set the zoom itself is not notified of its
            // own change.
            if (notifyParent && OnZoomScaleChanged != null)
            {
                OnZoomScaleChanged(_zoomScale);
            }

            ((ScaleTransform)_form.LayoutTransform).ScaleX = _zoomScale;
            ((ScaleTransform)_form.LayoutTransform).ScaleY = _zoomScale;

            // The limits must match the new scale before Scroll below clamps the margin to them.
            UpdateMarginLimits();
            UpdateScrollBars();

            // The margin moves by how far the zoom center's scaled position shifted. Example:
            // center (100,50) and zoom 1.0 to 1.1 give (100,50) and (110,55), so Scroll(-10,-5)
            // keeps that point roughly in place.
            Point offsetPoint = new Point(zoomCenter.X * oldZoomScale, zoomCenter.Y * oldZoomScale);
            Point scalePoint = new Point(zoomCenter.X * _zoomScale, zoomCenter.Y * _zoomScale);
            Vector translateVector = scalePoint - offsetPoint;
            Scroll(-translateVector.X, -translateVector.Y);
        }

        private void SetCanvasMargin(double left, double top)
        {
            // Thickness is a struct, so a copy is changed and assigned back; Right and Bottom keep
            // their values.
            Thickness margin = _form.Margin;
            margin.Left = left;
            margin.Top = top;

            // Every margin change passes through here, so this clamp is what keeps the form inside
            // the allowed range.
            margin = margin.Clamp(_minLeftMargin, _maxLeftMargin, _minTopMargin, _maxTopMargin);

            _form.Margin = margin;
        }

        private void Scroll(Directions direction, double offset = SCROLL_INCREMENT)
        {
            // The direction names the side of the form brought into view: Left and Up raise the
            // margin, moving the form right or down.
            switch (direction)
            {
                case Directions.Left:
                    Scroll(offset, 0);
                    break;
                case Directions.Right:
                    Scroll(-offset, 0);
                    break;
                case Directions.Up:
                    Scroll(0.0, offset);
                    break;
                case Directions.Down:
                    Scroll(0.0, -offset);
                    break;
            }
        }

        private void Scroll(double xOffset, double yOffset)
        {
            // The scroll bars are refreshed after each move so their thumbs follow the margin.
            SetCanvasMargin(_form.Margin.Left + xOffset, _form.Margin.Top + yOffset);
            UpdateScrollBars();
        }

        private void UpdateMarginLimits(bool isLayoutUpdated = true)
        {
            Size canvasSize = GetCanvasSize(isLayoutUpdated);

            // If the scaled form fits with a border gap, the margin runs from the border to the
            // free space minus the border, keeping the whole form visible. Otherwise it runs from
            // that negative value up to the border, so the far edge can just reach the grid edge.
            // Example: a grid of 800 and a form of 1000 at zoom 1.0 give a range of -201 to 1.
            if (_grid.ActualWidth >= canvasSize.Width * _zoomScale + BORDER_MARGIN_SIZE)
            {
                _minLeftMargin = BORDER_MARGIN_SIZE;
                _maxLeftMargin = _grid.ActualWidth - canvasSize.Width * _zoomScale - BORDER_MARGIN_SIZE;
            }
            else
            {
                _minLeftMargin = _grid.ActualWidth - canvasSize.Width * _zoomScale - BORDER_MARGIN_SIZE;
                _maxLeftMargin = BORDER_MARGIN_SIZE;
            }

            if (_grid.ActualHeight >= canvasSize.Height * _zoomScale + BORDER_MARGIN_SIZE)
            {
                _minTopMargin = BORDER_MARGIN_SIZE;
                _maxTopMargin = _grid.ActualHeight - canvasSize.Height * _zoomScale - BORDER_MARGIN_SIZE;
            }
            else
            {
                _minTopMargin = _grid.ActualHeight - canvasSize.Height * _zoomScale - BORDER_MARGIN_SIZE;
                _maxTopMargin = BORDER_MARGIN_SIZE;
            }

            // Collapses an inverted range. Example: a grid of 800 and a scaled form of 799 take
            // the first branch with min 1 and max 0, so max becomes 1.
            if (_maxTopMargin < _minTopMargin)
            {
                _maxTopMargin = _minTopMargin;
            }

            if (_maxLeftMargin < _minLeftMargin)
            {
                _maxLeftMargin = _minLeftMargin;
            }
        }

        private Size GetCanvasSize(bool isLayoutUpdated)
        {
            Size canvasSize = new Size();

            // Both actual sizes at zero means the form has not been laid out yet, so its declared
            // Width and Height are used instead.
            if (_form.ActualWidth == 0 && _form.ActualHeight == 0)
            {
                isLayoutUpdated = false;
            }

            // Callers pass false right after a page is added or deleted, while the actual sizes
            // still describe the old layout.
            if (isLayoutUpdated)
            {
                canvasSize.Width = _form.ActualWidth;
                canvasSize.Height = _form.ActualHeight;
            }
            else
            {
                canvasSize.Width = _form.Width;
                canvasSize.Height = _form.Height;
            }

            return canvasSize;
        }

        private void CenterCanvas(bool isLayoutUpdated = true)
        {
            Size canvasSize = GetCanvasSize(isLayoutUpdated);
            // Each margin is half the free space on that axis; for a form larger than the grid
            // this is negative, and SetCanvasMargin clamps it.
            SetCanvasMargin((_grid.ActualWidth - canvasSize.Width * _zoomScale) / 2.0, (_grid.ActualHeight - canvasSize.Height * _zoomScale) / 2.0);
        }

        private void CenterCanvasHorizontally(bool isLayoutUpdated = true)
        {
            Size canvasSize = GetCanvasSize(isLayoutUpdated);
            // Centers only across; the current top margin is kept.
            SetCanvasMargin((_grid.ActualWidth - canvasSize.Width * _zoomScale) / 2.0, _form.Margin.Top);
        }

        private void ScrollToTop()
        {
            // A top margin equal to the border puts the form's top edge at the top of the
            // viewport, subject to the clamp.
            SetCanvasMargin(_form.Margin.Left, BORDER_MARGIN_SIZE);
            // false, because this follows a page change before layout has run.
            UpdateScrollBars(false);
        }

        #endregion

        private void _form_OnContainerGotFocus(ContainerControl container)
        {
            // The form is scaled by the zoom, its margin is not.
            if (_form.Margin.Top + (container.Top + container.Height) * _zoomScale > _grid.ActualHeight)
            {
                // Distance the container's bottom lies below the viewport, plus one scroll step as
                // a gap. Example: top margin -100, container top 500 and height 50, and zoom 1.2
                // put the bottom at 560 in a 500-high grid, so the view scrolls down 70.
                var scrollAmount = _form.Margin.Top + (container.Top + container.Height) * _zoomScale - _grid.ActualHeight;
                Scroll(Directions.Down, scrollAmount + SCROLL_INCREMENT);
            }
            else if (_form.Margin.Top + container.Top * _zoomScale < 0)
            {
                // A container whose top is above the viewport is brought into view by the overflow
                // plus one step.
                var scrollAmount = -(_form.Margin.Top + container.Top * _zoomScale);
                Scroll(Directions.Up, scrollAmount + SCROLL_INCREMENT);
            }
        }

        private void _verticalScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            // Inverse of the thumb center set in UpdateScrollBars: the top margin is half the grid
            // height minus the thumb center plus the border.
            SetCanvasMargin(_form.Margin.Left, _grid.ActualHeight / 2.0 - _verticalScrollBar.GetThumbCenter() + BORDER_MARGIN_SIZE);
        }

        private void _horizontalScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            // Same inverse mapping, applied to the left margin.
            SetCanvasMargin(_grid.ActualWidth / 2.0 - _horizontalScrollBar.GetThumbCenter() + BORDER_MARGIN_SIZE, _form.Margin.Top);
        }

        private void UpdateScrollBars(bool isLayoutUpdated = true)
        {
            Size canvasSize = GetCanvasSize(isLayoutUpdated);
            // A bar is shown only when the scaled form exceeds the grid minus the border, and the
            // corner rectangle only when both bars are shown.
            bool horizontalScrollBarNeeded = canvasSize.Width * _zoomScale > _grid.ActualWidth - BORDER_MARGIN_SIZE;
            bool verticalScrollBarNeeded = canvasSize.Height * _zoomScale > _grid.ActualHeight - BORDER_MARGIN_SIZE;
            _horizontalScrollBar.Visibility = horizontalScrollBarNeeded ? Visibility.Visible : Visibility.Collapsed;
            _verticalScrollBar.Visibility = verticalScrollBarNeeded ? Visibility.Visible : Visibility.Collapsed;
            _scrollBarRectangle.Visibility = horizontalScrollBarNeeded & verticalScrollBarNeeded ? Visibility.Visible : Visibility.Collapsed;

            if (horizontalScrollBarNeeded)
            {
                _horizontalScrollBar.Minimum = 0.0;
                // The range covers the scaled form plus both borders, and the thumb length is the
                // visible grid size.
                _horizontalScrollBar.Maximum = canvasSize.Width * _zoomScale + 2 * BORDER_MARGIN_SIZE;
                _horizontalScrollBar.SetThumbLength(_grid.ActualWidth);
                // Thumb center is half the grid size minus the margin plus the border. Example: a
                // grid height of 600 and a top margin of -200 give 501.
                _horizontalScrollBar.SetThumbCenter(_grid.ActualWidth / 2.0 - _form.Margin.Left + BORDER_MARGIN_SIZE);
            }

            if (verticalScrollBarNeeded)
            {
                _verticalScrollBar.Minimum = 0.0;
                _verticalScrollBar.Maximum = canvasSize.Height * _zoomScale + 2 * BORDER_MARGIN_SIZE;
                _verticalScrollBar.SetThumbLength(_grid.ActualHeight);
                _verticalScrollBar.SetThumbCenter(_grid.ActualHeight / 2.0 - _form.Margin.Top + BORDER_MARGIN_SIZE);
            }
        }

        private void _form_OnAddedPage()
        {
            // Layout has not yet caught up with the page count, so declared sizes are used, and
            // the view returns to the top.
            UpdateSize(false);
            ScrollToTop();
        }

        private void _form_OnDeletedPage()
        {
            UpdateSize(false);
            ScrollToTop();
        }

        public void UpdateSize(bool isLayoutUpdated = true)
        {
            // The limits are updated first so that centering and the scroll bars use the current
            // bounds.
            UpdateMarginLimits(isLayoutUpdated);
            CenterCanvasHorizontally(isLayoutUpdated);
            UpdateScrollBars(isLayoutUpdated);
        }


        #region Form

        public event ContainerHandler OnDeletedContainer;

        /// <summary>
        /// These handlers re-raise the form's events from this control, so a host subscribes here
        /// instead of on the inner form.
        /// </summary>
        private void _form_OnDeletedContainer(ContainerControl container)
        {
            if (OnDeletedContainer != null)
            {
                OnDeletedContainer(container);
            }
        }

        public event ContainerHandler OnPreviewSelectionStateChanged;

        private void _form_OnPreviewSelectionStateChanged(ContainerControl container)
        {
            if (OnPreviewSelectionStateChanged != null)
            {
                OnPreviewSelectionStateChanged(container);
            }
        }

        public event ContainerHandler OnSelectionStateChanged;

        private void _form_OnSelectionStateChanged(ContainerControl container)
        {
            if (OnSelectionStateChanged != null)
            {
                OnSelectionStateChanged(container);
            }
        }

        public event ContainerHandler OnDraggedContainer;

        private void _form_OnDraggedContainer(ContainerControl container)
        {
            if (OnDraggedContainer != null)
            {
                OnDraggedContainer(container);
            }
        }

        public event ContainerHandler OnResizedContainer;

        private void _form_OnResizedContainer(ContainerControl container)
        {
            if (OnResizedContainer != null)
            {
                OnResizedContainer(container);
            }
        }

        public void SelectAllContainers()
        {
            _form.SelectAllContainers();
        }

        public void DeselectAllContainers()
        {
            _form.DeselectAllContainers();
        }

        public bool AreContainersSelected()
        {
            // Count() walks the selection; any selected container gives true.
            return _form.SelectedContainers.Count() > 0;
        }

        public void DeleteSelectedContainers()
        {
            _form.DeleteSelectedContainers();
        }

        public void ShowGrid(bool show)
        {
            _form.ShowGrid(show);
        }

        public void SnapToGrid(bool snap)
        {
            _form.SnapToGrid(snap);
        }

        public void SetGridSize(Size size)
        {
            _form.SetGridSize(size);
        }

        public void StartKeyboardDragging()
        {
            _form.StartKeyboardDragging();
        }

        /// <summary>
        /// Forwards to the form's DragSelectedContainers, moving the selection by the given offset.
        /// </summary>
        public void KeyboardDragSelectedContainers(Vector dragOffset)
        {
            _form.DragSelectedContainers(dragOffset);
        }

        public void StopKeyboardDragging()
        {
            _form.StopKeyboardDragging();
        }

        public void StartKeyboardResizing()
        {
            _form.StartKeyboardResizing();
        }

        public void KeyboardResize(Directions direction, int offset)
        {
            _form.KeyboardResize(direction, offset);
        }

        public void StopKeyboardResizing()
        {
            _form.StopKeyboardResizing();
        }

        public void Align(Alignments alignment)
        {
            _form.Align(alignment);
        }

        public void DistributeCentersHorizontally()
        {
            _form.DistributeCentersHorizontally();
        }

        public void DistributeCentersVertically()
        {
            _form.DistributeCentersVertically();
        }

        public void LockEditing(bool lockEditing)
        {
            _form.LockEditing(lockEditing);
        }
        #endregion
    }
}
