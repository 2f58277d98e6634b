/*
 * Collects the settings for a CSV and/or RTF export: two target paths, format checkboxes, a
 * standard-versus-alternative mode and optional extras. These are bindable properties that raise
 * change notification, because the window is its own DataContext. The constructor wires the
 * commands, sets defaults and proposes file names next to the current plan file. The pick commands
 * replace a path only when the save dialog is confirmed, and Save closes with DialogResult true.
 * After that, GetCsvOptions folds the checked extras and the mode into one ExportOptions flag
 * value.
 */
using Misaro.Core;
using Misaro.Documents;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace Misaro.Dialogs
{
	/// <summary>
	/// Interaction logic for ExportDialog.xaml
	/// </summary>
	public partial class ExportDialog : INotifyPropertyChanged
	{
		string _fileName;
		string _rftFileName;
		bool? _standardExport;
		bool? _isCsvChecked;
		bool? _isRtfChecked;

		public ExportDialog()
		{
			InitializeComponent();
			// These command properties raise no change notification, so they have to exist before
			// DataContext is assigned at the end of the constructor.
			PickFileCommand = new RelayCommand(o => { PickFile(); });
			PickRtfFileCommand = new RelayCommand(o => { PickRtfFile(); });
			ExploreToPathCommand = new RelayCommand(o => { ExploreToPath("CSV"); });
			ExploreToRtfPathCommand = new RelayCommand(o => { ExploreToPath("RTF"); });
			SaveCommand = new RelayCommand(o => { Save(); });
			IsCsvChecked = true;
			IsRtfChecked = false;
			Options = new List<ExportDialogOptionItem>
			{
				new ExportDialogOptionItem(false, ExportOptions.Indents, "Geräte einrücken"),
				new ExportDialogOptionItem(false, ExportOptions.Notes, "Zusatzinformationen"),
			};
			StandardExport = true;
			// The default folder is the current plan file's folder, or the user's Personal
			// (Documents) folder when no plan file name is known.
			string dir;
			var currentFile = PlanManager.Instance.CurrentFileName;
			if (currentFile!=null && !string.IsNullOrEmpty(currentFile))
			{
				dir = Path.GetDirectoryName(currentFile);
			}
			else
			{
				dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}

			// Proposed names combine the folder, the project name and a yyyyMMdd_HHmmss timestamp,
			// so defaults from exports in different seconds differ.
			FileName = $"{dir}\\{PlanManager.Instance.ProjectName}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
			RtfFileName = $"{dir}\\{PlanManager.Instance.ProjectName}_{DateTime.Now:yyyyMMdd_HHmmss}.rtf";
			DataContext = this;
		}

		public ICommand PickFileCommand { get; }
		public ICommand PickRtfFileCommand { get; }
		public ICommand ExploreToPathCommand { get; }
		public ICommand ExploreToRtfPathCommand { get; }
		public ICommand SaveCommand { get; }

		public string FileName
		{
			get => _fileName;
			set
			{
				_fileName = value;
				OnPropertyChanged();
			}
		}

		public string RtfFileName
		{
			get => _rftFileName;
			set
			{
				_rftFileName = value;
				OnPropertyChanged();
			}
		}

		public List<ExportDialogOptionItem> Options { get; }

		public bool? StandardExport
		{
			get => _standardExport;
			set
			{
				_standardExport = value;
				OnPropertyChanged();
			}
		}

		public bool? IsCsvChecked
		{
			get => _isCsvChecked;
			set
			{
				_isCsvChecked = value;
				OnPropertyChanged();
			}
		}

		public bool? IsRtfChecked
		{
			get => _isRtfChecked;
			set
			{
				_isRtfChecked = value;
				OnPropertyChanged();
			}
		}

		void PickFile()
		{
			var dialog = new SaveFileDialog
			{
				FileName = FileName,
				DefaultExt = CsvDocument.DefaultFileExtension,
				Filter = $"CSV ({CsvDocument.DefaultFileExtension})|*{CsvDocument.DefaultFileExtension}"
			};
			var result = dialog.ShowDialog();
			if (result == true)
			{
				FileName = dialog.FileName;
			}
		}

		void PickRtfFile()
		{
			var dialog = new SaveFileDialog
			{
				FileName = RtfFileName,
				DefaultExt = ".rtf",
				Filter = $"RTF ({".rtf"})|*{".rtf"}"
			};
			var result = dialog.ShowDialog();
			if (result == true)
			{
				RtfFileName = dialog.FileName;
			}
		}

		void ExploreToPath(string fileType)
		{
			// Opens the folder that holds the chosen CSV or RTF path in the shell, and does
			// nothing when the path has no directory part.
			var dir = Path.GetDirectoryName(fileType == "RTF" ? RtfFileName : FileName);
			if (!string.IsNullOrEmpty(dir))
			{
				Process.Start(dir);
			}
		}

		void Save()
		{
			// Setting DialogResult before closing makes ShowDialog return true, which tells Save
			// apart from closing through the close command.
			DialogResult = true;
			Close();
		}

		public ExportOptions GetCsvOptions()
		{
			var options = ExportOptions.None;
			foreach (var option in Options.Where(o => o.IsSelected))
			{
				options |= option.Option;
			}
			// Exactly one of Categories or Crm is always added: Categories only when
			// StandardExport is true, and Crm when it is false or null. For example, with Indents
			// checked and StandardExport true the result is Indents | Categories.
			options |= StandardExport==true ? ExportOptions.Categories : ExportOptions.Crm;
			return options;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}
	}
}
