/*
 * Hosts a multi-page form editor on a WPF canvas. Pages are stacked vertically with a fixed gap,
 * and field containers sit on the same canvas, each belonging to whichever page holds its top-left
 * corner. In build mode, canvas mouse handlers drive three drags: rubber-band selection, moving
 * the selection, and resizing the primary container by a thumb. Public methods add keyboard moves
 * and resizes, alignment, distribution, z-order, grid snapping and deletion. Moves and resizes add
 * into shared offset fields while running and push one undo command when they stop, so each Start
 * call should be paired with its Stop call. GetPages and SetPages convert between the canvas and
 * page/control info objects, storing control tops relative to their page.
 */
using Telranor.Forms.Expressions;
using Telranor.Forms.Info;
using Telranor.Forms.Undo;
using NLog;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

namespace Telranor.Forms
{
    /// <summary>
    /// Interaction logic for FormControl.xaml
    /// </summary>
    public partial class FormControl : UserControl, INotifyPropertyChanged
    {
        ///////////
        // Props //
        ///////////
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event OnAddedPageHandler OnAddedPage;
        public event OnDeletedPageHandler OnDeletedPage;
        public event IsDirtyHandler OnFormIsDirty;
        public bool IsAnyDropDownOpened { get; set; }

        /// <summary>
        /// Vertical gap in canvas units between consecutive pages; with 1000-high pages, page n
        /// starts at top 1005 * n.
        /// </summary>
        private const int PAGE_SPACING = 5;

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both heights are taken from the most recently added page, so layout and snapping assume
        /// every page has the same height.
        /// </summary>
        private double                          _pageHeight = 0;        // Total height of a single page
        private double                          _pageHeightWithSpacing = 0; // Page height + spacing in between pages
        private ContainerFactory                _containerFactory = null; // Used to convert xml strings into containers

        /// <summary>
        /// When not null, AddContainer appends an InsertCommand for each container it places, so a
        /// group of inserts can be undone as one step.
        /// </summary>
        private BatchCommand                    _batchInsertCommand = null;
        /// <summary>
        /// Created anew by each delete entry point; DeleteContainer appends to it, so it must be
        /// set before DeleteContainer runs, and the finished batch goes to the undo manager as a
        /// single step.
        /// </summary>
        private BatchCommand                    _batchDeleteCommand = null;

        private bool                            _isDragSelectionRectangleVisible = false;
        /// <summary>
        /// The one container in the primary selected state, or null; alignment, resizing and
        /// dragging measure against it, while other selected containers are secondary.
        /// </summary>
        private ContainerControl                _primarySelectedContainer = null;

        private bool                            _isDraggingContainer = false;
        /// <summary>
        /// Canvas point where the left button went down; the drag threshold and the rubber-band
        /// rectangle are measured from it.
        /// </summary>
        private Point                           _dragStartMousePosition;
        /// <summary>
        /// Mouse position minus the primary container's top-left at press time, so the container
        /// keeps the same grab point under the cursor while it moves.
        /// </summary>
        private Vector                          _dragMouseToContainerTopLeftOffset;
        /// <summary>
        /// Primary top-left after the last applied move; each mouse move computes its delta from
        /// here, so earlier snapping and clamping are not compounded.
        /// </summary>
        private Point                           _previousPrimaryContainerTopLeft;

        private bool                            _isDraggingThumb = false;
        private Thumb                           _draggedThumb = null;
        /// <summary>
        /// Primary container bounds when a resize starts; every resize step is computed from this
        /// rect, not from the current size.
        /// </summary>
        private Rect                            _dragStartPrimaryContainerRect;

        private bool                            _isDraggingSelectionRectangle   = false;
        /// <summary>
        /// Latches true once the pointer passes the system drag threshold and stays true until the
        /// button is released, so jitter at press time neither moves nor resizes anything.
        /// </summary>
        private bool                            _exceededMinimumDragDistance    = false;

        private Vector                          _undoMouseDragOffset;           // Accumulated offset of primary container during dragging
        private Vector                          _undoKeyboardDragOffset;        // Accumulated offset of primary container during dragging
        /// <summary>
        /// The two resize totals hold the summed changes of left/top and of width/height
        /// respectively, as ResizeContainer adds them.
        /// </summary>
        private Vector                          _undoResizeTopLeftOffset;       // Accumulated offset of primary container during dragging
        private Vector                          _undoResizeBottomRightOffset;   // Accumulated offset of primary container during dragging
        /// <summary>
        /// Set between StartKeyboardDragging and StopKeyboardDragging; DragSelectedContainers then
        /// skips snapping and adds into the keyboard total instead of the mouse one.
        /// </summary>
        private bool                            _isKeyboardDragging = false;
        /// <summary>
        /// Set between StartKeyboardResizing and StopKeyboardResizing; it disables proportional
        /// resizing and forces a snap interval of 1.
        /// </summary>
        private bool                            _isKeyboardResizing = false;
        /// <summary>
        /// Line slope before a resize began; the ResizeCommand is told whether it changed.
        /// </summary>
        private LineSlopes                      _undoInitialLineSlope;

        private Point                           _currentMousePosition;

        /// <summary>
        /// Grid cell size shared by every page; SetGridSize keeps both sides at least 1.
        /// </summary>
        private Size                            _gridSize;
        private bool                            _showGrid                       = false;
        private bool                            _snapToGrid                     = false;
        /// <summary>
        /// Snap step in canvas units: 1 when snapping is off, otherwise the grid size truncated to
        /// an integer by SnapToGrid.
        /// </summary>
        private int                             _xSnapInterval                  = 1;
        private int                             _ySnapInterval                  = 1;
        
        private NavigationModes                 _navigationMode;
        
        /// <summary>
        /// Receives one command per completed user action: page inserts, delete batches, move
        /// batches and resizes.
        /// </summary>
        public  Undo.Manager                    _undoManager                    = new Undo.Manager();
        /// <summary>
        /// Pages in top-to-bottom order; the page at index i sits at top _pageHeightWithSpacing *
        /// i.
        /// </summary>
        private List<PageControl>               _pages                          = new List<PageControl>();

        public ExpressionService                ExpressionService               { get; } = new ExpressionService(null);

        /// <summary>
        /// The nullable metadata fields are filled lazily by their getters, with a new Guid or the
        /// current time on first read if nothing was set.
        /// </summary>
        private Guid?                           _templateGuid                   = null;
        private Guid?                           _dataGuid                       = null;
        private string                          _formName                       = Defaults.FORM_NAME;
        private DateTime?                       _dateTimeCreated                = null;
        private int                             _templateRevision               = Defaults.TEMPLATE_REVISION;
        private string                          _author                         = "";
        private string                          _keyValueString                 = null;
        private List<SaveEvent>                 _saveEvents                     = new List<SaveEvent>();


        ///////////////////
        // Initial Setup //
        ///////////////////
        public FormControl()
        {
            InitializeComponent();
            // DataContext points at this control, so bindings resolve against its own properties
            // such as IsDragSelectionRectangleVisible.
            DataContext = this;

            _containerFactory = new ContainerFactory(this);
            // The top z-index keeps the rubber-band rectangle above every page and container.
            Panel.SetZIndex(_dragSelectionRectangle, int.MaxValue);

            // Only build mode gets the right-click chooser; FormControl_Loaded likewise attaches
            // the canvas mouse handlers only in build mode.
            if (Settings.Mode == Modes.Build)
            {
                this.PreviewMouseRightButtonDown += OnPreviewMouseRightButtonDown;
            }
        }

        /// <summary>
        /// Builds a fresh context menu on each right click, with one item per container under the
        /// cursor, so the user can pick a container covered by others. The event is marked handled
        /// so no further right-button handling runs.
        /// </summary>
        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.ContextMenu is null)
            {
                this.ContextMenu = new ContextMenu();
            }
            this.ContextMenu.Items.Clear();
            foreach (var container in this.Containers)
            {
                // Contains tests the click point in canvas coordinates, so overlapping containers
                // each get an item, listed in canvas child order.
                if (container.Contains(e.GetPosition(_canvas)))
                {
                    this.AddContextMenuItem(container);
                }
            }
            if (this.ContextMenu != null)
            {
                this.ContextMenu.IsOpen = true;
            }
            e.Handled = true;
        }

        private void AddContextMenuItem(ContainerControl container)
        {
            // Item text is the field name followed by its values joined with "|", and the icon
            // comes from a pack URI chosen by the container type.
            var menuItem = new MenuItem
            {
                Header = $"{container.FieldName} ({Conversion.ListToString(container.FieldValues, "|")})",
                Icon = new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/FormBuilder;component\\{ContainerControl.TypeToFriendlyImage(container.Type)}")),
                    Height = 24
                }
            };
            // Choosing an item makes that container primary and unselects the previous primary
            // rather than keeping it as secondary.
            menuItem.Click += (object sender, RoutedEventArgs args) =>
            {
                this.PrimarySelectContainer(container, false);
            };
            this.ContextMenu?.Items.Add(menuItem);
        }

        /// <summary>
        /// Applies a centred drop shadow (depth 0, blur 20) around the canvas. In build mode only,
        /// it enables drop and attaches the three handlers that implement selection, moving and
        /// resizing.
        /// </summary>
        private void FormControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Shadow
            _canvas.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Direction = 315,
                ShadowDepth = 0,
                Opacity = 1,
                BlurRadius = 20
            };

            if (Settings.Mode == Modes.Build)
            {
                _canvas.AllowDrop = true;

                _canvas.PreviewMouseLeftButtonDown += _canvas_PreviewMouseLeftButtonDown;
                _canvas.MouseMove                  += _canvas_MouseMove;
                _canvas.PreviewMouseLeftButtonUp   += _canvas_PreviewMouseLeftButtonUp;
            }
        }

        /// <summary>
        /// Funnels dirty notifications from this control and from each container into the single
        /// OnFormIsDirty event.
        /// </summary>
        private void FormIsDirty(bool isDirty)
        {
            if (OnFormIsDirty != null)
            {
                OnFormIsDirty(isDirty);
            }
        }

        #region Page Functions

        /// <summary>
        /// Returns the live list itself, so callers see and can change the same instance this
        /// control uses.
        /// </summary>
        public List<PageControl> Pages
        {
            get
            {
                return _pages;
            }
        }

        /// <summary>
        /// Uses the default page size; the Size overload records an InsertPageCommand so the
        /// addition can be undone.
        /// </summary>
        public PageControl AddPage()
        {
            return AddPage(new Size(Defaults.PAGE_WIDTH, Defaults.PAGE_HEIGHT));
        }

        /// <summary>
        /// Creates a page with the current grid settings, places it last and records an undo
        /// command; AddPage(PageControl, int) records nothing, so undo code can call it directly.
        /// </summary>
        public PageControl AddPage(Size pageSize)
        {
            PageControl page = CreatePage(pageSize);
            AddPage(page);
            _undoManager.AddCommand(new InsertPageCommand(this, page));
            return page;
        }

        /// <summary>
        /// An index below 0 or past the end appends. Example: with 1000-high pages and two pages
        /// present, adding a third sets Height to 1000 + 1005 * 2 = 3010 and, when appended, places
        /// the page at top 2010.
        /// </summary>
        public void AddPage(PageControl page, int pageIndex = -1)
        {
            if (pageIndex < 0 || pageIndex > _pages.Count)
            {
                pageIndex = _pages.Count;
            }

            // Adjust form size to account for the newly added page
            this.Width                  = page.Width;
            // Width and page height come from this page, so the whole form is laid out in this
            // page's size.
            _pageHeight                 = page.Height;
            _pageHeightWithSpacing      = page.Height + PAGE_SPACING;
            // Height counts the pages before insertion: one full page height plus one spaced slot
            // per existing page.
            this.Height                 = page.Height + (_pageHeightWithSpacing * _pages.Count);

            // Setup the initial position of the page
            Canvas.SetLeft(page, 0);
            Canvas.SetTop(page, _pageHeightWithSpacing * pageIndex);
            // The lowest z-index keeps pages behind containers and the selection rectangle.
            Panel.SetZIndex(page, int.MinValue);

            // Shift all pages down by one index space
            for (int i = pageIndex; i < _pages.Count; ++i)
            {
                // Each page from the insertion point on moves down one slot, together with the
                // containers whose top-left lies on it, to open space for the new page.
                ShiftPageDown(_pages[i]);
            }

            // Add the page to the list of managed pages
            _pages.Insert(pageIndex, page);
            _canvas.Children.Add(page);

            if (OnAddedPage != null)
            {
                OnAddedPage();
            }

            FormIsDirty(true);
        }

        /// <summary>
        /// Applies the current grid size and visibility so new pages match the existing ones.
        /// </summary>
        private PageControl CreatePage(Size pageSize)
        {
            PageControl page = new PageControl();
            page.Width = pageSize.Width;
            page.Height = pageSize.Height;
            page.SetGridSize(_gridSize);
            page.ShowGrid(_showGrid);
            return page;
        }

        /// <summary>
        /// Deletes from the last page backwards; each call pushes its own undo batch, so undoing
        /// restores pages one at a time.
        /// </summary>
        public void DeleteAllPages()
        {
            while (_pages.Count > 0)
            {
                DeletePage(_pages.Count - 1);
            }
        }

        /// <summary>
        /// An empty list or an invalid index is ignored. The page's containers and the page itself
        /// go into one batch, so a single undo restores both.
        /// </summary>
        public void DeletePage(int pageIndex)
        {
            // Make sure we have containers and that the requested index is valid
            if (_pages.Count <= 0 || pageIndex < 0 || pageIndex >= _pages.Count)
            {
                return;
            }

            PageControl page = _pages[pageIndex];

            // Delete containers
            _batchDeleteCommand = new BatchCommand();
            // Containers are deleted first, before DeletePage moves later pages and their
            // containers up into this page's slot.
            DeleteContainersFromPage(page);

            // Delete page
            int deletePageIndex = DeletePage(page);

            // End batch and add commands to batch
            _batchDeleteCommand.AddCommand(new DeletePageCommand(this, page, deletePageIndex));
            _undoManager.AddCommand(_batchDeleteCommand);
        }

        /// <summary>
        /// Removes the page without touching its containers or the undo stack, shrinks Height, and
        /// moves every later page up one slot with its containers; returns the index the page had.
        /// </summary>
        public int DeletePage(PageControl page)
        {
            int pageIndex = GetPageIndex(page);

            // Remove page
            _pages.Remove(page);
            _canvas.Children.Remove(page);

            // Adjust the form size to account for the removed page
            if (_pages.Count <= 0)
            {
                this.Height = 0;
            }
            else
            {
                // Example: with 1000-high pages and two pages left, Height becomes 1000 + 1005 * 1
                // = 2005.
                this.Height = _pageHeight + (_pageHeightWithSpacing * (_pages.Count - 1));
            }

            // Shift all following pages up by one index space
            for (int i = pageIndex; i < _pages.Count; ++i)
            {
                ShiftPageUp(_pages[i]);
            }

            // Notify any listeners
            if (OnDeletedPage != null)
            {
                OnDeletedPage();
            }

            FormIsDirty(true);

            return pageIndex;
        }

        /// <summary>
        /// Linear search by reference; a page not in the list yields 0.
        /// </summary>
        private int GetPageIndex(PageControl page)
        {
            for (int i = 0; i < _pages.Count; ++i)
            {
                if (_pages[i] == page)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Position comes from the Canvas attached properties and size from Width/Height rather
        /// than the Actual values, so the rect reflects the set layout even before measuring.
        /// </summary>
        private Rect GetBoundingRect(System.Windows.Controls.Control control)
        {
            double left   = Canvas.GetLeft(control);
            double top    = Canvas.GetTop(control);
            double width  = control.Width;
            double height = control.Height;

            return new Rect(left, top, width, height);
        }

        #endregion

        #region Container Functions

        /// <summary>
        /// Enumerated lazily from the canvas children on each use, so code that removes children
        /// walks by index or over a copied list instead.
        /// </summary>
        public IEnumerable<ContainerControl> Containers
        {
            get
            {
                return _canvas.Children.OfType<ContainerControl>();
            }
        }

        /// <summary>
        /// Filters are re-evaluated on every enumeration against the containers' current selection
        /// state.
        /// </summary>
        public IEnumerable<ContainerControl> SelectedContainers
        {
            get
            {
                return Containers.Where(c => c.IsSelected);
            }
        }

        public IEnumerable<ContainerControl> DeselectedContainers
        {
            get
            {
                return Containers.Where(c => !c.IsSelected);
            }
        }

        private void AddContainer(ContainerControl container)
        {
            AddContainer(container, container.TopLeft);
        }

        /// <summary>
        /// A null container is ignored. The position is rounded before it is stored, the container
        /// gets the current navigation mode, and its selection, z-order and dirty events are routed
        /// through this control.
        /// </summary>
        private void AddContainer(ContainerControl container, Point position)
        {
            if (container == null)
            {
                return;
            }

            container.SetNavigationMode(_navigationMode);

            container.OnPreviewSelectionStateChanged += container_OnPreviewSelectionStateChanged;
            container.OnSelectionStateChanged += container_OnSelectionStateChanged;
            container.OnBringToFront += container_OnBringToFront;
            container.OnSendToBack += container_OnSendToBack;

            container.SetValue(Canvas.LeftProperty, position.X.Round());
            container.SetValue(Canvas.TopProperty, position.Y.Round());

            _canvas.Children.Add(container);

            container.OnContainerIsDirty += FormIsDirty;

            // Add new container if we're tracking container changes via the batch command for undo/redo
            _batchInsertCommand?.AddCommand(new InsertCommand(_canvas, container));

            FormIsDirty(true);
        }

        public event ContainerHandler OnPreviewSelectionStateChanged;

        /// <summary>
        /// Relays the container's event unchanged to listeners of this control; the same pattern
        /// serves OnSelectionStateChanged.
        /// </summary>
        private void container_OnPreviewSelectionStateChanged(ContainerControl container)
        {
            if (OnPreviewSelectionStateChanged != null)
            {
                OnPreviewSelectionStateChanged(container);
            }
        }

        public event ContainerHandler OnSelectionStateChanged;

        private void container_OnSelectionStateChanged(ContainerControl container)
        {
            if (OnSelectionStateChanged != null)
            {
                OnSelectionStateChanged(container);
            }
        }

        /// <summary>
        /// Returns the first container in canvas order whose FieldName matches exactly, or null.
        /// </summary>
        public ContainerControl GetContainerByName(string name)
        {
            foreach (var container in Containers)
            {
                if (container.FieldName == name)
                {
                    return container;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps letters, digits and underscores, turns spaces into underscores and falls back to
        /// "Control" when nothing is left; then appends 1, 2, … until no container has the name.
        /// Example: "Name #" becomes "Name_", and if that is taken, "Name_1". A null requestedName
        /// throws on Replace.
        /// </summary>
        public string GetUniqueContainerName(string requestedName)
        {
            string name = ConvertToProperControlName(requestedName);
            name = name.Replace(' ', '_');
            if (String.IsNullOrEmpty(name))
            {
                name = "Control";
            }

            string ret = name;
            int index = 1;
            while (GetContainerByName(ret) != null)
            {
                ret = name + index.ToString();
                index++;
            }
            return ret;
        }

        private string ConvertToProperControlName(string text)
        {
            text = text.Replace(' ', '_');
            // Whitespace other than a plain space, such as a tab, passes this filter and stays in
            // the result.
            text = new string(Array.FindAll(text.ToCharArray(), c => (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '_')));
            return text;
        }

        /// <summary>
        /// Uses &amp;= so every container's Validate runs even after one fails; the result is true
        /// only if all pass, and true for a form with no containers.
        /// </summary>
        public bool Validate()
        {
            bool valid = true;
            foreach (var container in Containers)
            {
                valid &= container.Validate();
            }
            return valid;
        }

        #endregion

        #region Z-Order Functions

        private void container_OnBringToFront(ContainerControl container)
        {
            BringContainerToFront(container);
        }

        private void container_OnSendToBack(ContainerControl container)
        {
            SendContainerToBack(container);
        }

        /// <summary>
        /// Each selected container is raised in turn, so later ones in canvas order end above
        /// earlier ones.
        /// </summary>
        public void BringSelectedContainersToFront()
        {
            foreach (ContainerControl container in SelectedContainers)
            {
                this.BringContainerToFront(container);
            }
        }

        /// <summary>
        /// Each selected container is lowered in turn, so later ones in canvas order end below
        /// earlier ones.
        /// </summary>
        public void SendSelectedContainersToBack()
        {
            foreach (ContainerControl container in SelectedContainers)
            {
                this.SendContainerToBack(container);
            }
        }

        /// <summary>
        /// Sets the z-index one above the highest among the other containers, with the search
        /// starting at 0, so the result is at least 1. Example: others at 0 and 3 give 4.
        /// </summary>
        public void BringContainerToFront(ContainerControl targetContainer)
        {
            // Find the top most z-index
            int topMost = 0;
            foreach (ContainerControl container in Containers)
            {
                if (container != targetContainer)
                {
                    int iZIndex = Panel.GetZIndex(container);
                    topMost = Math.Max(topMost, iZIndex);
                }
            }

            // Bring the target container to the front
            Panel.SetZIndex(targetContainer, topMost + 1);

            FormIsDirty(true);
        }

        /// <summary>
        /// Mirror of BringContainerToFront: one below the lowest other, with the search starting at
        /// 0, so at most -1. Example: others at 0 and -2 give -3.
        /// </summary>
        public void SendContainerToBack(ContainerControl targetContainer)
        {
            // Find the bottom most z-index
            int bottomMost = 0;
            foreach (ContainerControl container in Containers)
            {
                if (container != targetContainer)
                {
                    int iZIndex = Panel.GetZIndex(container);
                    bottomMost = Math.Min(bottomMost, iZIndex);
                }
            }

            // Send the target container to the back
            Panel.SetZIndex(targetContainer, bottomMost - 1);

            FormIsDirty(true);
        }

        #endregion

        #region Delete Functions

        /// <summary>
        /// Walks the canvas children backwards because removing a child shifts the indexes of those
        /// after it; all deletions form one undo batch.
        /// </summary>
        public void DeleteAllContainers()
        {
            _batchDeleteCommand = new BatchCommand();

            for (int i = _canvas.Children.Count - 1; i >= 0; --i)
            {
                ContainerControl container = _canvas.Children[i] as ContainerControl;
                if (container != null)
                {
                    DeleteContainer(container);
                }
            }

            _undoManager.AddCommand(_batchDeleteCommand);
        }

        /// <summary>
        /// Same backward walk, limited to selected containers, also recorded as a single undo
        /// batch.
        /// </summary>
        public void DeleteSelectedContainers()
        {
            _batchDeleteCommand = new BatchCommand();

            for (int i = _canvas.Children.Count - 1; i >= 0; --i)
            {
                ContainerControl container = _canvas.Children[i] as ContainerControl;
                if (container != null && container.IsSelected)
                {
                    DeleteContainer(container);
                }
            }

            _undoManager.AddCommand(_batchDeleteCommand);
        }

        public event ContainerHandler OnDeletedContainer;

        /// <summary>
        /// Removes the container, notifies listeners, appends a DeleteCommand to the current delete
        /// batch and marks the form dirty; the caller must have set _batchDeleteCommand first.
        /// </summary>
        private void DeleteContainer(ContainerControl container)
        {
            _canvas.Children.Remove(container);

            if (OnDeletedContainer != null)
            {
                OnDeletedContainer(container); // Notify any listeners
            }

            _batchDeleteCommand.AddCommand(new DeleteCommand(_canvas, container));

            FormIsDirty(true);
        }

        /// <summary>
        /// Works over a list built up front, so removing containers does not disturb the
        /// enumeration.
        /// </summary>
        public void DeleteContainersFromPage(PageControl page)
        {
            List<ContainerControl> containers = GetContainersLocatedOnPage(page);

            foreach (ContainerControl container in containers)
            {
                DeleteContainer(container);
            }
        }

        /// <summary>
        /// Moves every container whose top-left is on the page, and then the page, up by one
        /// page-plus-spacing slot; the containers are found while the page is still in its old
        /// place.
        /// </summary>
        public void ShiftPageUp(PageControl page)
        {
            // Move all contained contols up by one page space
            foreach (ContainerControl container in GetContainersLocatedOnPage(page))
            {
                container.Top -= _pageHeightWithSpacing;
            }

            // Move the page up by one page space
            page.Top -= _pageHeightWithSpacing;
        }

        /// <summary>
        /// Moves the page's containers, then the page, down by one slot; as in ShiftPageUp,
        /// membership is read before the page moves.
        /// </summary>
        public void ShiftPageDown(PageControl page)
        {
            // Move all contained contols down by one page space
            foreach (ContainerControl container in GetContainersLocatedOnPage(page))
            {
                container.Top += _pageHeightWithSpacing;
            }

            // Move the page down by one page space
            page.Top += _pageHeightWithSpacing;
        }

        /// <summary>
        /// A container belongs to a page when its top-left point lies inside or on the edge of the
        /// page rect, since Rect.IntersectsWith counts touching edges. Example: a page at top 1005
        /// and 1000 high covers y 1005 to 2005, so a container at top 2005 belongs to it and one at
        /// 2006, in the gap, belongs to no page.
        /// </summary>
        public List<ContainerControl> GetContainersLocatedOnPage(PageControl page)
        {
            List<ContainerControl> containersLocatedOnPage = new List<ContainerControl>();

            // Loop thru all the controls looking at their bounding rects
            Rect containingPageRect = GetBoundingRect(page);

            foreach (ContainerControl container in Containers)
            {
                Rect containerRect = GetBoundingRect(container);

                // Shrink the container rect to its top-left point and check whether the page rect contains it
                containerRect.Width = 0;
                containerRect.Height = 0;

                if (containingPageRect.IntersectsWith(containerRect))
                {
                    containersLocatedOnPage.Add(container);
                }
            }
            return containersLocatedOnPage;
        }

        #endregion

        #region Selection Functions

        /// <summary>
        /// Raises PropertyChanged so bound visuals show or hide the rubber-band rectangle.
        /// </summary>
        public bool IsDragSelectionRectangleVisible
        {
            get
            {
                return _isDragSelectionRectangleVisible;
            }
            set
            {
                _isDragSelectionRectangleVisible = value;
                NotifyPropertyChanged("IsDragSelectionRectangleVisible");
            }
        }

        /// <summary>
        /// Marks every unselected container secondary, then promotes the last secondary to primary
        /// if there is no primary yet.
        /// </summary>
        public void SelectAllContainers()
        {
            foreach (ContainerControl container in DeselectedContainers)
            {
                SecondarySelectContainer(container);
            }
            PromoteSecondarySelectionToPrimaryIfNecessary();
        }

        /// <summary>
        /// Adds every container touching the rubber-band rectangle to the selection as secondary.
        /// Existing selections stay, so a Ctrl drag extends the selection, while a plain drag,
        /// which cleared it at press time, replaces it.
        /// </summary>
        private void SelectIntersectingContainers()
        {
            ContainerControl lastContainerIntersected = null;

            Rect selectionRect = new Rect();
            selectionRect.X = Canvas.GetLeft(_dragSelectionRectangle);
            selectionRect.Y = Canvas.GetTop(_dragSelectionRectangle);
            selectionRect.Width = _dragSelectionRectangle.Width;
            selectionRect.Height = _dragSelectionRectangle.Height;

            foreach (ContainerControl container in Containers)
            {
                if (container.IntersectsWith(selectionRect) && !container.IsSelected)
                {
                    SecondarySelectContainer(container);
                }

                // Runs after each container; if no primary exists, the last secondary found at
                // that point becomes primary, and later calls return at once.
                PromoteSecondarySelectionToPrimaryIfNecessary();
            }

            PrimarySelectContainer(lastContainerIntersected, true);
        }

        /// <summary>
        /// Does nothing for null or for the current primary. The previous primary becomes secondary
        /// when the flag is set, otherwise unselected, before the new one is marked primary.
        /// </summary>
        private void PrimarySelectContainer(ContainerControl container, bool secondSelectPreviousPrimarySelection)
        {
            if (container == null || container == _primarySelectedContainer)
            {
                return;
            }

            if (_primarySelectedContainer != null)
            {
                if (secondSelectPreviousPrimarySelection)
                {
                    _primarySelectedContainer.SelectionState = SelectionStates.SecondarySelected;
                }
                else
                {
                    _primarySelectedContainer.SelectionState = SelectionStates.Unselected;
                }

                _primarySelectedContainer = null;
            }

            container.SelectionState = SelectionStates.PrimarySelected;
            _primarySelectedContainer = container;
        }

        /// <summary>
        /// Demoting the primary to secondary clears the primary field, leaving
        /// PromoteSecondarySelectionToPrimaryIfNecessary to choose another.
        /// </summary>
        private void SecondarySelectContainer(ContainerControl container)
        {
            if (container == null)
            {
                return;
            }

            container.SelectionState = SelectionStates.SecondarySelected;
            if (container == _primarySelectedContainer)
            {
                _primarySelectedContainer = null;
            }
        }

        public void DeselectAllContainers()
        {
            foreach (ContainerControl container in Containers)
            {
                DeselectContainer(container);
            }
        }

        /// <summary>
        /// Used when a plain click picks an unselected container, so only the clicked one remains
        /// selected.
        /// </summary>
        private void DeselectAllContainersExcept(ContainerControl containerToSkip)
        {
            foreach (ContainerControl container in Containers)
            {
                if (container != containerToSkip)
                {
                    DeselectContainer(container);
                }
            }
        }

        /// <summary>
        /// Clears the primary field when needed, so it never points at an unselected container.
        /// </summary>
        private void DeselectContainer(ContainerControl container)
        {
            if (container == null)
            {
                return;
            }

            container.SelectionState = SelectionStates.Unselected;
            if (container == _primarySelectedContainer)
            {
                _primarySelectedContainer = null;
            }
        }

        /// <summary>
        /// Acts only when there is no primary; it picks the last secondary container in canvas
        /// child order and leaves things alone if none are secondary.
        /// </summary>
        private void PromoteSecondarySelectionToPrimaryIfNecessary()
        {
            if (_primarySelectedContainer != null)
            {
                return;
            }

            ContainerControl lastContainerSelected = null;

            foreach (ContainerControl container in Containers)
            {
                if (container.IsSecondarySelected)
                {
                    lastContainerSelected = container;
                }
            }

            PrimarySelectContainer(lastContainerSelected, false);
        }

        /// <summary>
        /// Union of the selected containers' rects using ActualWidth and ActualHeight; the minimums
        /// start at the canvas size and the maximums at 0. Example: (10,20) sized 30 x 40 and
        /// (50,5) sized 10 x 10 give X 10, Y 5, width 50, height 55.
        /// </summary>
        private Rect GetSelectionBounds()
        {
            // Find the bounds of all the selected containers
            Rect selectionBounds = new Rect();

            double minX = _canvas.ActualWidth;
            double minY = _canvas.ActualHeight;
            double maxX = 0;
            double maxY = 0;

            foreach (var container in SelectedContainers)
            {
                minX = Math.Min(minX, container.Left);
                minY = Math.Min(minY, container.Top);
                maxX = Math.Max(maxX, container.Left + container.ActualWidth);
                maxY = Math.Max(maxY, container.Top + container.ActualHeight);
            }
            selectionBounds.X = minX;
            selectionBounds.Y = minY;
            selectionBounds.Width = maxX - selectionBounds.X;
            selectionBounds.Height = maxY - selectionBounds.Y;

            return selectionBounds;
        }

        #endregion

        #region Mouse Events

        /// <summary>
        /// Chooses the drag mode from what was hit: empty page or canvas starts a rubber band, a
        /// resize thumb inside a container starts a resize of the primary container, and a
        /// container starts a move. Each mode captures the mouse so move and release events keep
        /// arriving after the pointer leaves the element.
        /// </summary>
        private void _canvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartMousePosition = e.GetPosition(_canvas);

            // (A) Empty space within the FormControl hit
            if ((e.Source is PageControl) || (e.Source == _canvas))
            {
                // Ignore initial clicks on the page control margin, which will produce negative coordinates
                if (_dragStartMousePosition.X < 0 || _dragStartMousePosition.Y < 0)
                {
                    // Clicks on the page margin give negative canvas coordinates and start
                    // nothing.
                    return;
                }

                _isDraggingSelectionRectangle = true;

                // Ctrl keeps the current selection so the rubber band adds to it.
                if (!IsCtrlKeyPressed())
                {
                    DeselectAllContainers();
                }

                // The rectangle starts at zero size at the press point, and MouseMove grows it.
                Canvas.SetLeft(_dragSelectionRectangle, _dragStartMousePosition.X);
                Canvas.SetTop(_dragSelectionRectangle, _dragStartMousePosition.Y);
                _dragSelectionRectangle.Width = 0;
                _dragSelectionRectangle.Height = 0;

                _canvas.CaptureMouse();

                return;
            }

            // (B) Check to see if a thumb was clicked
            _draggedThumb = FindResizeThumb(e.OriginalSource as UIElement);
            if (_draggedThumb != null)
            {
                _isDraggingThumb = true;
                _draggedThumb.CaptureMouse();

                // The resize is measured from the primary container's rect and slope at press
                // time, and the undo totals start from zero.
                _dragStartPrimaryContainerRect = _primarySelectedContainer.BoundingRect;
                _undoResizeBottomRightOffset.X = _undoResizeBottomRightOffset.Y = 0;
                _undoResizeTopLeftOffset.X = _undoResizeTopLeftOffset.Y = 0;
                _undoInitialLineSlope = _primarySelectedContainer.LineSlope;

                // Marking the event handled stops further routing of this press.
                e.Handled = true;
                return;
            }

            // (C) Selection Movement or Deselection (Ctrl+Click)
            ContainerControl clickedContainer = e.Source as ContainerControl;
            if (clickedContainer == null)
            {
                return;
            }

            // Ctrl+click on a selected container removes it from the selection and picks a new
            // primary if it was the primary; no drag starts.
            if (IsCtrlKeyPressed() && clickedContainer.IsSelected)
            {
                DeselectContainer(clickedContainer);
                PromoteSecondarySelectionToPrimaryIfNecessary();
                e.Handled = true;
                return;
            }

            // This container was ctrl+clicked or is already selected, preserve the multiselection
            if (IsCtrlKeyPressed() || clickedContainer.IsSelected)
            {
                PrimarySelectContainer(clickedContainer, true);
            }
            else // This container was just clicked, clear the multiselection
            {
                DeselectAllContainersExcept(clickedContainer);
                PrimarySelectContainer(clickedContainer, false);
            }

            // Records the grab offset. Example: a container at (100,50) clicked at (110,60) gives
            // (10,10); moving to (130,75) later yields an offset of (130,75) - (100,50) - (10,10)
            // = (20,15).
            _previousPrimaryContainerTopLeft = _primarySelectedContainer.TopLeft;
            _dragMouseToContainerTopLeftOffset = _dragStartMousePosition - _primarySelectedContainer.TopLeft;
            clickedContainer.CaptureMouse();
            _isDraggingContainer = true;
            // Starts a fresh mouse-move total for the undo command.
            _undoMouseDragOffset.X = _undoMouseDragOffset.Y = 0;
            e.Handled = true;
        }

        /// <summary>
        /// The position is read only while some drag is active. Moves and resizes wait for the drag
        /// threshold, while the rubber band grows from the first move, keeping its origin at the
        /// press point and flipping left or up when the pointer crosses it.
        /// </summary>
        private void _canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDraggingContainer || _isDraggingThumb || _isDraggingSelectionRectangle)
            {
                _currentMousePosition = e.GetPosition(_canvas);
            }

            if (_isDraggingContainer)
            {
                if (ExceededMinimumDragDistance(_currentMousePosition))
                {
                    // Desired top-left minus current top-left; DragSelectedContainers may still
                    // snap or clamp it.
                    DragSelectedContainers(_currentMousePosition - _previousPrimaryContainerTopLeft - _dragMouseToContainerTopLeftOffset);
                    // The next move's delta is measured from where the container actually landed.
                    _previousPrimaryContainerTopLeft = _primarySelectedContainer.TopLeft;
                }
            }
            else if (_isDraggingThumb && _draggedThumb != null)
            {
                if (ExceededMinimumDragDistance(_currentMousePosition))
                {
                    // The thumb's Tag must hold its ThumbLocations value for this cast.
                    DragResizePrimaryContainer((ThumbLocations)_draggedThumb.Tag, _currentMousePosition);
                }
            }
            else if (_isDraggingSelectionRectangle)
            {
                IsDragSelectionRectangleVisible = true;

                Vector dragDistance = _currentMousePosition - _dragStartMousePosition;
                _dragSelectionRectangle.Width = Math.Abs(dragDistance.X);
                _dragSelectionRectangle.Height = Math.Abs(dragDistance.Y);

                // Dragging left or up moves the rectangle's origin so its width and height stay
                // non-negative. Example: press at (200,100) and pointer at (150,130) give Left
                // 150, Top 100, size 50 x 30.
                if (dragDistance.X < 0)
                {
                    Canvas.SetLeft(_dragSelectionRectangle, _dragStartMousePosition.X + dragDistance.X);
                }
                if (dragDistance.Y < 0)
                {
                    Canvas.SetTop(_dragSelectionRectangle, _dragStartMousePosition.Y + dragDistance.Y);
                }
            }
        }

        private void _canvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Resets the threshold latch and ends whichever drag was running; each Stop method
            // returns at once when its mode was not active.
            _exceededMinimumDragDistance = false;
            StopDraggingContainer();
            StopDraggingThumb();
            StopDraggingSelectionRectangle();
        }
        #endregion 

        #region Drag Functions

        public event ContainerHandler OnDraggedContainer;

        /// <summary>
        /// Ends a mouse move, releases capture and notifies listeners. When the total offset is
        /// non-zero, it pushes one batch with a MoveCommand per selected container, all with the
        /// same offset, so one undo moves the whole group back.
        /// </summary>
        public void StopDraggingContainer()
        {
            if (_isDraggingContainer)
            {
                _isDraggingContainer = false;

                if (_primarySelectedContainer == null)
                {
                    return;
                }

                if (_primarySelectedContainer.IsMouseCaptured)
                {
                    _primarySelectedContainer.ReleaseMouseCapture();
                }

                if (OnDraggedContainer != null)
                {
                    OnDraggedContainer(_primarySelectedContainer); // Notify any listeners
                }

                // A click without movement leaves the total at zero and adds no undo step.
                if (_undoMouseDragOffset.X != 0 || _undoMouseDragOffset.Y != 0)
                {
                    BatchCommand batchCommand = new BatchCommand();
                    foreach (ContainerControl container in SelectedContainers)
                    {
                        batchCommand.AddCommand(new MoveCommand(container, _undoMouseDragOffset));
                    }
                    _undoManager.AddCommand(batchCommand);
                    FormIsDirty(true);
                }
            }
        }

        public event ContainerHandler OnResizedContainer;

        /// <summary>
        /// Ends a thumb resize. A ResizeCommand carrying the summed position and size changes and a
        /// slope-changed flag is pushed only when something changed.
        /// </summary>
        private void StopDraggingThumb()
        {
            if (_isDraggingThumb)
            {
                _isDraggingThumb = false;

                if (_draggedThumb != null && _draggedThumb.IsMouseCaptured)
                {
                    _draggedThumb.ReleaseMouseCapture();
                }

                if (_primarySelectedContainer == null)
                {
                    return;
                }

                if (OnResizedContainer != null)
                {
                    OnResizedContainer(_primarySelectedContainer); // Notify any listeners
                }

                // Comparing slopes lets undo restore a line's orientation when a corner drag
                // flipped it.
                var lineSlopeChanged = _primarySelectedContainer.LineSlope != _undoInitialLineSlope;

                if (_undoResizeTopLeftOffset.X != 0 ||
                    _undoResizeTopLeftOffset.Y != 0 ||
                    _undoResizeBottomRightOffset.X != 0 ||
                    _undoResizeBottomRightOffset.Y != 0)
                {
                    _undoManager.AddCommand(new ResizeCommand(
                            _primarySelectedContainer, _undoResizeTopLeftOffset, _undoResizeBottomRightOffset, lineSlopeChanged));
                    FormIsDirty(true);
                }
            }
        }

        /// <summary>
        /// Hides the rectangle and applies it to the selection before releasing capture.
        /// </summary>
        public void StopDraggingSelectionRectangle()
        {
            if (_isDraggingSelectionRectangle)
            {
                _isDraggingSelectionRectangle = false;
                IsDragSelectionRectangleVisible = false;

                SelectIntersectingContainers();

                if (_canvas.IsMouseCaptured)
                {
                    _canvas.ReleaseMouseCapture();
                }
            }
        }

        /// <summary>
        /// Either Ctrl key counts.
        /// </summary>
        private bool IsCtrlKeyPressed()
        {
            return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        }

        /// <summary>
        /// Either axis passing the system minimum drag distance is enough; once passed, the result
        /// stays true without recomputing until mouse-up clears the latch.
        /// </summary>
        private bool ExceededMinimumDragDistance(Point mousePosition)
        {
            if (!_exceededMinimumDragDistance)
            {
                Vector dragDistance = mousePosition - _dragStartMousePosition;
                if
                (
                    (Math.Abs(dragDistance.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                    (Math.Abs(dragDistance.Y) > SystemParameters.MinimumVerticalDragDistance)
                )
                {
                    _exceededMinimumDragDistance = true;
                }
            }
            return _exceededMinimumDragDistance;
        }

        #endregion

        #region Keyboard Movement Functions

        /// <summary>
        /// Begins a keyboard move: later DragSelectedContainers calls skip snapping and add to a
        /// separate total until StopKeyboardDragging.
        /// </summary>
        public void StartKeyboardDragging()
        {
            _isKeyboardDragging = true;
            _undoKeyboardDragOffset.X = _undoKeyboardDragOffset.Y = 0;
        }

        /// <summary>
        /// Ignored when no keyboard move is active; otherwise pushes one batch of MoveCommands for
        /// the summed offset if it is non-zero.
        /// </summary>
        public void StopKeyboardDragging()
        {
            if (!_isKeyboardDragging)
            {
                return;
            }

            _isKeyboardDragging = false;

            if (_undoKeyboardDragOffset.X != 0 || _undoKeyboardDragOffset.Y != 0)
            {
                BatchCommand batchCommand = new BatchCommand();
                foreach (ContainerControl container in SelectedContainers)
                {
                    batchCommand.AddCommand(new MoveCommand(container, _undoKeyboardDragOffset));
                }
                _undoManager.AddCommand(batchCommand);
                FormIsDirty(true);
            }
        }

        #endregion

        #region Movement Functions

        /// <summary>
        /// Moves every selected container by one common offset. The primary's target top-left is
        /// snapped for mouse drags only, the offset is rederived from that point, then clamped so
        /// no selected container leaves the form, and the applied offset is added to the keyboard
        /// or mouse undo total.
        /// </summary>
        public void DragSelectedContainers(Vector dragOffset)
        {
            if (_primarySelectedContainer == null)
            {
                return;
            }

            // Keep it within the snap points
            var closestSnapPoint = _primarySelectedContainer.TopLeft + dragOffset;
            if (!_isKeyboardDragging)
            {
                // DesiredSize keeps the snapped point far enough from the right and bottom edges
                // for the whole container to fit.
                closestSnapPoint = GetClosestSnapPoint(closestSnapPoint, _primarySelectedContainer.DesiredSize);
            }
            dragOffset = closestSnapPoint - _primarySelectedContainer.TopLeft;

            // Ensure any control does not cross the top or left edge
            Vector clampedOffset = GetClampedOffset(dragOffset);

            foreach (ContainerControl container in SelectedContainers)
            {
                container.MoveTo(container.TopLeft + clampedOffset);
            }

            if (_isKeyboardDragging)
            {
                _undoKeyboardDragOffset += clampedOffset;
                // Keyboard moves notify drag listeners on every step, whereas mouse moves notify
                // once in StopDraggingContainer.
                OnDraggedContainer?.Invoke(_primarySelectedContainer);
            }
            else
            {
                _undoMouseDragOffset += clampedOffset;
            }
        }

        /// <summary>
        /// Shrinks each axis of the offset to the largest move every selected container can make
        /// within 0 to Width minus its width (Height for Y), keeping the group rigid. Example: a
        /// container at Left 10 with offset X -30 would reach -20, so X becomes -10 for all
        /// containers.
        /// </summary>
        private Vector GetClampedOffset(Vector offset)
        {
            foreach (ContainerControl container in SelectedContainers)
            {
                var desiredTopLeft = container.TopLeft + offset;

                double clampedX = desiredTopLeft.X.Clamp(0, this.Width - container.ActualWidth);
                if (clampedX != desiredTopLeft.X)
                {
                    if (Math.Abs(offset.X) > Math.Abs(clampedX - container.TopLeft.X))
                    {
                        offset.X = clampedX - container.TopLeft.X;
                    }
                }

                double clampedY = desiredTopLeft.Y.Clamp(0, this.Height - container.ActualHeight);
                if (clampedY != desiredTopLeft.Y)
                {
                    if (Math.Abs(offset.Y) > Math.Abs(clampedY - container.TopLeft.Y))
                    {
                        offset.Y = clampedY - container.TopLeft.Y;
                    }
                }
            }
            return offset;
        }

        private Point GetClosestSnapPoint(Point topLeft, Size size)
        {
            topLeft.X = GetClosestSnapX(topLeft.X, size.Width);
            topLeft.Y = GetClosestSnapY(topLeft.Y, size.Height);

            return topLeft;
        }

        /// <summary>
        /// Snaps with temporary intervals by swapping the fields and restoring them afterwards;
        /// keyboard resizing uses it with 1 and 1.
        /// </summary>
        private Point GetClosestSnapPoint(Point point, int xSnapInterval, int ySnapInterval)
        {
            var saveXSnapInterval = _xSnapInterval;
            var saveYSnapInterval = _ySnapInterval;

            _xSnapInterval = xSnapInterval;
            _ySnapInterval = ySnapInterval;

            Point closestSnapPoint = GetClosestSnapPoint(point);

            _xSnapInterval = saveXSnapInterval;
            _ySnapInterval = saveYSnapInterval;

            return closestSnapPoint;
        }

        /// <summary>
        /// Snaps each coordinate with no size, so only the form's outer bounds limit it.
        /// </summary>
        private Point GetClosestSnapPoint(Point point)
        {
            point.X = GetClosestSnapX(point.X);
            point.Y = GetClosestSnapY(point.Y);

            return point;
        }

        /// <summary>
        /// Rounds x to a multiple of the interval, then clamps it to 0 through Width - width.
        /// Example: interval 10, Width 800 and width 100 leave x 40 at 40 but turn x 760 into 700.
        /// </summary>
        private double GetClosestSnapX(double x, double width = 0)
        {
            // Find the closest point the snapping interval
            x = (x / _xSnapInterval).Round() * _xSnapInterval;
            x = x.Clamp(0, this.Width - width);

            return x;
        }

        /// <summary>
        /// Snaps within the page row holding y, so page spacing does not shift the grid. The page
        /// offset is removed, y moves to whichever is nearer of the grid point and the lowest top
        /// that still fits the page, and the offset is added back. Example: 1000-high pages,
        /// spacing 5, interval 10, height 20, y 1015: offset 1005, local y 10 stays 10 (the
        /// boundary 980 is farther), result 1015.
        /// </summary>
        private double GetClosestSnapY(double y, double height = 0)
        {
            // Find what page row we are on
            var pageOffsetY = ((int)(y / _pageHeightWithSpacing)) * _pageHeightWithSpacing;

            // Compute the vertical position relative to the page row
            y -= pageOffsetY;

            // Do not allow the container to pass the bottom boundary, so we perform the math in the normal coordinate plane
            var yBoundary = _pageHeight - height;
            var closestYSnapPos = (y / _ySnapInterval).Round() * _ySnapInterval;
            // When the bottom fit is nearer than the grid point, the container sits flush with the
            // page bottom even if that is off-grid.
            if (Math.Abs(y - closestYSnapPos) < Math.Abs(y - yBoundary))
            {
                y = closestYSnapPos;
            }
            else
            {
                y = yBoundary;
            }

            // Re-add the page offset we got before and clamp away from the top or bottom margins
            y = y + pageOffsetY;
            // The final clamp keeps the container within the whole form.
            y = y.Clamp(0, this.Height - height);

            return y;
        }

        /// <summary>
        /// Walks up from the hit element's parent and returns the first Thumb whose Uid is
        /// "resizeThumb"; reaching a ContainerControl or the root first yields null.
        /// </summary>
        private Thumb FindResizeThumb(UIElement element)
        {
            while (element != null)
            {
                element = VisualTreeHelper.GetParent(element) as UIElement;
                if ((element is Thumb) && (element.Uid == "resizeThumb"))
                {
                    return element as Thumb;
                }
                if (element is ContainerControl)
                {
                    return null;
                }
            }
            return null;
        }

        #endregion

        #region Resizing Functions

        /// <summary>
        /// Begins a keyboard resize: clears the resize totals and, when there is a primary, records
        /// its slope for the undo command.
        /// </summary>
        public void StartKeyboardResizing()
        {
            _isKeyboardResizing = true;
            _undoResizeTopLeftOffset.X = _undoResizeTopLeftOffset.Y = 0;
            _undoResizeBottomRightOffset.X = _undoResizeBottomRightOffset.Y = 0;
            if (_primarySelectedContainer != null)
            {
                _undoInitialLineSlope = _primarySelectedContainer.LineSlope;
            }
        }

        /// <summary>
        /// Moves the right edge for Left and Right and the bottom edge for Up and Down, by offset
        /// from the current rect; the sign of offset decides growing or shrinking. The start rect
        /// is reset on every call, so steps add up.
        /// </summary>
        public void KeyboardResize(Directions direction, int offset)
        {
            if (_primarySelectedContainer == null)
            {
                return;
            }

            _dragStartPrimaryContainerRect = _primarySelectedContainer.BoundingRect;

            switch (direction)
            {
                case Directions.Left:   DragResizePrimaryContainer(ThumbLocations.Right,  new Point(_dragStartPrimaryContainerRect.Right + offset, 0)); break;
                case Directions.Up:     DragResizePrimaryContainer(ThumbLocations.Bottom, new Point(0, _dragStartPrimaryContainerRect.Bottom + offset)); break;
                case Directions.Right:  DragResizePrimaryContainer(ThumbLocations.Right,  new Point(_dragStartPrimaryContainerRect.Right + offset, 0)); break;
                case Directions.Down:   DragResizePrimaryContainer(ThumbLocations.Bottom, new Point(0, _dragStartPrimaryContainerRect.Bottom + offset)); break;
            }

            // Listeners hear every keyboard step, unlike mouse resizes, which notify once on
            // release.
            OnResizedContainer?.Invoke(_primarySelectedContainer); // Notify any listeners
        }

        /// <summary>
        /// Pushes a ResizeCommand whenever a keyboard resize was active and a primary exists, even
        /// if the totals are zero.
        /// </summary>
        public void StopKeyboardResizing()
        {
            if (_isKeyboardResizing)
            {
                _isKeyboardResizing = false;
                if (_primarySelectedContainer == null)
                {
                    return;
                }

                var lineSlopeChanged = _primarySelectedContainer.LineSlope != _undoInitialLineSlope;

                _undoManager.AddCommand(new ResizeCommand(_primarySelectedContainer, _undoResizeTopLeftOffset, _undoResizeBottomRightOffset, lineSlopeChanged));
                FormIsDirty(true);
            }
        }

        /// <summary>
        /// Computes the new rect from the rect at drag start and the snapped thumb position,
        /// keeping the opposite edges fixed. Images, and any container while Shift is held, resize
        /// proportionally during mouse drags. Lines take their own path, where a corner dragged
        /// past the opposite side flips and sets the slope.
        /// </summary>
        private void DragResizePrimaryContainer(ThumbLocations thumbLocation, Point desiredThumbPosition)
        {
            ContainerControl container = _primarySelectedContainer;
            if (container == null || thumbLocation == ThumbLocations.None)
            {
                return;
            }

            // These minimums apply to ordinary containers only; the line path returns before using
            // them.
            const double MINIMUM_WIDTH = 10.0;
            const double MINIMUM_HEIGHT = 10.0;

            double dragTop = _dragStartPrimaryContainerRect.Top;
            double dragLeft = _dragStartPrimaryContainerRect.Left;
            double dragWidth = _dragStartPrimaryContainerRect.Width;
            double dragHeight = _dragStartPrimaryContainerRect.Height;

            double newTop = dragTop;
            double newLeft = dragLeft;
            double newWidth = dragWidth;
            double newHeight = dragHeight;

            double minWidth = MINIMUM_WIDTH;
            double minHeight = MINIMUM_HEIGHT;

            bool isProportionalResizeRequest = false;
            // Keyboard resizing never scales proportionally, even for images.
            if (container.Type == ContainerControl.Types.Image ||
                Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                if (!_isKeyboardResizing)
                {   // If we are using the keyboard to resize, which sets the delta drag to one, then don't force proportional scaling
                    isProportionalResizeRequest = true;
                }
            }

            Point closestSnapPoint;

            // Keyboard steps snap to whole units so the grid cannot swallow a one-unit step.
            if (_isKeyboardResizing)
            {
                closestSnapPoint = GetClosestSnapPoint(desiredThumbPosition, xSnapInterval: 1, ySnapInterval: 1);
            }
            else
            {
                closestSnapPoint = GetClosestSnapPoint(desiredThumbPosition);
            }

            if (container.Type == ContainerControl.Types.Line)
            {
                // Lines have no minimum size. A corner dragged past the opposite side flips the
                // rect, and the XOR of the two flips picks the slope. Example: TopLeft with start
                // left 100 and width 50 dragged to x 170 gives width -20, so left becomes 150 and
                // width 20.
                bool negativeWidth = false;
                bool negativeHeight = false;
                // The Right and Bottom thumbs keep the line's slope; the corners set it.
                LineSlopes lineSlope = container.LineSlope;

                if (thumbLocation == ThumbLocations.TopLeft)
                {
                    newLeft = closestSnapPoint.X;
                    newWidth = dragWidth + (dragLeft - newLeft);
                    if (newWidth < 0)
                    {
                        negativeWidth = true;
                        newLeft = dragLeft + dragWidth;
                        newWidth = -newWidth;
                    }

                    newTop = closestSnapPoint.Y;
                    newHeight = dragHeight + (dragTop - newTop);
                    if (newHeight < 0)
                    {
                        negativeHeight = true;
                        newTop = dragTop + dragHeight;
                        newHeight = -newHeight;
                    }

                    lineSlope = (negativeWidth ^ negativeHeight) ? LineSlopes.Falling : LineSlopes.Rising;
                }
                if (thumbLocation == ThumbLocations.TopRight)
                {
                    newWidth = closestSnapPoint.X - newLeft;
                    if (newWidth < 0)
                    {
                        negativeWidth = true;
                        newLeft = dragLeft + newWidth;
                        newWidth = -newWidth;
                    }

                    newTop = closestSnapPoint.Y;
                    newHeight = dragHeight + (dragTop - newTop);
                    if (newHeight < 0)
                    {
                        negativeHeight = true;
                        newTop = dragTop + dragHeight;
                        newHeight = -newHeight;
                    }

                    lineSlope = (negativeWidth ^ negativeHeight) ? LineSlopes.Rising : LineSlopes.Falling;
                }
                else if (thumbLocation == ThumbLocations.BottomRight)
                {
                    newWidth = closestSnapPoint.X - newLeft;
                    if (newWidth < 0)
                    {
                        negativeWidth = true;
                        newLeft = dragLeft + newWidth;
                        newWidth = -newWidth;
                    }

                    newHeight = closestSnapPoint.Y - newTop;
                    if (newHeight < 0)
                    {
                        negativeHeight = true;
                        newTop = dragTop + newHeight;
                        newHeight = -newHeight;
                    }

                    lineSlope = (negativeWidth ^ negativeHeight) ? LineSlopes.Falling : LineSlopes.Rising;
                }
                else if (thumbLocation == ThumbLocations.BottomLeft)
                {
                    newLeft = closestSnapPoint.X;
                    newWidth = dragWidth + (dragLeft - newLeft);
                    if (newWidth < 0)
                    {
                        negativeWidth = true;
                        newLeft = dragLeft + dragWidth;
                        newWidth = -newWidth;
                    }

                    newHeight = closestSnapPoint.Y - newTop;
                    if (newHeight < 0)
                    {
                        negativeHeight = true;
                        newTop = dragTop + newHeight;
                        newHeight = -newHeight;
                    }

                    lineSlope = (negativeWidth ^ negativeHeight) ? LineSlopes.Rising : LineSlopes.Falling;
                }

                // Right and Bottom keep the slope and stop at zero size rather than flipping.
                if (thumbLocation == ThumbLocations.Right)
                {
                    newWidth = closestSnapPoint.X - newLeft;
                    newWidth = Math.Max(newWidth, 0);
                }
                else if (thumbLocation == ThumbLocations.Bottom)
                {
                    newHeight = closestSnapPoint.Y - newTop;
                    newHeight = Math.Max(newHeight, 0);
                }

                ResizeContainer(container, newWidth.Round(), newHeight.Round(), newTop.Round(), newLeft.Round(), lineSlope);
                return;
            }

            // <-|
            if (thumbLocation == ThumbLocations.Left)
            {
                // The right edge stays fixed; width grows by however far the left edge moved left.
                newLeft = closestSnapPoint.X;
                newWidth = dragWidth + (dragLeft - newLeft);
            }
            // <-^
            // |
            else if (thumbLocation == ThumbLocations.TopLeft)
            {
                newLeft = closestSnapPoint.X;
                // Left may come no closer than the minimum width to the fixed right edge.
                newLeft = Math.Min(newLeft, dragLeft + dragWidth - minWidth);
                newWidth = dragWidth + (dragLeft - newLeft);

                newTop = closestSnapPoint.Y;
                newTop = Math.Min(newTop, dragTop + dragHeight - minHeight);
                newHeight = dragHeight + (dragTop - newTop);

                // Uses the same two-candidate choice as BottomRight; whichever side is rescaled is
                // then re-anchored so the bottom or the right edge stays where it was.
                if (isProportionalResizeRequest)
                {
                    var switchHeight = dragHeight * (newWidth / dragWidth);
                    var candidateSwitch = new Point(newLeft + newWidth, newTop + switchHeight);

                    var switchWidth = dragWidth * (newHeight / dragHeight);
                    var candidateKeep = new Point(newLeft + switchWidth, newTop + newHeight);

                    var switchVector = desiredThumbPosition - candidateSwitch;
                    var keepVector = desiredThumbPosition - candidateKeep;

                    if (switchVector.Length < keepVector.Length)
                    {
                        newHeight = switchHeight;
                        newTop = dragTop + (dragHeight - newHeight);
                    }
                    else
                    {
                        newWidth = switchWidth;
                        newLeft = dragLeft + (dragWidth - newWidth);
                    }
                }
            }
            // ^
            // |
            else if (thumbLocation == ThumbLocations.Top)
            {
                // Top may come no closer than minHeight to the fixed bottom edge.
                newTop = closestSnapPoint.Y;
                newTop = Math.Min(newTop, dragTop + dragHeight - minHeight);
                newHeight = dragHeight + (dragTop - newTop);
            }
            // ^
            // \->
            else if (thumbLocation == ThumbLocations.TopRight)
            {
                // Left stays fixed, and width grows from it with a floor of minWidth.
                newWidth = closestSnapPoint.X - newLeft;
                newWidth = Math.Max(newWidth, minWidth);

                newTop = closestSnapPoint.Y;
                newTop = Math.Min(newTop, dragTop + dragHeight - minHeight);
                newHeight = dragHeight + (dragTop - newTop);

                if (isProportionalResizeRequest)
                {
                    var switchHeight = dragHeight * (newWidth / dragWidth);
                    var candidateSwitch = new Point(newLeft + newWidth, newTop + switchHeight);

                    var switchWidth = dragWidth * (newHeight / dragHeight);
                    var candidateKeep = new Point(newLeft + switchWidth, newTop + newHeight);

                    var switchVector = desiredThumbPosition - candidateSwitch;
                    var keepVector = desiredThumbPosition - candidateKeep;

                    if (switchVector.Length < keepVector.Length)
                    {
                        newHeight = switchHeight;
                        newTop = dragTop + (dragHeight - newHeight);
                    }
                    else
                    {
                        newWidth = switchWidth;
                    }
                }
            }
            // ->
            else if (thumbLocation == ThumbLocations.Right)
            {
                newWidth = closestSnapPoint.X - newLeft;
                newWidth = Math.Max(newWidth, minWidth);
            }
            // /->
            // v
            else if (thumbLocation == ThumbLocations.BottomRight)
            {
                newWidth = closestSnapPoint.X - newLeft;
                newWidth = Math.Max(newWidth, minWidth);

                newHeight = closestSnapPoint.Y - newTop;
                newHeight = Math.Max(newHeight, minHeight);

                // Proportional resize keeps either the new width, scaling height to match, or the
                // new height, scaling width, and picks the candidate corner nearer the raw,
                // unsnapped pointer. Example: start 100 x 50 at (0,0), pointer (150,60): keeping
                // width gives 150 x 75 with corner (150,75), 15 away; keeping height gives 120 x
                // 60 with corner (120,60), 30 away; the first wins.
                if (isProportionalResizeRequest)
                {
                    var switchHeight = dragHeight * (newWidth / dragWidth);
                    var candidateSwitch = new Point(newLeft + newWidth, newTop + switchHeight);

                    var switchWidth = dragWidth * (newHeight / dragHeight);
                    var candidateKeep = new Point(newLeft + switchWidth, newTop + newHeight);

                    var switchVector = desiredThumbPosition - candidateSwitch;
                    var keepVector = desiredThumbPosition - candidateKeep;

                    if (switchVector.Length < keepVector.Length)
                    {
                        newHeight = switchHeight;
                    }
                    else
                    {
                        newWidth = switchWidth;
                    }
                }
            }
            // v
            else if (thumbLocation == ThumbLocations.Bottom)
            {
                newHeight = closestSnapPoint.Y - newTop;
                newHeight = Math.Max(newHeight, minHeight);
            }
            // /-<
            // v
            else if (thumbLocation == ThumbLocations.BottomLeft)
            {
                newLeft = closestSnapPoint.X;
                newLeft = Math.Min(newLeft, dragLeft + dragWidth - minWidth);
                newWidth = dragWidth + (dragLeft - newLeft);

                newHeight = closestSnapPoint.Y - newTop;
                newHeight = Math.Max(newHeight, minHeight);

                // Here both candidates are bottom-left corners, with the right edge held fixed.
                if (isProportionalResizeRequest)
                {
                    var switchHeight = dragHeight * (newWidth / dragWidth);
                    var candidateSwitch = new Point(newLeft, newTop + switchHeight);

                    var switchWidth = dragWidth * (newHeight / dragHeight);
                    var candidateKeep = new Point(dragLeft + dragWidth - switchWidth, newTop + newHeight);

                    var switchVector = desiredThumbPosition - candidateSwitch;
                    var keepVector = desiredThumbPosition - candidateKeep;

                    if (switchVector.Length < keepVector.Length)
                    {
                        newHeight = switchHeight;
                    }
                    else
                    {
                        newWidth = switchWidth;
                        newLeft = dragLeft + (dragWidth - newWidth);
                    }
                }
            }

            // Values are rounded so containers stay on whole canvas units.
            ResizeContainer(container, newWidth.Round(), newHeight.Round(), newTop.Round(), newLeft.Round());
        }

        /// <summary>
        /// Applies the target rect as deltas from the current one and adds them to the resize undo
        /// totals; each drag step targets a rect measured from the start, so the totals track the
        /// change since the drag began. Example: width 100 set to 120 and then to 110 adds +20 and
        /// -10, total +10. Non-line containers get the default Falling slope.
        /// </summary>
        private void ResizeContainer(ContainerControl container, double newWidth, double newHeight, double newTop, double newLeft, LineSlopes lineSlope = LineSlopes.Falling)
        {
            double deltaWidth = newWidth.Round() - container.Width;
            double deltaHeight = newHeight.Round() - container.Height;
            double deltaTop = newTop.Round() - container.Top;
            double deltaLeft = newLeft.Round() - container.Left;

            _undoResizeBottomRightOffset.X += deltaWidth;
            _undoResizeBottomRightOffset.Y += deltaHeight;
            _undoResizeTopLeftOffset.Y += deltaTop;
            _undoResizeTopLeftOffset.X += deltaLeft;

            container.Width += deltaWidth;
            container.Height += deltaHeight;
            Canvas.SetTop(container, container.Top + deltaTop);
            Canvas.SetLeft(container, container.Left + deltaLeft);

            container.LineSlope = lineSlope;
        }

        #endregion

        #region Grid Functions

        /// <summary>
        /// Stores the flag so pages made later by CreatePage match, and applies it to the existing
        /// pages.
        /// </summary>
        public void ShowGrid(bool show)
        {
            _showGrid = show;
            foreach (PageControl page in _pages)
            {
                page.ShowGrid(show);
            }
        }

        /// <summary>
        /// Sizes of zero or less become 1, and the snap intervals are refreshed from the new size
        /// if snapping is on.
        /// </summary>
        public void SetGridSize(Size size)
        {
            if (size.Width  <= 0) size.Width  = 1;
            if (size.Height <= 0) size.Height = 1;

            _gridSize = size;
            SnapToGrid(_snapToGrid);

            foreach (PageControl page in _pages)
            {
                page.SetGridSize(size);
            }
        }
        /// <summary>
        /// The intervals are the grid size truncated to integers; turning snapping off sets them to
        /// 1, so positions are still rounded to whole units.
        /// </summary>
        public void SnapToGrid(bool snap)
        {
            _snapToGrid = snap;
            if (snap)
            {
                _xSnapInterval = (int)_gridSize.Width;
                _ySnapInterval = (int)_gridSize.Height;
            }
            else
            {
                _xSnapInterval = 1;
                _ySnapInterval = 1;
            }
        }

        #endregion

        #region Keyboard Navigation Functions

        /// <summary>
        /// Stored for containers added later by AddContainer and pushed to the existing ones.
        /// </summary>
        public void SetNavigationMode(NavigationModes navigationMode)
        {
            _navigationMode = navigationMode;

            foreach (ContainerControl container in Containers)
            {
                container.SetNavigationMode(_navigationMode);
            }
        }

        #endregion

        #region Alignment Functions

        /// <summary>
        /// Holding Ctrl aligns each selected container to the grid instead. Otherwise every
        /// secondary container is aligned to the primary using ActualWidth and ActualHeight, and
        /// the centre cases round the shift. Example: primary left 100 and width 80 (centre 140),
        /// other left 10 and width 40 (centre 30): the other moves by 110 to left 120.
        /// </summary>
        public void Align(Alignments alignment)
        {
            if (IsCtrlKeyPressed())
            {
                AlignToGrid(alignment);
                return;
            }

            if (_primarySelectedContainer == null)
            {
                return;
            }

            foreach (ContainerControl container in SelectedContainers)
            {
                if (container.IsPrimarySelected)
                {
                    continue;
                }

                switch (alignment)
                {
                case Alignments.LeftEdge:
                    container.Left = _primarySelectedContainer.Left;
                    break;
                case Alignments.HorizontalCenter:
                {
                    double centerX = _primarySelectedContainer.Left + _primarySelectedContainer.ActualWidth / 2;
                    double centerX2 = container.Left + container.ActualWidth / 2;
                    container.Left += (centerX - centerX2).Round();
                    break;
                }
                case Alignments.RightEdge:
                    container.Left =
                        _primarySelectedContainer.Left + _primarySelectedContainer.ActualWidth - container.ActualWidth;
                    break;
                case Alignments.TopEdge:
                    container.Top = _primarySelectedContainer.Top;
                    break;
                case Alignments.VerticalCenter:
                {
                    double centerY = _primarySelectedContainer.Top + _primarySelectedContainer.ActualHeight / 2;
                    double centerY2 = container.Top + container.ActualHeight / 2;
                    container.Top += (centerY - centerY2).Round();
                    break;
                }
                case Alignments.BottomEdge:
                    container.Top =
                        _primarySelectedContainer.Top +
                        _primarySelectedContainer.ActualHeight -
                        container.ActualHeight;
                    break;
                // The size cases set Width and Height only, so each container's top-left stays
                // where it was.
                case Alignments.Width:
                    container.Width = _primarySelectedContainer.ActualWidth;
                    break;
                case Alignments.Height:
                    container.Height = _primarySelectedContainer.ActualHeight;
                    break;
                case Alignments.Size:
                    container.Width = _primarySelectedContainer.ActualWidth;
                    container.Height = _primarySelectedContainer.ActualHeight;
                    break;
                }
            }

            FormIsDirty(true);
        }

        /// <summary>
        /// Needs at least three selected containers. The outermost centres stay put, spacing is the
        /// span divided by the number of gaps and rounded, and each inner container is placed
        /// relative to the one before it. Example: centres 0, 7 and 20 give spacing 10, moving the
        /// middle one to 10.
        /// </summary>
        public void DistributeCentersHorizontally()
        {
            if (SelectedContainers.Count() < 3)
            {
                return;
            }

            // Sort containers by X
            IList<ContainerControl> sortedSelections = SelectedContainers.OrderBy(container => container.HorizontalCenter).ToList();

            double horizontalDistance = (sortedSelections.Last().HorizontalCenter - sortedSelections.First().HorizontalCenter) / (sortedSelections.Count() - 1);
            horizontalDistance = horizontalDistance.Round();

            for (int i = 1; i < sortedSelections.Count() - 1; ++i)
            {
                sortedSelections[i].HorizontalCenter = sortedSelections[i - 1].HorizontalCenter + horizontalDistance;
            }

            FormIsDirty(true);
        }

        /// <summary>
        /// Vertical counterpart of DistributeCentersHorizontally, ordering and spacing by
        /// VerticalCenter.
        /// </summary>
        public void DistributeCentersVertically()
        {
            if (SelectedContainers.Count() < 3)
            {
                return;
            }

            // Sort containers by Y
            IList<ContainerControl> sortedSelections = SelectedContainers.OrderBy(container => container.VerticalCenter).ToList();

            double verticalDistance = (sortedSelections.Last().VerticalCenter - sortedSelections.First().VerticalCenter) / (sortedSelections.Count() - 1);
            verticalDistance = verticalDistance.Round();

            for (int i = 1; i < sortedSelections.Count() - 1; ++i)
            {
                sortedSelections[i].VerticalCenter = sortedSelections[i - 1].VerticalCenter + verticalDistance;
            }

            FormIsDirty(true);
        }

        /// <summary>
        /// Snaps edges or sizes of every selected container; the right and bottom cases change
        /// width or height so the far edge lands on a snap point while the near edge stays. A
        /// primary selection is required even though all selected containers are processed.
        /// </summary>
        public void AlignToGrid(Alignments alignment)
        {
            if (_primarySelectedContainer == null)
            {
                return;
            }

            foreach (ContainerControl container in SelectedContainers)
            {
                switch (alignment)
                {
                    case Alignments.LeftEdge:
                        container.Left = GetClosestSnapX(container.Left);
                        break;

                    case Alignments.RightEdge:
                        container.Width += GetClosestSnapX(container.Left + container.Width) - (container.Left + container.Width);
                        break;

                    case Alignments.TopEdge:
                        container.Top = GetClosestSnapY(container.Top);
                        break;

                    case Alignments.BottomEdge:
                        container.Height += GetClosestSnapY(container.Top + container.Height) - (container.Top + container.Height);
                        break;

                    case Alignments.Width:
                        container.Width = GetClosestSnapX(container.Width);
                        break;

                    case Alignments.Height:
                        container.Height = GetClosestSnapY(container.Height);
                        break;

                    case Alignments.Size:
                        container.TopLeft = GetClosestSnapPoint(container.TopLeft);
                        container.Width = GetClosestSnapX(container.Width);
                        container.Height = GetClosestSnapY(container.Height);
                        break;
                }
                FormIsDirty(true);
            }
        }

        #endregion

        #region Save Functions

        public int OriginalGdFormVersion { get; set; }

        /// <summary>
        /// Creates and keeps a new Guid on first read when none was set.
        /// </summary>
        public Guid GetTemplateGuid()
        {
            if (!_templateGuid.HasValue)
            {
                SetTemplateGuid(Guid.NewGuid());
            }
            return _templateGuid.Value;
        }

        public void SetTemplateGuid(Guid guid)
        {
            _templateGuid = guid;
        }

        /// <summary>
        /// Like GetTemplateGuid, except that an explicitly set Guid.Empty is also replaced.
        /// </summary>
        public Guid GetDataGuid()
        {
            if (!_dataGuid.HasValue || _dataGuid == Guid.Empty)
            {
                SetDataGuid(Guid.NewGuid());
            }
            return _dataGuid.Value;
        }

        public void SetDataGuid(Guid guid)
        {
            _dataGuid = guid;
        }

        public string GetKeyValueString()
        {
            return _keyValueString;
        }

        /// <summary>
        /// Also parses the string into a dictionary for ExpressionService.KeyValues, so expressions
        /// see the new values.
        /// </summary>
        public void SetKeyValueString(string keyValueString)
        {
            _keyValueString = keyValueString;
            ExpressionService.KeyValues = Conversion.StringToDictionary(keyValueString);
        }

        public List<SaveEvent> GetSaveEvents()
        {
            return _saveEvents;
        }

        /// <summary>
        /// Appends to the existing list rather than replacing it, and applies each event to this
        /// control as it is added; call ClearSaveEvents first to replace the list.
        /// </summary>
        public void SetSaveEvents(List<SaveEvent> saveEvents)
        {
            foreach (SaveEvent saveEvent in saveEvents)
            {
                _saveEvents.Add(saveEvent);
                saveEvent.ApplyToControl(this);
            }
        }

        public void ClearSaveEvents()
        {
            _saveEvents.Clear();
        }

        public string GetFormName()
        {
            return _formName;
        }

        /// <summary>
        /// Name and author changes mark the form dirty; the other metadata setters do not.
        /// </summary>
        public void SetFormName(string name)
        {
            _formName = name;
            FormIsDirty(true);
        }

        public void ClearFormName()
        {
            _formName = "";
        }

        /// <summary>
        /// Stamps the local time on first read if no creation time was set.
        /// </summary>
        public DateTime GetDateTimeCreated()
        {
            if (!_dateTimeCreated.HasValue)
            {
                SetDateTimeCreated(DateTime.Now);
            }
            return _dateTimeCreated.Value;
        }

        public void SetDateTimeCreated(DateTime dateTime)
        {
            _dateTimeCreated = dateTime;
        }

        public void IncrementTemplateRevision()
        {
            _templateRevision++;
        }

        public int GetTemplateRevision()
        {
            return _templateRevision;
        }

        public void SetTemplateRevision(int revision)
        {
            _templateRevision = revision;
        }

        public string GetAuthor()
        {
            return _author;
        }

        public void SetAuthor(string author)
        {
            _author = author;
            FormIsDirty(true);
        }

        #endregion

        #region Pages

        /// <summary>
        /// Builds one Info.Page per page, in page order, holding the controls whose top-left lies
        /// on it; control tops are stored relative to their page, and containers for which
        /// CreateFromContainer returns null are skipped.
        /// </summary>
        public List<Info.Page> GetPages()
        {
            List<Info.Page> pageInfos = new List<Info.Page>();
            foreach (PageControl pageControl in Pages)
            {
                Info.Page pageInfo = new Info.Page();
                pageInfo.Controls = new List<Info.Control>();
                pageInfo.ReadFromControl(pageControl);
                pageInfos.Add(pageInfo);

                List<ContainerControl> containersOnPage = GetContainersLocatedOnPage(pageControl);
                foreach (ContainerControl containerControl in containersOnPage)
                {
                    Info.Control control = Info.Control.CreateFromContainer(containerControl);
                    if (control != null)
                    {
                        control.ReadFromControl(containerControl);
                        // Example: a control at canvas top 1105 on the page at 1005 is saved with
                        // top 100.
                        control.Position.Top -= pageControl.Top; // Make control positions relative to the page
                        pageInfo.Controls.Add(control);
                    }
                }
            }
            return pageInfos;
        }

        /// <summary>
        /// Rebuilds the form. DeleteAllPages removes the existing pages along with their
        /// containers, then each page is added and its controls are created by the factory and
        /// moved from page-relative to canvas positions. Both the removals and the additions push
        /// undo commands.
        /// </summary>
        public void SetPages(List<Info.Page> pageInfos)
        {
            DeleteAllPages();

            foreach (Info.Page pageInfo in pageInfos)
            {
                PageControl pageControl = AddPage(new Size(pageInfo.Width, pageInfo.Height));
                foreach (Info.Control control in pageInfo.Controls)
                {
                    ContainerControl containerControl = _containerFactory.CreateContainer(control);
                    if (containerControl != null)
                    {
                        containerControl.OnContainerIsDirty += containerControl_OnContainerIsDirty;
                        containerControl.OnContainerGotFocus += containerControl_OnContainerGotFocus;

                        // Inverse of the subtraction in GetPages: a saved top of 100 on the page
                        // at 1005 returns to 1105.
                        containerControl.Top += pageControl.Top;
                        AddContainer(containerControl);
                    }
                }
            }
        }

        #endregion

        private void containerControl_OnContainerIsDirty(bool isDirty)
        {
            FormIsDirty(isDirty);
        }

        public event ContainerHandler OnContainerGotFocus;

        /// <summary>
        /// Relays focus from the containers created by SetPages to this control's listeners.
        /// </summary>
        private void containerControl_OnContainerGotFocus(ContainerControl container)
        {
            if (OnContainerGotFocus != null)
            {
                OnContainerGotFocus(container);
            }
        }

        /// <summary>
        /// Forwards the lock flag to every container on the canvas.
        /// </summary>
        public void LockEditing(bool lockEditing)
        {
            foreach (ContainerControl container in Containers)
            {
                container.LockEditing(lockEditing);
            }
        }
    }
}
