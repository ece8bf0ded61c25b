/*
 * Shows an about window with the executing assembly's version, closes on any key press or mouse
 * click, and opens the link label's text through Process.Start.
 */
using System.Diagnostics;
using System.Windows;

namespace Volt.Views
{
  /// <summary>
  /// AboutDialog.xaml の相互作用ロジック
  /// </summary>
  public partial class AboutDialog : Window
  {
    public AboutDialog()
    {
      InitializeComponent();

      versionLabel.Content = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

      PreviewKeyDown += (s, e) => { Close(); };
      MouseDown += (s, e) => { Close(); };
      urlLabel.PreviewMouseLeftButtonDown += (s, e) =>
      {
        Process.Start(urlLabel.Content.ToString());
        // Marking the click handled stops the window's MouseDown handler from closing the dialog
        // on the same click.
        e.Handled = true;
      };
    }

    public bool? ShowDialog(Window owner)
    {
      Owner = owner;
      Icon = owner.Icon;

      return base.ShowDialog();
    }
  }
}
