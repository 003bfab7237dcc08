/*
 * Exceptions raised by the serial layer, each passing a fixed message to UpdaterException so that
 * MainWindow's worker can show it with displayError. SGSerialPort turns an
 * InvalidOperationException or TimeoutException from the base Write and ReadTo into the
 * closed-port and timeout types. openSerialPort maps failures from construction and Open to the
 * open, access and invalid-operation types, and cleanUp raises SerialPortFailedToClose when Close
 * fails.
 */
namespace SG_Flash_Updater
{
    public class SerialPortOpenException : UpdaterException
    {
        const string errorMessage = "The COM port does not exist or could not be opened.";
        public SerialPortOpenException() : base(errorMessage)
        {
        }
    }

    public class SerialPortUnauthorizedAccessException : UpdaterException
    {
        const string errorMessage = "Access to the serial port is denied.\nCheck to make sure another application isn't using the serial port.";
        public SerialPortUnauthorizedAccessException() : base(errorMessage)
        {
        }
    }

    public class SerialPortInvalidOperationException : UpdaterException
    {
        const string errorMessage = "Attempting to open an already open serial port.";
        public SerialPortInvalidOperationException() : base(errorMessage)
        {
        }
    }

    public class SerialPortFailedToClose : UpdaterException
    {
        const string errorMessage = "Error while closing the serial port.";
        public SerialPortFailedToClose() : base(errorMessage)
        {
        }
    }

    public class SerialReadingFromClosedPort : UpdaterException
    {
        const string errorMessage = "Attempting to read from a closed serial port.";
        public SerialReadingFromClosedPort() : base(errorMessage)
        {
        }
    }

    /// <summary>
    /// Callers catch this one to retry. sendAndWaitForAck writes once, then resends after each
    /// timeout until retryCount reaches MaxRetryAttempts (4), so it makes five writes before giving
    /// up. programMaster loops on it without limit while waiting for the "&gt;" prompt, and
    /// sendByteWithAck turns it into false.
    /// </summary>
    public class SerialTimeoutForAcknowledgement : UpdaterException
    {
        const string errorMessage = "Timed out waiting for message acknowledgement from the serial port.";
        public SerialTimeoutForAcknowledgement() : base(errorMessage)
        {
        }
    }

    public class SerialWriteToClosedPort : UpdaterException
    {
        const string errorMessage = "Attempting to write to a close serial port.";
        public SerialWriteToClosedPort() : base(errorMessage)
        {
        }
    }

    public class SerialWriteTimeoutException : UpdaterException
    {
        const string errorMessage = "Serial port timed out during a write operation.";
        public SerialWriteTimeoutException() : base(errorMessage)
        {
        }
    }

    /// <summary>
    /// Thrown after those five timed-out writes, or after 20 failed bytes in
    /// sendMessageCharacterByCharacter.
    /// </summary>
    public class SerialPortMaxRetriesException : UpdaterException
    {
        const string errorMessage = "Failed to communicate with serial port after maximum retry attempts.";
        public SerialPortMaxRetriesException() : base(errorMessage)
        {
        }
    }
}
