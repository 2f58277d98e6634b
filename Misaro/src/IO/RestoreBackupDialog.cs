/*
 * A window that lists the backup files found when it opens and lets the user restore one of them
 * or delete all of them. Both actions are relay commands, created on first use, whose can-execute
 * tests read the current selection and the list. Double-clicking the list runs the restore handler
 * directly. A restore first asks the main window to deal with unsaved work, then loads the chosen
 * file through a new PlanLoader.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Misaro.Core;
using Misaro.Properties;
using BelmeVan.Forms;

namespace Misaro.IO
{
    public partial class RestoreBackupDialog : Window
    {
        private ICommand _restoreCommand;
        private ICommand _deleteBackupsCommand;

        public ObservableCollection<BackupFileItem> Items { get; set; }

        public BackupFileItem SelectedItem { get; set; }

        public ICommand RestoreCommand
        {
            // Enabled only while a row is selected.
            get { return _restoreCommand ?? (_restoreCommand = new RelayCommand(OnRestoreRequested, o => SelectedItem != null)); }
        }

        public ICommand DeleteBackupsCommand
        {
            // Enabled only while the list has at least one entry.
            get { return _deleteBackupsCommand ?? (_deleteBackupsCommand = new RelayCommand(OnDeleteBackupsRequested, o => Items.Any())); }
        }

        public RestoreBackupDialog()
        {
            // Snapshot of the backup folder at the time the dialog opens.
            // Assigned before InitializeComponent: Items raises no PropertyChanged.
            Items = new ObservableCollection<BackupFileItem>(BackupManager.GetBackupFiles());
            InitializeComponent();
        }

        private void OnRestoreRequested(object obj)
        {
            BackupFileItem item = SelectedItem;
            if (item != null)
            {
                // Compared with true, so both a false and a null answer cancel the restore and
                // leave the dialog open.
                if (WindowMain.AskForSaveAndNextAction() == true)
                {
                    try
                    {
                        var file = item.Info;
                        // Refresh re-reads the file's state, because the file may have been
                        // removed after the list was filled.
                        file.Refresh();
                        if (file.Exists)
                        {
                            new PlanLoader().LoadPlan(file.FullName, true);
                        }
                        else
                        {
                            MsgBox.ShowError(string.Format("Could not load the requested backup!{0}The backup could not be found.", System.Environment.NewLine),
                                Misaro.Properties.Resources.Translation_Error);
                            // A missing file returns before Close, so the dialog stays open. A
                            // load exception, by contrast, falls through to Close after its
                            // message.
                            return;
                        }
                    }
                    catch (System.Exception)
                    {
                        MsgBox.ShowError("Could not load the requested backup!", Misaro.Properties.Resources.Translation_Error);
                    }
                    Close();
                }
            }
        }

        private void OnDeleteBackupsRequested(object obj)
        {
            if (MsgBox.ShowQuestion(Misaro.Properties.Resources.Question_DeleteBackups, Misaro.Properties.Resources.Translation_delete) == MsgBoxResult.Yes)
            {
                BackupManager.DeleteBackupFiles();

                // The list is rebuilt from the folder after the delete, so it shows exactly what
                // is left on disk.
                Items.Clear();
                foreach (BackupFileItem item in BackupManager.GetBackupFiles())
                {
                    Items.Add(item);
                }
            }
        }

        private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // This skips the command's can-execute check; the null test on SelectedItem in the
            // handler covers a double-click with nothing selected.
            OnRestoreRequested(null);
        }
    }
}
