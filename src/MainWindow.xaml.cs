using System;
using System.Windows;
using System.Windows.Navigation;
using System.ComponentModel;
using Microsoft.Win32;
using System.Diagnostics;

namespace SG_Flash_Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        FlashUpdater flashUpdater { get; set; }
        /// <summary>
        /// Worker for serial port flashing tasks so GUI controls don't block during programming
        /// </summary>
        BackgroundWorker programmingTask { get; set; }
        bool Errors { get; set; }
        bool Cancel { get; set; }
        private const string home_page = "www.flash-vendor.example";

        public MainWindow()
        {
            InitializeComponent();
            // Needs InitializeComponent first so the combo box exists. If no ports are listed, the
            // port is an empty string.
            flashUpdater = new FlashUpdater(string.Empty, string.Empty, getComPortName());
            this.DataContext = flashUpdater;
            Errors = false;
        }

        /// <summary>
        /// Return the first port in the comport list as the default selection for the UI, otherwise empty.
        /// </summary>
        /// <returns></returns>
        private string getComPortName()
        {
            string port;
            if (comPortComboBox.Items.IsEmpty == true)
                port = string.Empty;
            else
                port = (string)comPortComboBox.Items[0];
            return port;
        }

        private void startButtonClick(object sender, RoutedEventArgs e)
        {
            // Stop re-enables Start before the last run's worker has ended. A second worker is not
            // started on the same port until it has.
            if (programmingTask != null && programmingTask.IsBusy)
                return;

            // When this is false, getErrorText explains why. Both rely on the same file and
            // checkbox tests.
            if (flashUpdater.okToStart())
            {
                //Disable GUI widgets by providing this status to the model through databinding
                flashUpdater.Idle = false;

                //Prepare flags for determining status in complete callback
                Errors = false;
                // Written by the worker and read in RunWorkerCompleted. Both are reset before each
                // run.
                Cancel = false;

                //Instantiate a background task to start the programming
                programmingTask = new BackgroundWorker();
                programmingTask.DoWork += 
                    (object s, DoWorkEventArgs args) =>
                    {
                        try
                        {
                            flashUpdater.programFlash();
                        }
                        //An error related to finding the comport name that will typically show if its been pulled from the system by surprise
                        catch (System.IO.IOException)
                        {
                            MessageBox.Show("The COM port could not be found", "Programming error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            Errors = true;
                        }
                        //An error in this program is handled here, typically an error directed to the user.
                        catch (UpdaterException ex)
                        {
                            ex.displayError();
                            Errors = true;
                        }
                        //This is an EXPECTED error where it is time to shut down this process due to a user hitting cancel in the UI
                        catch (cancellationException)
                        {
                            Cancel = true;
                        }
                        //An error outside the realm of this program is handled here, but should show the reasonable things anyway
                        catch (SystemException ex)
                        {
                            MessageBox.Show(ex.Message, "Programming error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            Errors = true;
                        }                        
                    };

                //Fires after successful flashing OR failure events
                programmingTask.RunWorkerCompleted +=
                    (object s, RunWorkerCompletedEventArgs args) =>
                    {
                        //Some feedback about what happened
                        if (!Errors)
                        {
                            // Non-null only for exceptions that none of the DoWork handlers
                            // caught.
                            if (args.Error != null)
                                MessageBox.Show(args.Error.Message, "Programming Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            else if (!Cancel)
                            {
                                string compString = "Programming done.";
                                // The power-cycle hint is only shown when both targets were
                                // programmed.
                                if (flashUpdater.programmingSlave && flashUpdater.programmingMaster)
                                    compString += "  Please cycle power on the unit.";
                                MessageBox.Show(compString,"Update Complete",MessageBoxButton.OK,MessageBoxImage.None);
                            }
                        }
                        else
                        {
                            // After a handled error the port may still be open. cleanUp closes it
                            // here, on the UI thread.
                            flashUpdater.cleanUp();
                        }

                        //Enable the GUI widgets
                        flashUpdater.Idle = true;
                    };

                //Fire off the task
                programmingTask.RunWorkerAsync();
            }
            //This error shows that we need to clean up some things before trying again
            else
            {
                MessageBox.Show(flashUpdater.getErrorText(), "Programmer Errors", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void stopButtonClick(object sender, RoutedEventArgs e)
        {
            //Enable GUI widgets by providing this status to the model through databinding
            flashUpdater.cancelOperation = true;
            // Controls re-enable at once, but the worker keeps running until it next reaches
            // checkForCancelation.
            flashUpdater.Idle = true;
        }             

        private void masterBrowseButtonClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = ".s19";
            ofd.Filter = "S-Record File (.s19)|*.s19";
            ofd.InitialDirectory = flashUpdater.masterFile;

            //Show Open Dialog
            Nullable<bool> result = ofd.ShowDialog();

            //Process File Name, Set Property
            if (result == true)
                flashUpdater.masterFile = ofd.FileName;           
        }

        private void slaveBrowseButtonClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = ".hex";
            ofd.Filter = "Intel Hex File (.hex)|*.hex";
            ofd.InitialDirectory = flashUpdater.slaveFile;

            //Show Open Dialog
            Nullable<bool> result = ofd.ShowDialog();

            //Process File Name, Set Property
            if (result == true)
                flashUpdater.slaveFile = ofd.FileName;
        }

        private void NavigateWebSite(object sender, RequestNavigateEventArgs e)
        {
            // Opens home_page, not the hyperlink's NavigateUri.
            LaunchWebPage(home_page);
        }

        public Boolean LaunchWebPage(string url)
        {

            Boolean rtVal = false;
            // The URL is started as a file name through the shell, which is the default on .NET
            // Framework.
            Process process = new Process();
            process.StartInfo.FileName = url;
            try
            {
                process.Start();
                rtVal = true;
            }
            catch (Exception ex)
            {
                // Any failure is reported as false instead of being thrown.
                rtVal = false;
            }
            process.Dispose();
            return rtVal;
        }
    }
}
