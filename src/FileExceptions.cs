/*
 * Exceptions for failures while reading the master or slave flash file, each passing a fixed
 * user-facing message to UpdaterException. FlashUpdater turns an OutOfMemoryException or
 * IOException from ReadLine into the matching master or slave type. The window's background worker
 * catches any UpdaterException and shows its message through displayError.
 */
using System;

namespace SG_Flash_Updater
{
    /// <summary>
    /// Which of the two flash files an error is about.
    /// </summary>
    public enum FileType { Master, Slave }

    #region Exceptions related to reading the file to upgrade
    public class MasterFileRanOutOfReadMemory : UpdaterException
    {
        const string errorMessage = "Ran out of memory while reading the master flash file.";
        public MasterFileRanOutOfReadMemory() : base(errorMessage)
        {
        }
    }

    public class MasterFileIOError : UpdaterException
    {
        const string errorMessage = "An error occurred while reading the master flash file.";
        public MasterFileIOError() : base(errorMessage)
        {
        }
    }
    public class SlaveFileRanOutOfReadMemory : UpdaterException
    {
        const string errorMessage = "Ran out of memory while reading the slave flash file.";
        public SlaveFileRanOutOfReadMemory() : base(errorMessage)
        {
        }
    }

    public class SlaveFileIOError : UpdaterException
    {
        const string errorMessage = "An error occurred while reading the slave flash file.";
        public SlaveFileIOError() : base(errorMessage)
        {
        }
    }

    public class FileUnauthorizedAccess : UpdaterException
    {
        /// <summary>
        /// The {0} placeholder is filled by getErrorString with "master" or "slave".
        /// </summary>
        const string errorMessage = "Don't have the required permission to open the {0} flash file.";
        /// <summary>
        /// The message is built in a static helper because a base-constructor argument cannot use
        /// instance members.
        /// </summary>
        public FileUnauthorizedAccess(FileType type) : base(getErrorString(type))
        {
        }

        /// <summary>
        /// Any value other than Master, including an out-of-range cast, yields "slave", so
        /// FileType.Slave gives "Don't have the required permission to open the slave flash file."
        /// </summary>
        private static string getErrorString(FileType type)
        {
            string t;
            if (type == FileType.Master)
                t = "master";
            else
                t = "slave";
            return string.Format(errorMessage, t);
        }
    }
    #endregion

    /// <summary>
    /// Signals the user chose to cancel the upgrade. This should reset the UI.
    /// </summary>
    public class cancellationException : Exception
    {
    }
}
