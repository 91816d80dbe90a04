/*
 * Shows an about dialog over its owner window, giving the running version to three parts.
 */
using System.Windows;

namespace RigCheck;

internal partial class AboutWindow : Window
{
    public AboutWindow(Window owner)
    {
        InitializeComponent();
        Owner = owner;
        VersionText.Text = "Version " + UpdateChecker.CurrentVersion.ToString(3);
    }
}
