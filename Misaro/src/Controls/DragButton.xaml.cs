#region

using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Misaro.Tracing;

#endregion

namespace Misaro.Controls
{
    /// <summary>
    /// Interaktionslogik für DragButton.xaml
    /// </summary>
    public partial class DragButton : ICommandSource
    {
        #region ---Variablen---
        //------------------------ event - declarations
        public event EventHandler<EventArgs> Dragged;

        //------------------------ const - declarations

        //------------------------ member - declarations
        public static readonly DependencyProperty ImageSourceProperty;
        public static readonly DependencyProperty TitleProperty;
        public static readonly DependencyProperty SmallTitleProperty;
        public static readonly DependencyProperty ToleranceProperty;
        public static readonly DependencyProperty DragEnabledProperty;
        public static readonly DependencyProperty ShowArrowExpandProperty;
        public static readonly DependencyProperty ShowArrowDownProperty;
        public static readonly DependencyProperty ShowSmallTitleProperty;
        private bool _isDragging;
        public object TargetData;

        //------------------------ protected - declarations

        //------------------------ private - declarations
        private Point _dragStartPosition;

        //------------------------ static - declarations
        /// <summary>
        /// Klasse initialisieren
        /// </summary>
        static DragButton()
        {
            // Registered without metadata, so the type default of 0 applies until a constructor
            // sets it. There is no change callback; a new value is simply read on the next
            // MouseMove. Because the constructor sets a local value, a style setter cannot
            // override it.
            _ = ToleranceProperty = DependencyProperty.Register("Tolerance", typeof (double), typeof (DragButton));

            ImageSourceProperty =
                DependencyProperty.Register("ImageSource", typeof (string), typeof (DragButton),
                    new FrameworkPropertyMetadata("/Images/default", OnPropertyChanged));

            TitleProperty =
                DependencyProperty.Register("Title", typeof (string), typeof (DragButton),
                    new FrameworkPropertyMetadata("", OnPropertyChanged));

            SmallTitleProperty =
                DependencyProperty.Register("SmallTitle", typeof (string), typeof (DragButton),
                    new FrameworkPropertyMetadata("", OnPropertyChanged));

            DragEnabledProperty =
                DependencyProperty.Register("DragEnabled", typeof (bool), typeof (DragButton),
                    new FrameworkPropertyMetadata(true, OnPropertyChanged));

            ShowArrowExpandProperty =
                DependencyProperty.Register("ShowArrowExpand", typeof (bool), typeof (DragButton),
                    new FrameworkPropertyMetadata(false, OnPropertyChanged));

            ShowArrowDownProperty =
                DependencyProperty.Register("ShowArrowDown", typeof (bool), typeof (DragButton),
                    new FrameworkPropertyMetadata(false, OnPropertyChanged));

            ShowSmallTitleProperty =
                DependencyProperty.Register("ShowSmallTitle", typeof (bool), typeof (DragButton),
                    new FrameworkPropertyMetadata(true, OnPropertyChanged));

            CommandProperty =
                DependencyProperty.Register("Command", typeof (ICommand),
                    typeof (DragButton),
                    new PropertyMetadata(OnCommandChanged));

            CommandTargetProperty =
                DependencyProperty.Register("CommandTarget", typeof (IInputElement),
                    typeof (DragButton),
                    new PropertyMetadata());

            CommandParameterProperty =
                DependencyProperty.Register("CommandParameter", typeof (object),
                    typeof (DragButton),
                    new PropertyMetadata());
        }


        //------------------------ constructor
        /// <summary>
        /// DragButton initialisieren
        /// </summary>
        public DragButton() : this(20.0)
        {
        }


        /// <summary>
        /// DragButton initialisieren
        /// </summary>
        /// <param name="pixelTolerance">Pixelabstand, bevor das Dragging gestartet wird</param>
        public DragButton(double pixelTolerance)
        {
            //xaml initialisieren
            InitializeComponent();

            //die Toleranz, bevor das Dragging beginnt
            Tolerance = pixelTolerance;

            //die Draggingvariablen initialisieren
            _isDragging = false;
            _dragStartPosition = new Point(0, 0);
            // This equals the registered default, so no change callback runs. It does make a local
            // value, which style setters cannot override.
            DragEnabled = true;

            //wird ausgelöst, wenn der Button gedrückt wird
            MouseLeftButtonDown += DragButton_MouseLeftButtonDown;

            // wird ausgelöst, wenn der Button losgelassen wird (im Button)
            MouseLeftButtonUp += DragButton_MouseLeftButtonUp;

            //wird ausgelöst, wenn der Mauszeiger in den Button bewegt wird
            MouseEnter += DragButton_MouseEnter;

            MouseLeave += DragButton_MouseLeave;

            MouseMove += DragButton_MouseMove;
        }


        /// <summary>
        /// DragButton initialsieren
        /// </summary>
        /// <param name="imageSource"></param>
        public DragButton(string imageSource) : this() => ImageSource = imageSource;


        /// <summary>
        /// DragButton initialisieren
        /// </summary>
        /// <param name="pixelTolerance">Pixelabstand, bevor das Dragging gestartet wird</param>
        /// <param name="imageSource"></param>
        public DragButton(double pixelTolerance, string imageSource) : this(pixelTolerance) => ImageSource = imageSource;

        #endregion ---Variablen---

        #region ---Properties---
        //------------------------ public - properties
        /// <summary>
        /// Gibt an, ob gerade das dragging abläuft
        /// </summary>
        public bool IsDragging { get => _isDragging; }

        /// <summary>
        /// Flag um die Buttondarstellung auf Enabled zu setzen
        /// </summary>
        public bool ShowAsEnabled { get; set; }

        /// <summary>
        /// Toleranz für start des Draggings
        /// </summary>
        public double Tolerance
        {
            get => (double)GetValue(ToleranceProperty);
            set => SetValue(ToleranceProperty, value);
        }

        /// <summary>
        /// Bildpfad
        /// </summary>
        public string ImageSource
        {
            get => (string)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        /// <summary>
        /// Button-Titel
        /// </summary>
        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>
        /// Button-SmallTitle
        /// </summary>
        public string SmallTitle
        {
            get => (string)GetValue(SmallTitleProperty);
            set => SetValue(SmallTitleProperty, value);
        }

        /// <summary>
        /// Draggen erlaubt?
        /// </summary>
        public bool DragEnabled
        {
            get => (bool)GetValue(DragEnabledProperty);
            set => SetValue(DragEnabledProperty, value);
        }

        /// <summary>
        /// Pfeil zum aufklappen anzeigen?
        /// </summary>
        public bool ShowArrowExpand
        {
            get => (bool)GetValue(ShowArrowExpandProperty);
            set => SetValue(ShowArrowExpandProperty, value);
        }

        /// <summary>
        /// Pfeil nach unten anzeigen?
        /// </summary>
        public bool ShowArrowDown
        {
            get => (bool)GetValue(ShowArrowDownProperty);
            set => SetValue(ShowArrowDownProperty, value);
        }

        /// <summary>
        /// Small-Titel anzeigen?
        /// </summary>
        public bool ShowSmallTitle
        {
            get => (bool)GetValue(ShowSmallTitleProperty);
            set => SetValue(ShowSmallTitleProperty, value);
        }

        /// <summary>
        /// gibt an, ob der Button aktiv ist
        /// </summary>
        public bool Enabled
        {
            get => IsEnabled;
            set
            {
                IsEnabled = value;
                // Greying is done through Opacity here, so setting IsEnabled directly does not dim
                // the control.
                Opacity = value ? 1 : 0.5;
            }
        }

        #endregion ---Properties---

        #region ---Methoden---

        #region ---Private---

        /// <summary>
        /// Setzt den Titel
        /// </summary>
        private void SetTitle()
        {
            // A null or empty title leaves the text block unchanged.
            if (string.IsNullOrEmpty(Title))
            {
                return;
            }

            tplTextBlock.Text = Title;
            // Titles longer than 10 characters are drawn at font size 7 so they fit the button.
            if (Title.Length > 10)
            {
                tplTextBlock.FontSize = 7;
            }
        }

        /// <summary>
        /// Setzt den Small Titel
        /// </summary>
        private void SetSmallTitle()
        {
            tplTextBlockSmallTitle.Text = SmallTitle;
            SetSmallTitleVisibility();
        }

        /// <summary>
        /// Setzt den Hintergrund
        /// </summary>
        private void SetBackground()
        {
            // The grey shape appears only when dragging is disabled and ShowAsEnabled is false.
            // ShowAsEnabled has no callback, so a change to it shows only at the next DragEnabled
            // change.
            var bBackGroundUnavailable = !DragEnabled && !ShowAsEnabled;
            // Hidden rather than Collapsed keeps both rectangles in layout, so swapping them does
            // not resize the button.
            tplShapeDefault.Visibility = bBackGroundUnavailable ? Visibility.Hidden : Visibility.Visible;
            tplShapeDragDisabled.Visibility = bBackGroundUnavailable ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Setzt das Bild
        /// </summary>
        private void SetImage()
        {
            if (string.IsNullOrEmpty(ImageSource))
            {
                return;
            }

            Uri uriSource = null;
            if (ImageSource.StartsWith("/"))
            {
                uriSource = new Uri(string.Format("pack://application:,,,{0}", ImageSource), UriKind.Absolute);
            }
            else
            {
                // A file path must exist on disk, otherwise no image is loaded or shown.
                if (!File.Exists(ImageSource))
                {
                    return;
                }

                // The application base directory is removed from the path, so a file under it
                // resolves relative to the site of origin.
                uriSource = new Uri(string.Format("pack://siteoforigin:,,,/{0}", ImageSource.Replace(KlimaConfig.ApplicationBaseDir, "")),
                    UriKind.Absolute);
            }

            var image = new BitmapImage();
            try
            {
                // UriSource must be set between BeginInit and EndInit. EndInit performs the load.
                image.BeginInit();
                image.UriSource = uriSource;
                image.EndInit();
                tplImage.Source = image;
                tplImage.UpdateLayout();
            }
            catch (IOException ex)
            {
                // Only IOException is caught and traced. Other exceptions from the URI or the
                // decoder reach the caller.
                Tracer.AddMessage(ex.Message, TracingCategories.Debug);
            }

            tplImage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Setzt das ShowArrowExpand
        /// </summary>
        private void SetArrowExpand() => tplArrowExpand.Visibility = ShowArrowExpand ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Setzt das ShowArrowDown
        /// </summary>
        private void SetArrowDown() => tplArrowDown.Visibility = ShowArrowDown ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Setzt das ShowSmallTitle
        /// </summary>
        private void SetSmallTitleVisibility()
        {
            // The subtitle is visible only when the flag is set and there is text to show.
            tplTextBlockSmallTitle.Visibility = ShowSmallTitle && !string.IsNullOrEmpty(SmallTitle) ? Visibility.Visible : Visibility.Collapsed;
        }


        /// <summary>
        /// Align an Image To Text
        /// </summary>
        private void AlignContents()
        {
            if (string.IsNullOrEmpty(ImageSource))
            {
                // Without an image the text block is centred vertically.
                spText.VerticalAlignment = VerticalAlignment.Center;
                return;
            }

            // With an image, the content is centred only when there is no subtitle and no arrow.
            // Otherwise it keeps the top alignment from the XAML, leaving room below.
            if (string.IsNullOrEmpty(SmallTitle) && !ShowArrowDown && !ShowArrowExpand)
            {
                spText.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        #endregion

        #region ---Methoden ICommand---

        /// <summary>
        /// Binden des Commands
        /// </summary>
        /// <param name="oldCommand">das alte Command oder null</param>
        /// <param name="newCommand">das neue Command</param>
        private void HookUpCommand(ICommand oldCommand, ICommand newCommand)
        {
            // Remove the handler from the old command if it exists
            if (oldCommand != null)
                RemoveCommand(oldCommand, newCommand);

            // Enabled is evaluated against the new command right away. Without a command the
            // button is enabled.
            AddCommand(oldCommand, newCommand);
            if (newCommand == null)
                Enabled = true;
            else
                CanExecuteChanged(this, EventArgs.Empty);
        }


        /// <summary>
        /// Entfernt das von den alten Command hinterlegtes Handling für CanExecuteChanged, mit den Parametern
        /// </summary>
        /// <param name="oldCommand">alte Command</param>
        /// <param name="newCommand">neue Command</param>
        private void RemoveCommand(ICommand oldCommand, ICommand newCommand)
        {
            EventHandler handler = CanExecuteChanged;
            // Removal with a fresh delegate for the same method and instance matches the one added
            // earlier, because delegates compare by target and method.
            oldCommand.CanExecuteChanged -= handler;
        }

        /// <summary>
        /// Fügt den Parametern das CanExecuteChanged-Function hinzu
        /// </summary>
        /// <param name="oldCommand">das alte Command oder null</param>
        /// <param name="newCommand">neue Command</param>
        private void AddCommand(ICommand oldCommand, ICommand newCommand)
        {
            EventHandler handler = CanExecuteChanged;
            // The field holds a strong reference to the delegate. RoutedCommand forwards
            // CanExecuteChanged to CommandManager.RequerySuggested, which keeps its handlers only
            // weakly, so without this field the handler could be collected and stop firing.
            canExecuteChangedHandler = handler;
            if (newCommand != null)
                newCommand.CanExecuteChanged += canExecuteChangedHandler;
        }


        /// <summary>
        /// wird für CanExecuteChanged-Event genutzt
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">argumente</param>
        private void CanExecuteChanged(object sender, EventArgs e)
        {
            // With no command bound, Enabled keeps its current value.
            if (Command != null)
            {
                if (Command is RoutedCommand command)
                {
                    // A RoutedCommand is queried against CommandTarget. When that is null, WPF
                    // routes from the element with keyboard focus.
                    Enabled = command.CanExecute(CommandParameter, CommandTarget);
                }
                else
                {
                    Enabled = Command.CanExecute(CommandParameter);
                }
            }
        }
        #endregion //---Methoden ICommand---

        #region ---Methoden Events---

        /// <summary>
        /// Wird für die Änderung von Properties ausgelöst
        /// </summary>
        /// <param name="d">abhängiges Objekt</param>
        /// <param name="e">Event Parameter</param>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This dispatches on the registered name strings, so renaming a registration needs the
            // matching change here. Tolerance and the command properties use other callbacks or
            // none and never arrive here.
            if (e.Property.Name == "ImageSource")
            {
                ((DragButton)d).SetImage();
            }
            else if (e.Property.Name == "Title")
            {
                ((DragButton)d).SetTitle();
            }
            else if (e.Property.Name == "SmallTitle")
            {
                ((DragButton)d).SetSmallTitle();
            }
            else if (e.Property.Name == "DragEnabled")
            {
                ((DragButton)d).SetBackground();
            }
            else if (e.Property.Name == "ShowArrowExpand")
            {
                ((DragButton)d).SetArrowExpand();
            }
            else if (e.Property.Name == "ShowArrowDown")
            {
                ((DragButton)d).SetArrowDown();
            }
            else if (e.Property.Name == "ShowSmallTitle")
            {
                ((DragButton)d).SetSmallTitleVisibility();
            }
        }


        /// <summary>
        /// Wird für die Änderung von dem Command ausgelöst
        /// </summary>
        /// <param name="d">abhängiges Objekt</param>
        /// <param name="e">Event Parameter</param>
        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((DragButton)d).HookUpCommand((ICommand)e.OldValue, (ICommand)e.NewValue);


        /// <summary>
        /// Auslösung des Events "OnDragged" wenn das Dragging beendet wird.
        /// </summary>
        private void OnDragged()
        {
            // The flag is cleared before the event is raised. A MouseLeave or MouseMove that
            // arrives while handlers run therefore cannot raise Dragged a second time, so it fires
            // at most once per press.
            _isDragging = false;
            Dragged?.Invoke(this, new EventArgs());
            // Null lets the cursor fall back to the inherited one for the rest of the press.
            Cursor = null;
        }


        /// <summary>
        /// wird ausgelöst, wenn der Maus-Cursor auf den DragButton kommt
        /// </summary>
        /// <param name="sender">auslösendes Objekt</param>
        /// <param name="e">Argumente</param>
        private void DragButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (DragEnabled)
            {
                // The move cursor is shown only when entering with the button released. Entering
                // with it pressed leaves the inherited cursor.
                Cursor = Mouse.LeftButton == MouseButtonState.Pressed ? null : Cursors.SizeAll;
            }
        }


        /// <summary>
        /// wird ausgelöst, wenn der Maus-Cursor den DragButton verlässt
        /// </summary>
        /// <param name="sender">auslösendes Objekt</param>
        /// <param name="e">Argumente</param>
        private void DragButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (IsDragging)
            {
                // Leaving the control while the press is being tracked counts as a drag, even
                // below Tolerance.
                OnDragged();
            }
        }


        /// <summary>
        /// wird ausgelöst, wenn die Maustaste im Drag-Button wieder freigegeben wird
        /// </summary>
        /// <param name="sender">auslösendes Objekt</param>
        /// <param name="e">Argumente</param>
        private void DragButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DragEnabled)
            {
                // Releasing within Tolerance ends the tracking without raising Dragged.
                _isDragging = false;
                Cursor = Cursors.SizeAll;
            }
        }


        /// <summary>
        /// Checks if a drag and drop is in progress
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">event data</param>
        private void DragButton_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsDragging)
            {
                Point pos = e.GetPosition(this);

                if (Math.Abs(pos.X - _dragStartPosition.X) > Tolerance ||
                    Math.Abs(pos.Y - _dragStartPosition.Y) > Tolerance)
                {
                    // Movement on either axis must be strictly greater than Tolerance. With
                    // tolerance 20 and a start at (10,10), a move to (31,12) fires, but (30,30)
                    // does not, because 20 is not greater than 20. A tolerance of 0 fires on any
                    // movement, and a negative one fires on the first move.
                    OnDragged();
                }
            }
        }


        /// <summary>
        /// wird ausgelöst, wenn die Maustaste im Drag-Button gedrückt wurde
        /// </summary>
        /// <param name="sender">auslösendes Objekt</param>
        /// <param name="e">Argumente</param>
        private void DragButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DragEnabled)
            {
                //the start position of the drag event
                _dragStartPosition = e.GetPosition(this);
                // Tracking starts only when dragging is enabled, so a disabled button never raises
                // Dragged.
                _isDragging = true;
            }
        }
        #endregion ---Methoden Events---

        #region ---Methoden---

        /// <summary>
        /// TemplateApplied-Event für die Initialisierung
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Property callbacks run only when a value changes, never for defaults. This applies
            // the initial text and image. Arrows and background are not set here, so they rely on
            // the XAML visibilities matching the defaults: arrows collapsed, default shape
            // visible.
            base.OnApplyTemplate();

            SetTitle();
            SetSmallTitle();
            SetImage();

            AlignContents();
        }

        #endregion //---Methoden---

        #endregion ---Methoden---

        #region ---Command---

        //------------------------ public - properties

        #region ---Command---

        public static readonly DependencyProperty CommandProperty;
        public static readonly DependencyProperty CommandTargetProperty;
        public static readonly DependencyProperty CommandParameterProperty;

        #region Global events and delegate
        private EventHandler canExecuteChangedHandler;
        #endregion

        #region ICommand & IInputElement implementation
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public IInputElement CommandTarget
        {
            get => (IInputElement)GetValue(CommandTargetProperty);
            set => SetValue(CommandTargetProperty, value);
        }
        #endregion ICommand & IInputElement implementation
        #endregion //---Command---

        #endregion ---Command---
    }
}
