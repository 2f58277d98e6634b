/*
 * Lets the user edit application settings in a dialog. The constructor copies Settings.Default
 * into an EditableUserSettings object that becomes gridData's DataContext, and it fills the
 * unbound UI-culture combo box by hand. Apply writes the edited values back, checking or capping
 * some of them, then saves and closes. The close command closes without writing anything. The
 * design tool culture's first entry means automatic and is stored as the invariant culture, so
 * loading and saving map index 0 and the invariant culture onto each other.
 */
using Misaro.Core;
using Misaro.Properties;
using Misaro.Utils;
using BelmeVan.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;


namespace Misaro.Dialogs
{
    public partial class ApplicationPropertiesDialog
    {
        #region Constructor

        /// <summary>
        /// Order matters: gridData and comboBoxProjectName must exist, via InitializeComponent,
        /// before they are filled.
        /// </summary>
        public ApplicationPropertiesDialog()
        {
            this.InitializeComponent();
            CreateDataContext();
            InitNotBindingProperties();
        }

        private void CreateDataContext()
        {
            Settings sett = Settings.Default;
            EditableUserSettings de = new EditableUserSettings
            {
                AutoPipeLength = sett.AutoPipeLength,
                BgImageMaxWidth = sett.BgImageMaxWidth,
                BgImageMaxHeight = sett.BgImageMaxHeight,
                BackupInterval = sett.BackupInterval,
                AutoDeleteBackups = sett.AutoDeleteBackups,
            };
            // ApplyAndSaveSettings stores the automatic choice as the invariant culture, so that
            // value maps back to the first entry.
            if (sett.DesignToolCulture.Equals(CultureInfo.InvariantCulture))
            {
                de.DesignToolCulture.SelectedIndex = 0;
            }
            else
            {
                de.DesignToolCulture.FirstOrDefault((dynamic i) => i.Culture.Equals(sett.DesignToolCulture));
                // LastOrDefault prefers the explicit entries over the automatic one, whose Culture
                // is the current culture. With de-DE saved while the current culture is de-DE,
                // entries 0 and 1 both match, and entry 1 is selected.
                de.DesignToolCulture.SelectedItem = de.DesignToolCulture.LastOrDefault((dynamic i) => i.Culture.Equals(sett.DesignToolCulture));
            }
            gridData.DataContext = de;
        }

        private void InitNotBindingProperties()
        {
            List<CultureInfo> ciList = ResourceHelper.GetLocalizedCultures().ToList();
            // Cultures are compared by Name, so de-DE and the installed UI culture are added only
            // when the localized list lacks them.
            AddSpecialCultureToList(new CultureInfo("de-DE"), ciList);
            AddSpecialCultureToList(CultureInfo.InstalledUICulture, ciList);
            comboBoxProjectName.ItemsSource = ciList;
            comboBoxProjectName.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));

            // Wenn gemerkte Culture neutral ist, auf echte zeigen
            comboBoxProjectName.SelectedValue = (Settings.Default.UserCulture.Name == CultureInfo.InvariantCulture.Name ? CultureInfo.CurrentUICulture : Settings.Default.UserCulture);
        }

        /// <summary>
        /// Adds ci unless an entry with the same Name exists, so a different instance of an already
        /// listed culture is not added twice.
        /// </summary>
        private void AddSpecialCultureToList(CultureInfo ci, List<CultureInfo> cis)
        {
            if (cis.Count(c => c.Name == ci.Name) == 0)
            {
                cis.Add(ci);
            }
        }

        #endregion
        #region Operations

        private void ApplyAndSaveSettings()
        {
            Settings sett = Settings.Default;
            bool cultureChanged = false;

            // Culture speichern
            CultureInfo selCi = comboBoxProjectName.SelectedValue as CultureInfo;
            // A null selection leaves the stored culture alone. Only a real change sets
            // cultureChanged, which triggers the restart note after saving.
            if (selCi != null && !object.Equals(sett.UserCulture, selCi))
            {
                sett.UserCulture = selCi;
                cultureChanged = true;
            }

            // Rest
            EditableUserSettings de = gridData.DataContext as EditableUserSettings;
            if (de != null)
            {
                // The setting is written only when the edited value differs from
                // PlanManager.Instance.AutoPipeLength. If they agree, the stored value stays as it
                // was.
                if (de.AutoPipeLength != PlanManager.Instance.AutoPipeLength)
                {
                    sett.AutoPipeLength = de.AutoPipeLength;
                }
                // Sizes are capped at 10000 with no lower bound: 25000 is saved as 10000, and 800
                // as 800.
                sett.BgImageMaxWidth = Math.Min(de.BgImageMaxWidth, 10000);
                sett.BgImageMaxHeight = Math.Min(de.BgImageMaxHeight, 10000);

                int bl = de.BackupInterval;
                // Only 1 to 60 is accepted. An entered 0 or 61 silently leaves the stored interval
                // unchanged.
                if (bl > 0 && bl < 60 + 1)
                {
                    sett.BackupInterval = bl;
                }
                sett.AutoDeleteBackups = de.AutoDeleteBackups;

                // An index of 0 or below, meaning the automatic entry or no selection, is stored
                // as the invariant culture rather than entry 0's Culture value.
                if (de.DesignToolCulture.SelectedIndex > 0)
                {
                    sett.DesignToolCulture = ((dynamic)de.DesignToolCulture.SelectedItem).Culture;
                }
                else
                {
                    sett.DesignToolCulture = CultureInfo.InvariantCulture;
                }
            }

            // Speichern
            sett.Save();

            // Auf Neustart hinweisen
            if (cultureChanged)
            {
                BelmeVan.Forms.MsgBox.ShowInfo(Properties.Resources.Note_RestartApplicationToApplyChangedSettings);
            }
        }

        #endregion
        #region Events

        /// <summary>
        /// Saving happens before closing. The close command path skips it and discards the edits.
        /// </summary>
        private void ButtonApplyClick(object sender, RoutedEventArgs e)
        {
            ApplyAndSaveSettings();
            this.Close();
        }


        private void CloseExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        #endregion
    }


    internal class EditableUserSettings
    {
        public int BgImageMaxWidth { get; set; }
        public int BgImageMaxHeight { get; set; }
        public bool AutoPipeLength { get; set; }
        public int BackupInterval { get; set; }
        public bool AutoDeleteBackups { get; set; }
        public SelectableCollection<object> DesignToolCulture { get; private set; }  // Achtung: Item1 ist "Automatic"


        /// <summary>
        /// Builds the fixed design-tool choices as ExpandoObjects with DisplayName and Culture,
        /// which are read through dynamic elsewhere. The automatic entry must stay first, because
        /// loading and saving both treat index 0 as automatic.
        /// </summary>
        public EditableUserSettings()
        {
            this.DesignToolCulture = new SelectableCollection<object>();
            dynamic x = new System.Dynamic.ExpandoObject();

            x.DisplayName = Resources.Translation_Automatically;
            x.Culture = CultureInfo.CurrentCulture;
            DesignToolCulture.Add(x);

            x = new System.Dynamic.ExpandoObject();
            x.DisplayName =  CultureInfo.GetCultureInfo("de-DE").DisplayName;
            x.Culture = CultureInfo.GetCultureInfo("de-DE");
            DesignToolCulture.Add(x);

            x = new System.Dynamic.ExpandoObject();
            x.DisplayName = CultureInfo.GetCultureInfo("en-US").DisplayName;
            x.Culture = CultureInfo.GetCultureInfo("en-US");
            DesignToolCulture.Add(x);

        }
    }
}
