/*
 * A console-style window that builds a FlowDocument one block at a time. Each Write method appends
 * one paragraph with its own styling, AddLine appends a gray rule, and ClearAll empties the
 * document. A save button is shown only when save options reach the constructor; saving writes
 * ExportText if it is set, otherwise the plain text of the whole document. AdditionalButtons holds
 * caption and command pairs, and replacing the collection is reported through PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Misaro.Annotations;

namespace Misaro.Dialogs
{
    public partial class InfoConsoleDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for AdditionalButtons. Replacing the collection raises PropertyChanged;
        /// adding items relies on the collection's own notifications.
        /// </summary>
        private ObservableCollection<Tuple<string, ICommand>> _additionalButtons;

        public  InfoConsoleDialog ()
                : this (null)
        {}

        public  InfoConsoleDialog (InfoDialogSaveOptions saveOptions)
        {
            InitializeComponent();
            var doc = new FlowDocument();
            textBlockConsole.Document = doc;

            if (saveOptions == null)
            {
                buttonSave.Visibility = Visibility.Collapsed;
            }
            else
            {
                SaveOptions = saveOptions;
            }

            // Starts empty rather than null, so callers can add buttons right away.
            AdditionalButtons = new ObservableCollection<Tuple<string, ICommand>>();
        }

        /// <summary>
        /// Set only in the constructor; it is null whenever the dialog was made without save
        /// options.
        /// </summary>
        public InfoDialogSaveOptions SaveOptions { get; private set; }

        /// <summary>
        /// When this is neither null nor empty, it is written to the file instead of the document's
        /// contents.
        /// </summary>
        public string ExportText { get; set; }

        public ObservableCollection<Tuple<string, ICommand>> AdditionalButtons
        {
            get { return _additionalButtons; }
            set
            {
                _additionalButtons = value;
                OnPropertyChanged();
            }
        }

        public void WriteLine (string str)
        {
            // Each call adds one separate paragraph with default formatting.
            textBlockConsole.Document.Blocks.Add (new Paragraph (new Run (str)));
        }

        public void WriteError (string str)
        {
            // Errors, warnings and green lines differ only in the paragraph's foreground brush.
            var para = new Paragraph (new Run (str))
            {
                Foreground = Brushes.Red
            };

            textBlockConsole.Document.Blocks.Add (para);
        }

        public void WriteWarning (string str)
        {
            var para = new Paragraph (new Run (str))
            {
                Foreground = Brushes.Maroon
            };

            textBlockConsole.Document.Blocks.Add (para);
        }

        public void WriteGreen (string str)
        {
            var para = new Paragraph (new Run (str))
            {
                Foreground = Brushes.Green
            };

            textBlockConsole.Document.Blocks.Add (para);
        }

        public void WriteSubHeadline (string str)
        {
            var run = new Run (str);
            // Bold wraps the run inline, so only the text is bold and the paragraph keeps its
            // default formatting.
            textBlockConsole.Document.Blocks.Add (new Paragraph (new Bold (run)));
        }

        public void WriteHeadline (string str)
        {
            var run = new Run (str)
            {
                FontSize = 13
            };

            var para = new Paragraph (run)
            {
                Background = Brushes.LightSteelBlue,
                Foreground = Brushes.White,
                Margin = new Thickness (0, 30, 0, 5),
                Padding = new Thickness (5)
            };

            textBlockConsole.Document.Blocks.Add (para);
        }

        public void AddLine ()
        {
            var line = new Rectangle()
            {
                Fill = Brushes.Gray,
                Height = 1,
                SnapsToDevicePixels = true,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            textBlockConsole.Document.Blocks.Add (new BlockUIContainer (line));
            // LastBlock is the container just added, so the rule gets 30 units of space above it
            // and 20 below.
            textBlockConsole.Document.Blocks.LastBlock.Margin = new Thickness (0, 30, 0, 20);
        }

        public void ClearAll ()
        {
            // Removes every block, rules included; ExportText and the buttons are left as they
            // are.
            textBlockConsole.Document.Blocks.Clear();
        }

        private void Close_Executed (object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        private void OnSaveClick (object sender, RoutedEventArgs e)
        {
            if (SaveOptions == null)
            {
                return;
            }

            var dialog = new SaveFileDialog();
            dialog.FileName = SaveOptions.DefaultFilename;

            // Xml gets the .xml filter; every other format falls back to the text filter.
            switch (SaveOptions.ContentFormat)
            {
                case  InfoDialogSaveOptions.InfoDialogContentFormat.Xml:
                    dialog.DefaultExt = ".xml";
                    dialog.Filter = "Xml (.xml)|*.xml";
                    break;
                default:
                    dialog.DefaultExt = ".text";
                    dialog.Filter = "Text (.txt)|*.txt";
                    break;
            }

            bool? result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, and only an explicit true leads to a write.
            if (result == true)
            {
                string filename = dialog.FileName;

                if (!string.IsNullOrEmpty(ExportText))
                {
                    // If export text is defined use it instead
                    File.WriteAllText(filename, ExportText);
                }
                else
                {
                    // Save text to file
                    using (var fileStream = new FileStream(filename, FileMode.Create))
                    {
                        // FileMode.Create overwrites an existing file. The whole document is
                        // selected so the selection can be saved as plain text, which drops colors
                        // and headline styling.
                        textBlockConsole.SelectAll();
                        textBlockConsole.Selection.Save(fileStream, DataFormats.Text);
                        textBlockConsole.Selection.ClearAllProperties();
                    }
                }   
            }
        }

        #region Implementation of INotifyPropertyChanged

        /// <summary>INotifyPropertyChanged.PropertyChanged event.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises property changed notifications.</summary>
        /// <param name="propertyName">Specifies the property optionally.</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName supplies the caller's name, so the AdditionalButtons setter reports
            // "AdditionalButtons". The null-conditional skips raising the event when nothing is
            // subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
