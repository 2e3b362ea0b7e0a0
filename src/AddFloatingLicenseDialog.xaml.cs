/*
 * Lets a user see this computer's locking code, type or import a license code and, once it
 * validates, append it to a license file beside the executable and restart a Windows service if
 * that service is running. The window's DataContext is a LicenseModel whose IDataErrorInfo indexer
 * does the validation and, as a side effect, sets IsLicenseValid and LicenseStatus for the
 * bindings to show. Importing a file writes LicenseCode, and a successful add clears it again. A
 * separate dialog shows the license file's current contents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.ComponentModel;
using Microsoft.Win32;

namespace TelveLix.LicenseServer.AddLicense
{
  /// <summary>
  /// Interaction logic for AddFloatingLicenseDialog.xaml
  /// </summary>
  public partial class AddFloatingLicenseDialog : Window
  {
    /// <summary>
    /// Swaps in the wait cursor for the span of a using block; restoring the saved override instead
    /// of null keeps an outer override intact when these nest.
    /// </summary>
    private class WaitCursor : IDisposable
    {
      private readonly Cursor _previousCursor;

      public WaitCursor()
      {
        _previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
      }
      public void Dispose()
      {
        Mouse.OverrideCursor = _previousCursor;
      }
    }

    /// <summary>
    /// Holds the dialog's bindable state; every setter returns early on an equal value, so change
    /// notifications fire only on real changes.
    /// </summary>
    public class LicenseModel : INotifyPropertyChanged, IDataErrorInfo
    {
      private string _lockingCode;
      public string LockingCode
      {
        get { return _lockingCode; }
        set
        {
          if (_lockingCode == value)
          {
            return;
          }

          _lockingCode = value;

          Notify("LockingCode");
        }
      }

      private string _licenseCode;
      public string LicenseCode
      {
        get { return _licenseCode; }
        set
        {
          if (_licenseCode == value)
          {
            return;
          }

          _licenseCode = value;

          Notify("LicenseCode");
        }
      }

      private string _licenseStatus;
      public string LicenseStatus
      {
        get { return _licenseStatus; }
        private set
        {
          if (_licenseStatus == value)
          {
            return;
          }

          _licenseStatus = value;

          Notify("LicenseStatus");
        }
      }

      private bool _isLicenseValid;
      public bool IsLicenseValid
      {
        get { return _isLicenseValid; }
        set
        {
          if (_isLicenseValid == value)
          {
            return;
          }

          _isLicenseValid = value;

          Notify("IsLicenseValid");
        }
      }

      public event PropertyChangedEventHandler PropertyChanged;
      private void Notify([CallerMemberName] string propertyName = null)
      {
        var handler = PropertyChanged;
        if (handler != null)
        {
          handler(this, new PropertyChangedEventArgs(propertyName));
        }
      }

      #region IDataErrorInfo
      public string Error
      {
        get { return string.Empty; }
      }

      /// <summary>
      /// WPF queries this once per bound property name, but only LicenseCode is checked. The getter
      /// also writes IsLicenseValid and LicenseStatus, so reading it changes state; a null result
      /// means no error.
      /// </summary>
      public string this[string columnName]
      {
        get
        {
          string result = null;
          if (columnName == "LicenseCode" && !string.IsNullOrEmpty(LicenseCode))
          {
            string username, _, sLockingCode;
            // A false return means the text could not be decoded at all; on success the user name
            // and the embedded locking code come back.
            if (MRainbowUtils.decodeLicenseString(LicenseCode, out username, out _, out sLockingCode))
            {
              string computedLockingCode = null;
              uint lockingCode;
              // The part before the first hyphen is parsed as hex and the expected code is rebuilt
              // from it, e.g. an embedded "1A-…" parses to 26 and reformats as "1A", while "01A-…"
              // would reformat without the leading zero and fail the match below.
              if (uint.TryParse(sLockingCode.Substring(0, sLockingCode.IndexOf("-")), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out lockingCode))
              {
                // An asterisk selects the getNewLockingCode form, the same shape the constructor
                // displays; otherwise getLockingCode must return 0 or no expected code is built.
                if (sLockingCode.Contains("*"))
                {
                  computedLockingCode = string.Format("{0:X}-{1}", lockingCode, MRainbowUtils.getNewLockingCode(lockingCode));
                }
                else
                {
                  uint realLockingCode;
                  if (MRainbowUtils.getLockingCode(lockingCode, out realLockingCode) == 0)
                  {
                    computedLockingCode = string.Format("{0:X}-{1:X}", lockingCode, realLockingCode);
                  }
                }
              }

              // The comparison is exact and case-sensitive, and the rebuilt hex is uppercase, so
              // an embedded code written in lowercase never matches.
              if (string.IsNullOrEmpty(computedLockingCode) || !computedLockingCode.Equals(sLockingCode))
              {
                result = string.Format("License Code for {0} does not match the locking code of this computer.", username);
              }
              else
              {
                LicenseStatus = string.Format("License code is valid for {0}", username);
              }
            }
            else
            {
              result = "License Code is not valid.";
            }
          }
          // Valid needs a non-empty code and no error; an empty code reports no error but still
          // clears the status to null.
          IsLicenseValid = String.IsNullOrEmpty(result) && !string.IsNullOrEmpty(LicenseCode);
          if (!IsLicenseValid)
          {
            LicenseStatus = result;
          }
          return result;
        }
      }

      #endregion
    }

    private string _licenseFile;

    public AddFloatingLicenseDialog()
    {
      // The model is built and set as DataContext before InitializeComponent, so the locking code
      // is already filled in when the XAML bindings first read it.
      Model = new LicenseModel();

      const uint t4CustomerSerialNumberBase = 16;
      // The constant is written in hex, then a hyphen and getNewLockingCode's result.
      Model.LockingCode = string.Format("{0:X}-{1}", t4CustomerSerialNumberBase, MRainbowUtils.getNewLockingCode(t4CustomerSerialNumberBase));

      DataContext = Model;
      InitializeComponent();
    }

    public LicenseModel Model { get; }

    public string LicenseFile
    {
      get
      {
        // Built on first use, as a file named lservrc in the application base directory, then
        // cached for later calls.
        if (string.IsNullOrEmpty(_licenseFile))
        {
          _licenseFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lservrc");
        }
        return _licenseFile;
      }
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
      // IsThreadModal is true while the window runs under ShowDialog, where setting DialogResult
      // closes it; on a modeless window setting DialogResult throws, so Close is used instead.
      if (ComponentDispatcher.IsThreadModal)
      {
        DialogResult = true;
        return;
      }
      Close();
    }

    private void LockingCode_Click(object sender, RoutedEventArgs e)
    {
      // Selecting the whole code on click makes it easy to copy.
      txtLockingCode.SelectAll();
    }

    private void RequestLicense_Click(object sender, RoutedEventArgs e)
    {
      // The current locking code is passed as a query value and the address is opened through the
      // shell.
      Process.Start(string.Format("https://activation.example/support/product-activation?lockcode={0}", Model.LockingCode));
    }

    private void ImportLicenseCode_Click(object sender, RoutedEventArgs e)
    {
      OpenFileDialog dialog = new OpenFileDialog();
      dialog.Multiselect = false;
      dialog.CheckPathExists = true;
      dialog.CheckFileExists = true;
      dialog.ValidateNames = true;
      dialog.Title = "Select license file";
      dialog.InitialDirectory = string.Empty;
      dialog.FilterIndex = 0;
      dialog.Filter = "License (*.lic)|*.lic|Text files (*.txt)|*.txt|All files (*.*)|*.*";
      if (dialog.ShowDialog() == true)
      {
        try
        {
          string licenseText = string.Empty;
          using (StreamReader sr = new StreamReader(dialog.FileName))
          {
            // Only the first line is used, trimmed; later lines are ignored.
            licenseText = sr.ReadLine();
            if (licenseText != null)
            {
              licenseText = licenseText.Trim();
            }
          }
          if (string.IsNullOrEmpty(licenseText))
          {
            // A missing or blank first line is raised as an exception so it ends in the same
            // message as an unreadable file.
            throw new IOException("Failed to read first line.");
          }
          var model = DataContext as LicenseModel;
          if (model != null)
          {
            model.LicenseCode = licenseText;
          }
        }
        catch (Exception)
        {
          MessageBox.Show(this, "Could not read license from file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }

    private void AddLicense_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // The code is appended with a newline before the restart, so it stays in the file even if
        // the restart below fails.
        File.AppendAllText(LicenseFile, Model.LicenseCode + "\n");
        var sls = new ServiceController("SentinelLM");
        // Only a running service is restarted; a stopped one is left stopped.
        if (sls.Status == ServiceControllerStatus.Running)
        {
          using (new WaitCursor())
          {
            var timeout = TimeSpan.FromSeconds(10);
            sls.Stop();
            // WaitForStatus throws a timeout exception after 10 seconds, which the catch reports
            // like any other failure.
            sls.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            sls.Start();
            sls.WaitForStatus(ServiceControllerStatus.Running, timeout);
          }
        }
      }
      catch (Exception ee)
      {
        MessageBox.Show(this, ee.Message, "License Not Added", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }
      MessageBox.Show(this, "The license was successfully added.", "License Added");
      // Clearing the code resets the model; the next validation sets IsLicenseValid to false and
      // the status to null.
      Model.LicenseCode = null;
    }

    private void ViewLicenses_Click(object sender, RoutedEventArgs e)
    {
      var window = new LicenseFileContentsDialog();
      try
      {
        // A missing file shows the empty-file placeholder; any other read error is shown as the
        // window's text rather than in a message box.
        window.LicenseFileContents = File.ReadAllText(LicenseFile);
      }
      catch (FileNotFoundException)
      {
        //no file = no error.  show the window with the empty-file placeholder
        window.LicenseFileContents = null;
      }
      catch (Exception ex)
      {
        window.LicenseFileContents = string.Format("There was a problem accessing the lservrc:\n{0}", ex.Message);
      }
      window.ShowDialog();
    }
  }
}
