/*
 * Writes a copy of the current plan into a backup folder at a fixed interval while the plan has
 * unsaved changes, and lists or deletes the files found there. Init must run first: it sets the
 * folder, creates the loader, starts a dispatcher timer and subscribes to plan-change
 * notifications, which set a shared flag. Each timer tick consumes that flag, creates the folder
 * if needed and saves one timestamped file. Cleanup undoes the subscription, stops the timer and,
 * if the setting asks for it, empties the folder. BackupFileItem wraps one file for display and
 * builds its label from the creation time and the name prefix that the tick wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Misaro.Controls;
using Misaro.Core;
using Misaro.Properties;
using Misaro.Utils;
using BelmeVan.Forms;

namespace Misaro.IO
{
    public static class BackupManager
    {
        /// <summary>
        /// Created once in Init and reused by every tick to write the plan.
        /// </summary>
        private static PlanLoader _planLoader;
        /// <summary>
        /// Null until Init runs; the listing, delete and tick code treat null as having no backup
        /// folder.
        /// </summary>
        private static DirectoryInfo _path;

        private static DispatcherTimer _timer;
        /// <summary>
        /// OnPlanChanged sets this from the plan's changed state, and each tick that sees it set
        /// clears it, so at most one backup is written per interval however many changes arrive.
        /// </summary>
        private static bool _planChanged;

        public static void Init()
        {
            _path = new DirectoryInfo(EnvironmentPaths.BackupFolder);

            _planLoader = new PlanLoader();

            // BackupInterval is read as minutes and converted to seconds, so a setting of 5 gives
            // a 300-second interval. The setting is read only here, so a new value takes effect at
            // the next Init.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds((Settings.Default.BackupInterval) * 60) };
            _timer.Tick += OnTimer;
            _timer.Start();

            PlanManager.Instance.PlanChanged += OnPlanChanged;
        }

        public static IEnumerable<BackupFileItem> GetBackupFiles()
        {
            // The folder is listed when this is called. The newest-first sort and the wrapping run
            // later, when the result is enumerated.
            if (_path == null || !_path.Exists)
            {
                return Enumerable.Empty<BackupFileItem>();
            }
            return _path.GetFiles().OrderByDescending(f => f.CreationTime).Select(f => new BackupFileItem(f));
        }

        public static void DeleteBackupFiles()
        {
            if (_path == null || !_path.Exists)
            {
                return;
            }

            // Every file in the folder is deleted, not only files with the backup extension. A
            // file that cannot be deleted throws and stops the loop.
            foreach (FileInfo backup in _path.GetFiles())
            {
                backup.Delete();
            }
        }

        private static void CleanupTimer()
        {
            if (_timer == null)
            {
                return;
            }

            _timer.Stop();
            // Unhooking the handler and nulling the field make any later call return early at the
            // null check.
            _timer.Tick -= OnTimer;
            _timer = null;
        }

        public static void Cleanup()
        {
            PlanManager.Instance.PlanChanged -= OnPlanChanged;

            CleanupTimer();

            // Backups are deleted at shutdown only when this setting is on; otherwise they stay
            // for the restore dialog on the next run.
            if (Settings.Default.AutoDeleteBackups)
            {
                DeleteBackupFiles();
            }
        }

        private static void OnTimer(object sender, EventArgs e)
        {
            if (!_planChanged)
            {
                return;
            }

            // The flag is cleared before anything is written, so a failed save is not retried
            // until another change marks the plan again.
            _planChanged = false;

            if (_path == null)
            {
                return;
            }

            if (!_path.Exists)
            {
                try
                {
                    _path.Create();
                }
                catch
                {
                    // If the folder cannot be created, backups stop for the rest of the session:
                    // the timer is torn down and the user sees a message with the temp path
                    // appended.
                    CleanupTimer();

                    MsgBox.ShowError(Resources.Error_CannotCreateBackupPath + Environment.NewLine + Path.GetTempPath(), Resources.Translation_Error);
                    return;
                }
            }

            DateTime ticks = DateTime.Now;

            // Underscores are removed from the project name so that the underscore before the file
            // time is the first one in the name, which is the one DisplayName splits on.
            string cleanedFilename = FileHelper.MakeValidFilename(PlanManager.Instance.ProjectName, '0').Replace("_", "");
            // The folder string is used directly as the prefix and relies on the trailing
            // separator that BackupFolder adds. ToFileTime gives a value that grows with the
            // clock, so each tick writes a new file.
            string filename = string.Format(@"{0}{1}_{2}{3}",
                _path,
                cleanedFilename,
                ticks.ToFileTime(),
                Settings.Default.DefaultMisaroBackupFileExtension);

            try
            {
                _planLoader.SavePlanFile(filename);
            }
            catch (Exception ex)
            {
                // A write failure is reported through the notifier with the file name and the
                // exception type, and the timer keeps running.
                Notifier.ShowMessage("Could not create backup!",
                    string.Format("Unable to write the backup file:{0}{1}{0}{2}", Environment.NewLine, filename, ex.GetType()),
                    Tracing.TracingCategories.Warning);
            }
        }

        private static void OnPlanChanged(object sender, EventArgs e)
        {
            // The flag copies IsChangedPlan instead of being set to true, so a notification that
            // reports an unchanged plan cancels a pending backup.
            _planChanged = PlanManager.Instance.IsChangedPlan;
        }
    }

    public class BackupFileItem
    {
        public FileInfo Info { get; private set; }

        public BackupFileItem(FileInfo fileInfo)
        {
            Info = fileInfo;
        }

        public string DisplayName
        {
            get
            {
                if (Info == null)
                {
                    return "";
                }

                // For a name written by the timer tick, the part before the first underscore is
                // the cleaned project name, so a file named "Office_123.bak" is shown as "Office".
                string[] split = Info.Name.Split('_');
                if (split.Length > 0)
                {
                    return string.Format("{0}  -  {1}", Info.CreationTime, split[0]);
                }
                
                return "";
            }
        }
    }
}
