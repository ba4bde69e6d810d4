/*
 * Builds one item of a form as a WPF user control. The constructor picks and wires a single hosted
 * control by Types, then layers it in a Grid beneath a dashed selection rectangle and eight resize
 * thumbs. Each property keeps its value in a field and passes it to whichever hosted-control field
 * is non-null, so one API serves text, toggle, list, picture and shape items. Changes to user
 * input raise OnContainerIsDirty, and the SelectionState setter shows the rectangle and thumbs
 * between two events. Position is read and written through the parent canvas's attached
 * properties, while the owning form, when given, evaluates expressions and is told when a
 * drop-down opens.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Telranor.Forms
{
	public enum Alignments { LeftEdge, HorizontalCenter, RightEdge, TopEdge, VerticalCenter, BottomEdge, Width, Height, Size }

	#region Delegates

	/// <summary>
	/// Signature of the item's selection, ordering and focus events, which pass the item itself.
	/// </summary>
	public delegate void ContainerHandler(ContainerControl container);

	#endregion Delegates

	/// <summary>
	/// One item of a form on the FormControl's canvas, hosting the WPF control of its type.
	/// </summary>
	public class ContainerControl : UserControl
	{
		/// <summary>
		/// Each value selects the hosted control built in the constructor; TypeToFriendlyImage also
		/// builds an image path from the value's name.
		/// </summary>
		public enum Types { CheckBox, ComboBox, DateTimePicker, EditBox, Image, Label, Line, ListBox, RadioButton, Rectangle, TextBox }

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Side length of each resize thumb; a negative margin of half of it (3.5) centres the
		/// thumb on the item's edge or corner.
		/// </summary>
		private const double THUMB_SIZE = 7;

		public event ContainerHandler OnPreviewSelectionStateChanged;
		public event ContainerHandler OnSelectionStateChanged;
		public event ContainerHandler OnBringToFront;
		public event ContainerHandler OnSendToBack;
		public event ContainerHandler OnContainerGotFocus;
		/// <summary>
		/// Raised with true on every change of user input; nothing here raises it with false.
		/// </summary>
		public event IsDirtyHandler OnContainerIsDirty;

		/// <summary>
		/// May be null; expression evaluation and drop-down tracking are then skipped, so
		/// visibility and list entries keep their defaults.
		/// </summary>
		private readonly FormControl _form;
		private readonly Grid _grid = new Grid();
		/// <summary>
		/// The element placed in the grid; for lines it is the wrapping canvas, not the line
		/// itself.
		/// </summary>
		private readonly FrameworkElement _content;
		private readonly System.Windows.Shapes.Rectangle _selectionRectangle;
		private readonly List<Thumb> _thumbs = new List<Thumb>();

		// The hosted control by kind; the ones that do not apply stay null
		private readonly System.Windows.Controls.TextBox _textBox;
		private readonly TextBlock _textBlock;
		private readonly ToggleButton _toggleButton;
		private readonly System.Windows.Controls.ComboBox _comboBox;
		private readonly System.Windows.Controls.ListBox _listBox;
		private readonly DatePicker _datePicker;
		private readonly System.Windows.Controls.Image _image;
		/// <summary>
		/// A line or a rectangle; its presence marks a shape item for hit testing and for the
		/// appearance setters.
		/// </summary>
		private readonly Shape _shape;

		private SelectionStates _selectionState = SelectionStates.Unselected;
		private bool _isReadOnly;
		/// <summary>
		/// Kept apart from _isReadOnly so that unlocking restores the item's own read-only setting;
		/// see UpdateReadOnly.
		/// </summary>
		private bool _isEditingLocked;
		private bool _isUnderlined;
		private int _angle;
		private int _cornerRadius;
		private Color _backgroundColor;
		private Color _lineColor;
		private Color _textColor;
		private double _lineThickness;
		private LineStyle.Types _lineStyleType;
		private LineSlopes _lineSlope;
		private HorizontalAlignment _horizontalTextAlignment;
		private VerticalAlignment _verticalTextAlignment;
		private string _groupName;
		private string _imagePath;
		private string _visibilityExpression;
		/// <summary>
		/// Stored as given on any item, but only turned into visible entries on a combo box
		/// (ListBoxItems likewise on a list box).
		/// </summary>
		private List<Info.ComboBoxItem> _comboBoxItems = new List<Info.ComboBoxItem>();
		private List<Info.ListBoxItem> _listBoxItems = new List<Info.ListBoxItem>();

		public ContainerControl(Types type, FormControl form)
		{
			Type = type;
			_form = form;
			Background = Settings.Mode == Modes.Build ? Brushes.Transparent : null; // the builder selects by a click anywhere in the item
			// Tab order inside the item is kept local, so the item's own TabIndex places it among
			// the other items.
			KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Local);

			switch (type)
			{
			case Types.CheckBox:
			case Types.RadioButton:
				_textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
				// The caption sits in a wrapping text block so long captions wrap inside the item;
				// Text, underline and alignment then address that block.
				_toggleButton = type == Types.CheckBox ? (ToggleButton)new System.Windows.Controls.CheckBox() : new System.Windows.Controls.RadioButton();
				_toggleButton.Content = _textBlock;
				// Both directions mark the form dirty, since Checked alone would miss clearing the
				// box.
				_toggleButton.Checked += Input_Changed;
				_toggleButton.Unchecked += Input_Changed;
				_content = _toggleButton;
				break;
			case Types.ComboBox:
				_comboBox = new System.Windows.Controls.ComboBox();
				_comboBox.SelectionChanged += Input_Changed;
				// Tells the form while the drop-down is open; the date picker below does the same
				// for its calendar.
				_comboBox.DropDownOpened += (sender, e) => SetDropDownOpened(true);
				_comboBox.DropDownClosed += (sender, e) => SetDropDownOpened(false);
				_content = _comboBox;
				break;
			case Types.DateTimePicker:
				_datePicker = new DatePicker();
				_datePicker.SelectedDateChanged += Input_Changed;
				_datePicker.CalendarOpened += (sender, e) => SetDropDownOpened(true);
				_datePicker.CalendarClosed += (sender, e) => SetDropDownOpened(false);
				_content = _datePicker;
				break;
			case Types.EditBox:
			case Types.TextBox:
				_textBox = new System.Windows.Controls.TextBox();
				// An EditBox stays single-line, while a TextBox accepts Enter, wraps and scrolls.
				if (type == Types.TextBox)
				{
					_textBox.AcceptsReturn = true;
					_textBox.TextWrapping = TextWrapping.Wrap;
					_textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
				}
				_textBox.TextChanged += Input_Changed;
				_content = _textBox;
				break;
			case Types.Image:
				_image = new System.Windows.Controls.Image { Stretch = Stretch.Fill };
				_content = _image;
				break;
			case Types.Label:
				_textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
				_content = _textBlock;
				break;
			case Types.Line:
				_shape = new System.Windows.Shapes.Line();
				// The line's end points depend on the item's size, so they are recomputed whenever
				// the size changes.
				SizeChanged += (sender, e) => UpdateLine();
				_content = new Canvas { Children = { _shape } }; // a canvas does not clip a line thicker than its item is high
				break;
			case Types.ListBox:
				// Multiple selection lets FieldValues return and restore several chosen entries.
				_listBox = new System.Windows.Controls.ListBox { SelectionMode = SelectionMode.Multiple };
				_listBox.SelectionChanged += Input_Changed;
				_content = _listBox;
				break;
			case Types.Rectangle:
				_shape = new System.Windows.Shapes.Rectangle();
				_content = _shape;
				break;
			}

			// Reports focus entering the item or any of its descendants, but not leaving it.
			IsKeyboardFocusWithinChanged += ContainerControl_IsKeyboardFocusWithinChanged;

			// It is not hit-testable, so clicks pass to the control beneath it, and it shows for
			// either kind of selection.
			_selectionRectangle = new System.Windows.Shapes.Rectangle
			{
				Stroke = Brushes.DodgerBlue,
				StrokeDashArray = new DoubleCollection { 2, 2 },
				IsHitTestVisible = false,
				Visibility = Visibility.Collapsed
			};
			// The order of children sets the drawing order: the control first, then the rectangle,
			// then the thumbs, so later children draw on top.
			_grid.Children.Add(_content);
			_grid.Children.Add(_selectionRectangle);

			// Resize thumbs, found by FormControl through their Uid and Tag
			foreach (ThumbLocations location in new[] { ThumbLocations.TopLeft, ThumbLocations.Top, ThumbLocations.TopRight, ThumbLocations.Right,
				ThumbLocations.BottomRight, ThumbLocations.Bottom, ThumbLocations.BottomLeft, ThumbLocations.Left })
			{
				// Alignment comes from the name. TopRight ends with Right and starts with Top, so
				// it sits at the top-right corner; Left matches no prefix and is centred
				// vertically.
				string name = location.ToString();
				Thumb thumb = new Thumb
				{
					Uid = "resizeThumb",
					Tag = location,
					Width = THUMB_SIZE,
					Height = THUMB_SIZE,
					Margin = new Thickness(-THUMB_SIZE / 2),
					HorizontalAlignment = name.EndsWith("Left") ? HorizontalAlignment.Left : name.EndsWith("Right") ? HorizontalAlignment.Right : HorizontalAlignment.Center,
					VerticalAlignment = name.StartsWith("Top") ? VerticalAlignment.Top : name.StartsWith("Bottom") ? VerticalAlignment.Bottom : VerticalAlignment.Center,
					Visibility = Visibility.Collapsed
				};
				_thumbs.Add(thumb);
				_grid.Children.Add(thumb);
			}

			Content = _grid;
		}

		public static string TypeToFriendlyImage(Types type)
		{
			// Example: Types.CheckBox gives Images/CheckBox.png.
			return "Images/" + type + ".png";
		}

		public Types Type { get; private set; }

		public string FieldName { get; set; }

		/// <summary>
		/// The values the user filled in: the text, the checked state or the selected items.
		/// </summary>
		public List<string> FieldValues
		{
			get
			{
				if (_toggleButton != null)
				{
					// A toggle reports a single string from bool.ToString of IsChecked, so True or
					// False.
					return new List<string> { IsChecked.ToString() };
				}
				if (_textBox != null || _datePicker != null)
				{
					return new List<string> { Text };
				}
				// List items give the contents of their selected entries in order; labels, images
				// and shapes have no entries and return an empty list.
				return ListItems.Where(item => item.IsSelected).Select(item => (string)item.Content).ToList();
			}
			set
			{
				// Only the first value counts for toggles and text; an empty list sets text to an
				// empty string.
				string first = value.FirstOrDefault() ?? "";
				if (_toggleButton != null)
				{
					IsChecked = Conversion.StringToBool(first);
				}
				else if (_textBox != null || _datePicker != null)
				{
					Text = first;
				}
				// Example: with entries A, B and C and a value of A and C, A and C end up selected
				// and B is cleared; on items without lists the loop has nothing to visit.
				foreach (ListBoxItem item in ListItems)
				{
					item.IsSelected = value.Contains((string)item.Content);
				}
			}
		}

		// The items of a combo box or list box (a ComboBoxItem is a ListBoxItem)
		private IEnumerable<ListBoxItem> ListItems
		{
			get
			{
				ItemsControl itemsControl = _content as ItemsControl;
				// Only combo boxes and list boxes are ItemsControls here; every other kind yields
				// nothing.
				return itemsControl == null ? Enumerable.Empty<ListBoxItem>() : itemsControl.Items.Cast<ListBoxItem>();
			}
		}

		public string Text
		{
			get
			{
				// The text box comes first, then the date picker, then the caption block; combo,
				// list, image and shape items return null.
				if (_textBox != null)
				{
					return _textBox.Text;
				}
				if (_datePicker != null)
				{
					return _datePicker.Text;
				}
				return _textBlock?.Text;
			}
			set
			{
				// Setting Text on an item with no text target has no effect.
				if (_textBox != null)
				{
					_textBox.Text = value;
				}
				else if (_datePicker != null)
				{
					_datePicker.Text = value;
				}
				else if (_textBlock != null)
				{
					_textBlock.Text = value;
				}
			}
		}

		public string Format { get; set; }

		public bool Validate()
		{
			// An item passes when it is not required, when it is not Visible (so collapsed items
			// never block), when a toggle is checked, or when any value is non-empty. Example: a
			// required edit box holding an empty string yields one empty value and fails.
			bool valid = !IsRequired || Visibility != Visibility.Visible ||
				(_toggleButton != null ? IsChecked : FieldValues.Exists(value => !string.IsNullOrEmpty(value)));

			// A failure shows as a 1-unit red border, and a pass clears it.
			BorderBrush = valid ? null : Brushes.Red;
			BorderThickness = new Thickness(valid ? 0 : 1);
			return valid;
		}

		public void LockEditing(bool lockEditing)
		{
			_isEditingLocked = lockEditing;
			UpdateReadOnly();
		}

		private void UpdateReadOnly()
		{
			// Either flag makes the item read-only.
			bool readOnly = _isReadOnly || _isEditingLocked;
			if (_textBox != null)
			{
				// A text box keeps IsReadOnly so it stays enabled, and other controls are
				// disabled. Text blocks, images and shapes are not Controls, so they are left
				// alone.
				_textBox.IsReadOnly = readOnly;
			}
			else if (_content is System.Windows.Controls.Control)
			{
				_content.IsEnabled = !readOnly;
			}
		}

		public ContainerControl CloneForPrint()
		{
			// Passes the item through an Info.Control snapshot and a ContainerFactory for the same
			// form, then copies the explicit size onto the new item.
			Info.Control control = Info.Control.CreateFromContainer(this);
			control.ReadFromControl(this);

			ContainerControl clone = new ContainerFactory(_form).CreateContainer(control);
			clone.Width = Width;
			clone.Height = Height;
			return clone;
		}

		public void SetNavigationMode(NavigationModes navigationMode)
		{
			// Panning and the builder's editing take the mouse away from the hosted control; lines and
			// rectangles never take it, so that they do not cover the items beneath them
			_content.IsHitTestVisible = navigationMode == NavigationModes.Point && Settings.Mode != Modes.Build && _shape == null;
		}

		private void Input_Changed(object sender, RoutedEventArgs e)
		{
			OnContainerIsDirty?.Invoke(true);
		}

		private void SetDropDownOpened(bool isOpened)
		{
			if (_form != null)
			{
				_form.IsAnyDropDownOpened = isOpened;
			}
		}

		private void ContainerControl_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if ((bool)e.NewValue)
			{
				OnContainerGotFocus?.Invoke(this);
			}
		}

		#region Selection

		public SelectionStates SelectionState
		{
			get { return _selectionState; }
			set
			{
				// Fires before the field changes, so handlers still read the old state. Both
				// events fire on every assignment, even when the value does not change.
				OnPreviewSelectionStateChanged?.Invoke(this);

				_selectionState = value;
				_selectionRectangle.Visibility = IsSelected ? Visibility.Visible : Visibility.Collapsed;
				foreach (Thumb thumb in _thumbs)
				{
					// Thumbs show only on the primary selection, so only that item offers
					// resizing.
					thumb.Visibility = IsPrimarySelected ? Visibility.Visible : Visibility.Collapsed;
				}

				OnSelectionStateChanged?.Invoke(this);
			}
		}

		public bool IsSelected
		{
			get { return _selectionState != SelectionStates.Unselected; }
		}

		public bool IsPrimarySelected
		{
			get { return _selectionState == SelectionStates.PrimarySelected; }
		}

		public bool IsSecondarySelected
		{
			get { return _selectionState == SelectionStates.SecondarySelected; }
		}

		#endregion

		#region Position

		public double Top
		{
			// These are Canvas attached properties: they take effect only inside a Canvas and read
			// NaN until set.
			get { return Canvas.GetTop(this); }
			set { Canvas.SetTop(this, value); }
		}

		public double Left
		{
			get { return Canvas.GetLeft(this); }
			set { Canvas.SetLeft(this, value); }
		}

		public Point TopLeft
		{
			get { return new Point(Left, Top); }
			set
			{
				Left = value.X;
				Top = value.Y;
			}
		}

		public double HorizontalCenter
		{
			// Uses the rendered size. Example: Left 100 and ActualWidth 40 give 120, and setting
			// 200 moves Left to 180.
			get { return Left + ActualWidth / 2; }
			set { Left = value - ActualWidth / 2; }
		}

		public double VerticalCenter
		{
			get { return Top + ActualHeight / 2; }
			set { Top = value - ActualHeight / 2; }
		}

		public Rect BoundingRect
		{
			// Built from the set Width and Height, not the rendered size; Contains and
			// IntersectsWith both test against it.
			get { return new Rect(Left, Top, Width, Height); }
		}

		public void MoveTo(Point topLeft)
		{
			TopLeft = topLeft;
		}

		public bool Contains(Point point)
		{
			return BoundingRect.Contains(point);
		}

		public bool IntersectsWith(Rect rect)
		{
			return BoundingRect.IntersectsWith(rect);
		}

		public int ZIndex
		{
			get { return Panel.GetZIndex(this); }
			set { Panel.SetZIndex(this, value); }
		}

		public int TabOrder
		{
			get { return TabIndex; }
			set { TabIndex = value; }
		}

		public int MobileOrder { get; set; }

		public int Angle
		{
			get { return _angle; }
			set
			{
				_angle = value;
				// The LayoutTransform applies to the content only, so the grid measures the
				// rotated bounds while the selection rectangle and thumbs stay unrotated.
				_content.LayoutTransform = new RotateTransform(value);
			}
		}

		#endregion

		#region Item properties

		public string LabelName { get; set; }

		public bool IsTitle { get; set; }

		public bool IsRequired { get; set; }

		public VisibilityModes VisibilityMode { get; set; }

		public MobileKeyboard MobileKeyboard { get; set; }

		public bool IsReadOnly
		{
			get { return _isReadOnly; }
			set
			{
				_isReadOnly = value;
				UpdateReadOnly();
			}
		}

		public bool IsChecked
		{
			// An indeterminate (null) state reads as false.
			get { return _toggleButton?.IsChecked == true; }
			set
			{
				if (_toggleButton != null)
				{
					_toggleButton.IsChecked = value;
				}
			}
		}

		public string GroupName
		{
			get { return _groupName; }
			set
			{
				_groupName = value;
				// Stored for all items but used only by radio buttons, which exclude one another
				// when they share a group name.
				if (_toggleButton is System.Windows.Controls.RadioButton radioButton)
				{
					radioButton.GroupName = value;
				}
			}
		}

		public string VisibilityExpression
		{
			get { return _visibilityExpression; }
			set
			{
				_visibilityExpression = value;
				if (_form != null)
				{
					// Evaluated once, when assigned, against the form's current key values; an
					// empty expression keeps the item visible.
					Visibility = _form.ExpressionService.EvaluateBool(value, true) ? Visibility.Visible : Visibility.Collapsed;
				}
			}
		}

		public List<Info.ComboBoxItem> ComboBoxItems
		{
			get { return _comboBoxItems; }
			set
			{
				_comboBoxItems = value;
				if (_comboBox != null)
				{
					SetListItems(_comboBox, value, () => new System.Windows.Controls.ComboBoxItem());
				}
			}
		}

		public List<Info.ListBoxItem> ListBoxItems
		{
			get { return _listBoxItems; }
			set
			{
				_listBoxItems = value;
				if (_listBox != null)
				{
					SetListItems(_listBox, value, () => new ListBoxItem());
				}
			}
		}

		private void SetListItems(ItemsControl itemsControl, IEnumerable<Info.ListItemBase> items, Func<ListBoxItem> createItem)
		{
			// Rebuilds the entries from scratch, so assigning the list again replaces every entry
			// instead of appending.
			itemsControl.Items.Clear();
			foreach (Info.ListItemBase item in items)
			{
				ListBoxItem listItem = createItem();
				listItem.Content = item.Text;
				itemsControl.Items.Add(listItem);

				if (_form != null)
				{
					// For each entry, an empty visibility expression shows it and an empty
					// selection expression leaves it unselected.
					listItem.Visibility = _form.ExpressionService.EvaluateBool(item.VisibilityExpression, true) ? Visibility.Visible : Visibility.Collapsed;
					listItem.IsSelected = _form.ExpressionService.EvaluateBool(item.SelectedExpression, false);
				}
			}
		}

		public string ImagePath
		{
			get { return _imagePath; }
		}

		public void SetImagePath(string path, bool sizeToImage)
		{
			// The path is kept even when nothing loads, so ImagePath reports what was asked for.
			_imagePath = path;
			if (_image == null || !File.Exists(path))
			{
				return;
			}

			try
			{
				BitmapImage bitmap = new BitmapImage();
				bitmap.BeginInit();
				// OnLoad reads the whole file during EndInit, so the file is not held open
				// afterwards.
				bitmap.CacheOption = BitmapCacheOption.OnLoad;
				bitmap.UriSource = new Uri(System.IO.Path.GetFullPath(path));
				bitmap.EndInit();
				_image.Source = bitmap;

				if (sizeToImage)
				{
					// Sizes the item to the bitmap's pixel dimensions.
					Width = bitmap.PixelWidth;
					Height = bitmap.PixelHeight;
				}
			}
			catch (Exception exception)
			{
				// A failed load is logged and the previous source stays.
				_logger.Error(exception, $"Could not load the image '{path}'");
			}
		}

		#endregion

		#region Appearance

		public Color BackgroundColor
		{
			get { return _backgroundColor; }
			set
			{
				_backgroundColor = value;
				Brush brush = Conversion.ColorToBrush(value);
				// Shapes take the colour as their fill, and controls other than check boxes and
				// radio buttons paint their own background. Toggles, labels and images paint the
				// item's background.
				if (_shape != null)
				{
					_shape.Fill = brush;
				}
				else if (_content is System.Windows.Controls.Control control && _toggleButton == null)
				{
					control.Background = brush;
				}
				else
				{
					Background = brush;
				}
			}
		}

		public Color TextColor
		{
			get { return _textColor; }
			set
			{
				_textColor = value;
				// Set on the item so inherited text such as a label's picks it up, and set
				// explicitly on a hosted Control.
				Foreground = Conversion.ColorToBrush(value);
				if (_content is System.Windows.Controls.Control control)
				{
					control.Foreground = Foreground;
				}
			}
		}

		public string FontName
		{
			get { return FontFamily.Source; }
			// Font settings on the item reach the hosted text through WPF property inheritance.
			set { FontFamily = new FontFamily(value); }
		}

		public double FontSize_
		{
			get { return FontSize; }
			set { FontSize = value; }
		}

		public bool IsBold
		{
			// Only a weight of exactly Bold reads true; semi-bold or heavier weights read false.
			get { return FontWeight == FontWeights.Bold; }
			set { FontWeight = value ? FontWeights.Bold : FontWeights.Normal; }
		}

		public bool IsItalics
		{
			get { return FontStyle == FontStyles.Italic; }
			set { FontStyle = value ? FontStyles.Italic : FontStyles.Normal; }
		}

		public bool IsUnderlined
		{
			get { return _isUnderlined; }
			set
			{
				_isUnderlined = value;
				// Applies only to text blocks and text boxes; other items only store the flag.
				TextDecorationCollection decorations = value ? TextDecorations.Underline : null;
				if (_textBlock != null)
				{
					_textBlock.TextDecorations = decorations;
				}
				if (_textBox != null)
				{
					_textBox.TextDecorations = decorations;
				}
			}
		}

		public HorizontalAlignment HorizontalTextAlignment
		{
			get { return _horizontalTextAlignment; }
			set
			{
				_horizontalTextAlignment = value;
				// Text gets a TextAlignment, and a hosted Control also aligns its content, which
				// places a check box's caption.
				TextAlignment textAlignment = Conversion.HorizontalAlignmentToTextAlignment(value);
				if (_textBlock != null)
				{
					_textBlock.TextAlignment = textAlignment;
				}
				if (_textBox != null)
				{
					_textBox.TextAlignment = textAlignment;
				}
				if (_content is System.Windows.Controls.Control control)
				{
					control.HorizontalContentAlignment = value;
				}
			}
		}

		public VerticalAlignment VerticalTextAlignment
		{
			get { return _verticalTextAlignment; }
			set
			{
				_verticalTextAlignment = value;
				// A text block (labels, check boxes, radio buttons) has no content alignment, so
				// the hosted element itself is placed; for check and radio items that element is
				// the toggle button.
				if (_textBlock != null)
				{
					_content.VerticalAlignment = value;
				}
				else if (_content is System.Windows.Controls.Control control)
				{
					control.VerticalContentAlignment = value;
				}
			}
		}

		public Color LineColor
		{
			get { return _lineColor; }
			set
			{
				_lineColor = value;
				if (_shape != null)
				{
					_shape.Stroke = Conversion.ColorToBrush(value);
				}
			}
		}

		public double LineThickness
		{
			get { return _lineThickness; }
			set
			{
				_lineThickness = value;
				if (_shape != null)
				{
					_shape.StrokeThickness = value;
				}
			}
		}

		public LineStyle.Types LineStyleType
		{
			get { return _lineStyleType; }
			set
			{
				_lineStyleType = value;
				if (_shape != null)
				{
					_shape.StrokeDashArray = LineStyle.LineStyleTypeToDashArray(value);
				}
			}
		}

		public LineSlopes LineSlope
		{
			get { return _lineSlope; }
			set
			{
				_lineSlope = value;
				UpdateLine();
			}
		}

		private void UpdateLine()
		{
			if (_shape is System.Windows.Shapes.Line line)
			{
				// Example: with Width 100 and Height 20, Falling draws from (0,0) to (100,20) and
				// Rising from (0,20) to (100,0).
				line.X1 = 0;
				line.X2 = Width;
				line.Y1 = _lineSlope == LineSlopes.Falling ? 0 : Height;
				line.Y2 = _lineSlope == LineSlopes.Falling ? Height : 0;
			}
		}

		public int CornerRadius
		{
			get { return _cornerRadius; }
			set
			{
				_cornerRadius = value;
				// Applies to rectangles only, and both radii take the same value.
				if (_shape is System.Windows.Shapes.Rectangle rectangle)
				{
					rectangle.RadiusX = value;
					rectangle.RadiusY = value;
				}
			}
		}

		#endregion
	}
}
