/*
 * Shows license file text in a window, with an italic placeholder when the text is null or empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TelveLix.LicenseServer.AddLicense
{
  /// <summary>
  /// Interaction logic for LicenseFileContentsDialog.xaml
  /// </summary>
  public partial class LicenseFileContentsDialog : Window
  {
    public LicenseFileContentsDialog()
    {
      InitializeComponent();
    }

    public string LicenseFileContents
    {
      get { return textToView.Text; }
      set
      {
        textToView.Text = value;
        // The getter reads the displayed text, so after a null or empty set it returns the
        // placeholder rather than the value given.
        if (string.IsNullOrEmpty(value))
        {
          textToView.Text = "The license file is empty.";
          textToView.FontStyle = FontStyles.Italic;
        }
        else
        {
          textToView.FontStyle = FontStyles.Normal;
        }
      }
    }
  }
}
