using System;
using System.Windows;

namespace SG_Flash_Updater
{
    /// <summary>
    /// Base of the errors raised by this program that are meant to be shown to the user
    /// </summary>
    public class UpdaterException : Exception
    {
        private string windowCaption = "Programming Error";

        public UpdaterException(string message) : base(message)
        {
        }

        /// <summary>
        /// Shows the error message in a message box
        /// </summary>
        public void displayError()
        {
            // This runs on whichever thread calls displayError. In MainWindow that is the
            // background worker.
            MessageBox.Show(Message, windowCaption, MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
