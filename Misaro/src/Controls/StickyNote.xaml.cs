/*
 * Implements a note on a Canvas that can be moved, resized and switched to a print style. Each
 * note adds itself to a shared static list when constructed and leaves it through Destroy, and
 * static events report creation, removal and every change. A mouse-down on the header or resize
 * button sets a drag flag and records offsets. The visual parent's MouseMove handler then moves or
 * resizes the note while that flag is set and the left button stays pressed. Print mode collapses
 * the header and footer and changes border thicknesses, caching the originals so leaving print
 * mode can restore them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Misaro.Controls
{
	/// <summary>
	/// StickyNote.xaml の相互作用ロジック
	/// </summary>
	public partial class StickyNote : UserControl
	{
		/// <summary>
		/// Set only when a visual parent exists. It is cleared by button-up, by entering or leaving
		/// the resize button with the button released, or by MouseMove seeing the button released.
		/// </summary>
		private bool _isResizeDragging;
		private bool _isMoveDragging;
		/// <summary>
		/// Mouse offset inside the note when a drag began; moving subtracts it so the grab point
		/// stays under the pointer.
		/// </summary>
		private System.Windows.Point _locPos;
		/// <summary>
		/// Distance from the grab point to the note's right and bottom edges, added back during
		/// resizing so those edges keep the same gap to the pointer.
		/// </summary>
		private System.Windows.Point _locPosMirror;
		private System.Windows.Point _lastMousePos;

		/// <summary>
		/// Supplies both the MouseMove events that drive dragging and the coordinate space for
		/// positions; without it no drag can start.
		/// </summary>
		private UIElement _visualParent;

		public static readonly DependencyProperty ResizeMinWidthProperty =
			DependencyProperty.Register("ResizeMinWidth", typeof(double), typeof(StickyNote), new PropertyMetadata(70.0));

		public static readonly DependencyProperty ResizeMinHeightProperty =
			DependencyProperty.Register("ResizeMinHeight", typeof(double), typeof(StickyNote), new PropertyMetadata(40.0));

		public static event EventHandler<EventArgs> NoteCreated;
		public static event EventHandler<EventArgs> NoteRemoved;
		public static event EventHandler<EventArgs> NoteChanged;

		public event EventHandler<EventArgs> CloseButtonClick;

		/// <summary>
		/// Created lazily by StickyNotes and shared by every instance; notes stay referenced here
		/// until Destroy removes them.
		/// </summary>
		private static List<StickyNote> _stickyNotes;

		public static List<StickyNote> StickyNotes
		{
			get
			{
				if (_stickyNotes == null)
				{
					_stickyNotes = new List<StickyNote>();
				}
				return _stickyNotes;
			}
		}

		public double ResizeMinWidth
		{
			get { return (double)GetValue(ResizeMinWidthProperty); }
			set { SetValue(ResizeMinWidthProperty, value); }
		}

		public double ResizeMinHeight
		{
			get { return (double)GetValue(ResizeMinHeightProperty); }
			set { SetValue(ResizeMinHeightProperty, value); }
		}

		public string Text
		{
			get
			{
				if (textBoxContent != null)
				{
					return textBoxContent.Text;
				}
				return "";
			}
			// A set that changes the text raises NoteChanged both here and through the TextChanged
			// handler.
			set
			{
				if (textBoxContent != null)
				{
					this.textBoxContent.Text = value;
					this.FireChangedEvent();
				}
			}
		}

		/// <summary>
		/// X and Y are Canvas attached properties, so they affect placement only when the note sits
		/// in a Canvas.
		/// </summary>
		public double X
		{
			get
			{
				return Canvas.GetLeft(this);
			}
			set
			{
				Canvas.SetLeft(this, value);
			}
		}
		public double Y
		{
			get
			{
				return Canvas.GetTop(this);
			}
			set
			{
				Canvas.SetTop(this, value);
			}
		}

		private bool _isPrintEnabled = false;
		public bool IsPrintEnabled
		{
			get
			{
				return this._isPrintEnabled;
			}
			set
			{
				this._isPrintEnabled = value;
				this.UpdatePrintStyle();
			}
		}

		/// <summary>
		/// A null visualParent still creates and registers the note, but it can then never be
		/// dragged.
		/// </summary>
		public StickyNote(UIElement visualParent)
		{
			InitializeComponent();
			// Registration happens before NoteCreated is raised, so handlers already find the note
			// in StickyNotes.
			StickyNotes.Add(this);

			if (visualParent != null)
			{
				this._visualParent = visualParent;
				// Listening on the parent rather than the note keeps a drag going when the pointer
				// moves faster than the note and leaves it.
				this._visualParent.MouseMove += new MouseEventHandler(visualParent_MouseMove);
			}

			// Canvas.GetLeft and GetTop return NaN when unset, so zeroing them keeps X, Y and the
			// drag arithmetic numeric.
			Canvas.SetLeft(this, 0);
			Canvas.SetTop(this, 0);

			this.Loaded += new RoutedEventHandler(StickyNote_Loaded);
			this.textBoxContent.TextChanged += new TextChangedEventHandler(textBoxContent_TextChanged);

			if (NoteCreated != null)
			{
				NoteCreated(this, new EventArgs());
			}
		}

		/// <summary>In this method controls drag and drop.</summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void visualParent_MouseMove(object sender, MouseEventArgs e)
		{
			// Resizing is checked first and returns early, so one mouse move never both resizes
			// and moves the note.
			if (this._isResizeDragging)
			{
				//左クリックを離したらドラッグを中止する。
				if (e.LeftButton == MouseButtonState.Released)
				{
					this._isResizeDragging = false;
					return;
				}

				System.Windows.Point curPos = this.GetParentMousePos();
				// X direction
				double ditX = curPos.X + this._locPosMirror.X - Canvas.GetLeft(this);
				if (ditX >= this.ResizeMinWidth)
				{
					this.Width = curPos.X + this._locPosMirror.X - Canvas.GetLeft(this);
				}
				// Y direction
				double ditY = curPos.Y + this._locPosMirror.Y - Canvas.GetTop(this);
				if (ditY >= this.ResizeMinHeight)
				{
					this.Height = curPos.Y + this._locPosMirror.Y - Canvas.GetTop(this);
				}

				this._lastMousePos = curPos;

				this.FireChangedEvent();
				return;
			}

			//移動コントローラを離す場合はメンバー変数 _isMoveDraggingに偽を入力する
			if (this._isMoveDragging)
			{
				if (e.LeftButton == MouseButtonState.Released)
				{
					this._isMoveDragging = false;
					return;
				}

				System.Windows.Point curPos = this.GetParentMousePos();
				// Example: a note grabbed at local (20,5) with the pointer at (300,200) is placed
				// at (280,195).
				this.X = curPos.X - this._locPos.X;
				this.Y = curPos.Y - this._locPos.Y;
				this._lastMousePos = curPos;

				this.FireChangedEvent();
			}
		}
		/// <summary>
		/// This method fires a event that the note content was changed.
		/// </summary>
		private void FireChangedEvent()
		{
			if (NoteChanged != null)
			{
				NoteChanged(this, new EventArgs());
			}
		}

		private void StickyNote_Loaded(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// This methods starts value dragging.
		/// </summary>
		private void BeginResizeDrag()
		{
			if (this._visualParent != null)
			{
				this._isResizeDragging = true;

				this._lastMousePos = this.GetParentMousePos();
				this._locPos = Mouse.GetPosition(this);
				this._locPosMirror = new System.Windows.Point(this.Width - this._locPos.X, this.Height - this._locPos.Y);
			}
		}

		/// <summary>Helper method to arequire mouse position that the the sticky note is related.</summary>
		/// <returns>In case the related parent can not determine the arequired value 0 is returned otherwise the coords relared to the parent.</returns>
		private System.Windows.Point GetParentMousePos()
		{
			if (this._visualParent != null)
			{
				return Mouse.GetPosition(this._visualParent);
			}
			// Returns (0,0) when there is no parent; drags never start in that case, so the drag
			// code does not depend on this value.
			return new System.Windows.Point();
		}

		/// <summary>
		/// This method starts the operation for moving the sticky note.
		/// Moving is achieved by dragging over the red top area of the note.
		/// </summary>
		private void BeginMoveDrag()
		{
			if (this._visualParent != null)
			{
				this._isMoveDragging = true;

				this._lastMousePos = this.GetParentMousePos();
				this._locPos = Mouse.GetPosition(this);
			}
		}

		private void UpdatePrintStyle()
		{
			if (this._isPrintEnabled)
			{
				this.CacheStyleProperties();
				this.borderMain.BorderThickness = new Thickness(0.0);
				this.textBoxContent.BorderThickness = new Thickness(1.0);
				this.borderTop.Visibility = Visibility.Collapsed;
				this.borderBottom.Visibility = Visibility.Collapsed;
			}
			else
			{
				this.RestoreStyleProperties();
				this.borderTop.Visibility = Visibility.Visible;
				this.borderBottom.Visibility = Visibility.Visible;
			}
		}

		Hashtable htStyleProps = new Hashtable();
		bool _styleCached = false;
		/// <summary>
		/// Records the current thicknesses every time print mode is switched on, overwriting any
		/// earlier snapshot.
		/// </summary>
		private void CacheStyleProperties()
		{
			this.htStyleProps["borderMain.BorderThickness"] = borderMain.BorderThickness;

			this.htStyleProps["textBoxContent.BorderThickness"] = textBoxContent.BorderThickness;

			this._styleCached = true;
		}

		private void RestoreStyleProperties()
		{
			// Does nothing until a snapshot exists, so switching print off first leaves the
			// thicknesses as they are.
			if (this._styleCached)
			{
				try
				{
					this.borderMain.BorderThickness = (Thickness)this.htStyleProps["borderMain.BorderThickness"];

					this.textBoxContent.BorderThickness = (Thickness)this.htStyleProps["textBoxContent.BorderThickness"];
				}
				catch
				{
				}
			}
		}

		#region DynamicActions

		public static void ShowAll()
		{
			StickyNotes.ForEach((s) =>
			{
				s.Visibility = Visibility.Visible;
			});
		}

		/// <summary>
		/// Hidden keeps each note's layout space; the notes stay registered and can be shown again
		/// with ShowAll.
		/// </summary>
		public static void HideAll()
		{
			StickyNotes.ForEach((s) =>
			{
				s.Visibility = Visibility.Hidden;
			});
		}

		/// <summary>
		/// Raises NoteRemoved before unregistering, so handlers still see the note in StickyNotes.
		/// A second call does nothing, because the Contains check fails.
		/// </summary>
		public void Destroy()
		{
			if (StickyNotes.Contains(this))
			{
				if (NoteRemoved != null)
				{
					NoteRemoved(this, new EventArgs());
				}
				StickyNotes.Remove(this);
			}
		}

		#endregion

		#region [event handler]

		private void borderHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.BeginMoveDrag();
			// Marking the press handled stops it from bubbling to ancestors that might start their
			// own interaction.
			e.Handled = true;
		}

		private void borderHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			this._isMoveDragging = false;
		}

		private void borderHeader_MouseEnter(object sender, MouseEventArgs e)
		{
			// Entering or leaving with the button released ends a drag whose button-up happened
			// elsewhere.
			if (e.LeftButton == MouseButtonState.Released)
			{
				this._isMoveDragging = false;
			}
		}

		private void borderHeader_MouseLeave(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Released)
			{
				this._isMoveDragging = false;
			}
		}

		private void ResizeButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.BeginResizeDrag();
			e.Handled = true;
		}

		private void ResizeButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Ends both kinds of drag, because a button-up over the resize button can follow
			// either one.
			this._isResizeDragging = false;
			this._isMoveDragging = false;
		}

		private void ResizeButton_MouseLeave(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Released)
			{
				this._isResizeDragging = false;
			}
		}

		private void ResizeButton_MouseEnter(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Released)
			{
				this._isResizeDragging = false;
			}
		}

		private void CloseButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// The note only raises CloseButtonClick and does not destroy or hide itself;
			// subscribers decide what closing means.
			if (CloseButtonClick != null)
			{
				CloseButtonClick(this, new EventArgs());
			}
		}

		private void textBoxContent_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.FireChangedEvent();
		}
		#endregion
	}
}
