/*
 * Panel that shows the current project name and an optional description. A null or empty
 * description leaves the description text as set in markup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Misaro.Core;

namespace Misaro.Documents
{
    public partial class ProjectInfoPanel2 : UserControl
    {
        public ProjectInfoPanel2(string description)
        {
            InitializeComponent();
            var pm = PlanManager.Instance;
            TextProject.Text = pm.ProjectName;
            if (!String.IsNullOrEmpty(description))
            {
                TextDescription.Text = description;
            }
        }
    }
}
