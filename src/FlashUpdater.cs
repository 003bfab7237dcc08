using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;

namespace SG_Flash_Updater
{
    /// <summary>
    /// Converts the user inputs of master and slave files to programming, performs the flashing proceses, and stores status properties ready for ui
    /// </summary>
    class FlashUpdater : INotifyPropertyChanged
    {
        #region Members
        /// <summary>
        /// Passed to the SGSerialPort constructor, whose baud parameter is a short, so this value
        /// must stay at or below 32767.
        /// </summary>
        const int normalBaudRate = 19200;
        /// <summary>
        /// Assigned to BaudRate only after the port is open. It never goes through the short
        /// constructor parameter, so it can exceed 32767.
        /// </summary>
        const int bootLoaderBaudRate = 115200;

        public event PropertyChangedEventHandler PropertyChanged;
        private bool _Idle;
        private bool _Programming;
        private bool _ProgrammingMaster;
        private bool _ProgrammingSlave;
        private string _MasterFile;
        private string _SlaveFile;
        private string _comPort;
        private Visibility _masterStatusVisible;
        private Visibility _slaveStatusVisible;
        private Visibility _bootWarningVisible;
        private int _MasterPercentDone;
        private double _MasterMinimum;
        private double _MasterMaximum;
        private int _SlavePercentDone;
        private double _SlaveMinimum;
        private double _SlaveMaximum;
        #endregion

        /// <summary>
        /// Progress ranges start at 0..100. Each upload then replaces the maximum with its file
        /// length in bytes. Both targets start checked, and the file paths may be empty until the
        /// user picks files.
        /// </summary>
        public FlashUpdater(string MasterFile, string SlaveFile, string comPort)
        {            
            Idle = true;
            masterFile = MasterFile;
            slaveFile = SlaveFile;
            masterPercentDone = 0;
            slavePercentDone = 0;
            bootWarningVisible = Visibility.Hidden;
            masterStatusVisible = Visibility.Hidden;
            slaveStatusVisible = Visibility.Hidden;
            masterMinimum = 0;
            slaveMaximum = 100;
            slaveMinimum = 0;
            masterMaximum = 100;       
            this.comPort = comPort;
            cancelOperation = false;
            programmingMaster = true;
            programmingSlave = true;
        }

        #region notification management     
        /// <summary>
        /// Sets off notification to any observer that one of the property values just changed
        /// </summary>
        /// <param name="text"></param>
        private void notifyPropertyChanged(String text)
        {
            // Setters run on the background worker during programming, so this event is also
            // raised on that thread.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(text));
            }
        }
        #endregion 

        #region Variables shared with WPF via databinding
        public bool Idle
        {
            get { return _Idle; }
            set
            {
                if (Idle != value)
                {
                    _Idle = value;
                    // Programming has no setter of its own. It is kept as the inverse of Idle
                    // here, and both notifications are raised together.
                    _Programming = !value;
                    notifyPropertyChanged("Idle");             
                    notifyPropertyChanged("Programming");
                }
            }
        }

        public bool Programming{ get { return _Programming; } }
        /// <summary>
        /// MasterFile is the item managed by this property
        /// </summary>
        public string masterFile
        {
            get { return _MasterFile; }
            set
            {
                if (masterFile != value)
                {
                    _MasterFile = value;

                    notifyPropertyChanged("masterFile");
                }
            }

        }

        /// <summary>
        /// SlaveFile is the item managed by this property
        /// </summary>
        public string slaveFile
        {
            get { return _SlaveFile; }
            set
            {
                if (_SlaveFile != value)
                {
                    _SlaveFile = value;
                    notifyPropertyChanged("slaveFile");
                }
            }
        }

        /// <summary>
        /// Percentage of the MasterFile that has been flashed
        /// </summary>
        public int masterPercentDone
        {
            // During an upload this holds the reader's byte position, not a percentage. The bar
            // scales it against masterMaximum, which holds the file length.
            get { return _MasterPercentDone; }
            set
            {
                if (_MasterPercentDone != value)
                {
                    _MasterPercentDone = value;
                    notifyPropertyChanged("masterPercentDone");
                }
            }
        }

        /// <summary>
        /// Percentage of the SlaveFile that has been flashed
        /// </summary>
        public int slavePercentDone
        {
            // Same as masterPercentDone: a byte position read against slaveMaximum.
            get { return _SlavePercentDone; }
            set
            {
                if (_SlavePercentDone != value)
                {
                    _SlavePercentDone = value;
                    notifyPropertyChanged("slavePercentDone");
                }
            }
        }

        public string comPort
        {
            get { return _comPort; }
            set
            {
                if (_comPort != value)
                {
                    _comPort = value;
                    notifyPropertyChanged("comPort");
                }
            }
        }

        public Visibility bootWarningVisible
        {
            get { return _bootWarningVisible; }
            set
            {
                if (_bootWarningVisible != value)
                {
                    _bootWarningVisible = value;
                    notifyPropertyChanged("bootWarningVisible");
                }
            }
        }

        public Visibility masterStatusVisible
        {
            get { return _masterStatusVisible; }
            set 
            {
                if (_masterStatusVisible != value)
                {
                    _masterStatusVisible = value;
                    notifyPropertyChanged("masterStatusVisible");
                }
            }
        }

        public Visibility slaveStatusVisible
        {
            get { return _slaveStatusVisible; }
            set
            {
                if (_slaveStatusVisible != value)
                {
                    _slaveStatusVisible = value;
                    notifyPropertyChanged("slaveStatusVisible");
                }
            }
        }

        public bool programmingMaster
        {
            get { return _ProgrammingMaster; }
            set 
            {
                if (_ProgrammingMaster != value)
                {
                    _ProgrammingMaster = value;
                    notifyPropertyChanged("programmingMaster");
                }
            }
        }

        public double masterMaximum
        {
            get { return _MasterMaximum; }
            set
            {
                if (_MasterMaximum != value)
                {
                    _MasterMaximum = value;
                    notifyPropertyChanged("masterMaximum");
                }
            }
        }

        public double masterMinimum
        {
            get { return _MasterMinimum; }
            set
            {
                if (_MasterMinimum != value)
                {
                    _MasterMinimum = value;
                    notifyPropertyChanged("masterMinimum");
                }
            }
        }

        public double slaveMinimum
        {
            get { return _SlaveMinimum; }
            set 
            {
                if (_SlaveMinimum != value)
                {
                    _SlaveMinimum = value;
                    notifyPropertyChanged("slaveMinimum");
                }
            }
        }

        public double slaveMaximum
        {
            get { return _SlaveMaximum; }
            set 
            {
                if (_SlaveMaximum != value)
                {
                    _SlaveMaximum = value;
                    notifyPropertyChanged("slaveMaximum");
                }
            }
        }

        public bool programmingSlave
        {
            get { return _ProgrammingSlave; }
            set
            {
                if (_ProgrammingSlave != value)
                {
                    _ProgrammingSlave = value;
                    notifyPropertyChanged("programmingSlave");
                }
            }
        }
        #endregion    

        #region Non databinded properties
        /// <summary>
        /// For handling serial port communications 
        /// </summary>
        private SGSerialPort serialPort { get; set; }
        #endregion // Non databinded properties

        #region Programming Timing Helpers                
        /// <summary>
        /// Begin flashing the master and/or slave
        /// </summary>
        public void programFlash()
        {
            //Show flashing status
            if (programmingMaster)
                masterStatusVisible = Visibility.Visible;
            else
                masterStatusVisible = Visibility.Hidden;

            // Visibility is set for both targets first, so an unchecked target's bar stays hidden
            // even if an earlier run showed it.
            if (programmingSlave)
                slaveStatusVisible = Visibility.Visible;
            else
                slaveStatusVisible = Visibility.Hidden;

            //check for cancelation
            checkForCancelation();

            //open serial port at normal baud - 19200
            openSerialPort();

            //check for cancelation
            checkForCancelation();

            //Program Master
            if (programmingMaster) 
                programMaster();
                        
            //check for cancelation
            checkForCancelation();

            //Program Slave
            if (programmingSlave)
                programSlave();

            //close serial port
            cleanUp();
        }

        /// <summary>
        /// Prepare flashing MSP430 by sending command codes
        /// </summary>
        private void programMaster()
        {
            // Runs on the worker. Every checkForCancelation throws after cleanUp. Any other
            // exception leaves this method with the port still open, and the caller has to close
            // it.
            string data;
            // Sent as raw bytes once the '>' prompt is seen. A reply containing "em>" must arrive
            // before flashing starts.
            byte[] bootCommand_FirmwareEnable = { 1, 3, 1 };
            bool setupComplete;

            //Program the master flash file
            setupComplete = false;

            //Switch baud rate to 115200 bps w/ Autobaud for bootloader
            serialPort.BaudRate = bootLoaderBaudRate;

            // This blocks the worker until OK is pressed. The baud rate was switched beforehand,
            // so the prompt sent after power-up is read at the bootloader rate.
            MessageBox.Show("In order to update the flash you will need to:\n1) Turn off power to the unit\n2) Keep the power off while clicking 'OK'\n" +
                           "3)Turn power on to the unit", "Reboot Needed", MessageBoxButton.OK);            
            setupComplete = false;
            // Loops with no retry limit. Each pass waits up to the 1500 ms read timeout, and only
            // a cancel or a non-timeout exception ends the wait.
            while (setupComplete == false)
            {
                try
                {
                    //check if user hit cancel
                    checkForCancelation();
                    //look for the prompt
                    serialPort.ReadTo(">");
                    //found the prompt
                    setupComplete = true;
                }
                catch (SerialTimeoutForAcknowledgement e)
                {
                    //not time to give up  yet
                    continue; 
                }                

            }

            //Command DLM to enter into boot mode
            serialPort.Write(bootCommand_FirmwareEnable, 0, bootCommand_FirmwareEnable.Length);
            //wait for a response
            serialPort.ReadTo("em>");

            //Start declaring the memory we are going to program
            serialPort.sendAndWaitForAck("fla\r", "\n");
            
            //Now lets go ahead and send packets of code for flashing to the MSP430
            StreamReader sr = File.OpenText(masterFile);
            // The StreamReader reads ahead into its buffer, so BaseStream.Position moves in
            // buffer-sized steps, not per packet sent.
            try
            {
                //Save the lenth off to show progress
                masterMaximum = sr.BaseStream.Length;

                // Each pass sends up to 16 lines. For example, a 20-line file goes out as a
                // 16-line packet and then a 4-line final packet.
                while (!sr.EndOfStream)
                {
                    //Convert the file text to a string and send it
                    data = getPackedString(sr);
                    
                    //check if user hit cancel
                    checkForCancelation();

                    //the last line ends in \r\n\r\n, otherwise ends in *, The last thing we want is receieve is an acknowledgement of just a \n. 
                    if (!sr.EndOfStream) {
                        //not done yet - wait for star
                        serialPort.sendAndWaitForAck(data, "*");
                    }
                    else {
                        //last one - wait for cronfirmation of full command 
                        serialPort.sendAndWaitForAck(data, "\r\n\r\n");
                    }                    

                    //Update progress
                    masterPercentDone = (int)sr.BaseStream.Position;
                }
            }
            finally
            {
                if (sr != null) sr.Dispose();
            }
        }

        /// <summary>
        /// Prepare flashing DS89C430 by sending command codes
        /// </summary>
        private void programSlave()
        {
            //Switch baud rate to 19200 bps w/ Autobaud
            serialPort.BaudRate = normalBaudRate;

            //The DS89C430 has a watchdog timer that needs 30 seconds or more after the MSP430 flashing is complete 
            //to automatically trigger a reset and restart the processor. To expedite this process, show an alert message
            //to help inform the user no action is required.
            if (programmingMaster)
            {
                // Cancellation is not checked during this 45 s wait or the command steps below. A
                // Stop press takes effect at the first line read in processSlaveFile.
                bootWarningVisible = Visibility.Visible;
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(45));
                bootWarningVisible = Visibility.Hidden;
            }
            else
            {
                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(500));
            }

            //Wait for prompt after sending power cycle
            serialPort.sendAndWaitForAck("SYST01:UPGRADE\r", "$");
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(1000));

            //Setup programming parameters
            serialPort.sendAndWaitForAck("#01vers\r", "\r\n");
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(500));

            //Destructive erase chip
            serialPort.sendAndWaitForAck("#01erase\r", "!");
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(500));

            //Process slave flash file
            processSlaveFile();
        }

        /// <summary>
        /// For the hex image of the eCCP microprocessor
        /// </summary>
        private void processSlaveFile() 
        {
            // Sends one hex line per command and waits for the device's reply before reading the
            // next line.
            string replyCmp, programStr, nextLine;
            StreamReader sr = File.OpenText(slaveFile);

            try
            {
                StringBuilder sb = new StringBuilder(100);
                // Progress is measured in bytes of the file, not in lines sent.
                slaveMaximum = sr.BaseStream.Length;

                while (!sr.EndOfStream)
                {
                    //Add header to each line
                    sb.Clear();
                    // Each sent line is "@01" + the line without its terminator + "\n\r". For
                    // example, ":00000001FF" becomes "@01:00000001FF\n\r".
                    sb.Append("@01");

                    try
                    {
                        //check if user hit cancel
                        checkForCancelation();
                        // ReadLine drops the line terminator, so only the "\n\r" appended below
                        // ends each command.
                        nextLine = sr.ReadLine();
                    }
                    catch (System.OutOfMemoryException e)
                    {
                        throw new SlaveFileRanOutOfReadMemory();
                    }
                    catch (System.IO.IOException e)
                    {
                        throw new SlaveFileIOError();
                    }
                    sb.Append(nextLine);

                    //Anything but the last line is terminated with a cocktail napkin ' +'
                    sb.Append("\n\r");
                    programStr = sb.ToString();

                    // Only an exact match of the Intel hex end-of-file record waits for "\n*". Any
                    // other text, including the same record with trailing spaces or in lowercase,
                    // waits for " +".
                    if (programStr.Equals("@01:00000001FF\n\r"))
                        replyCmp = "\n*";
                    else
                        replyCmp = " +";

                    //Send the data line and expect specific response
                    serialPort.sendAndWaitForAck(programStr, replyCmp);

                    //Update progress
                    slavePercentDone = (int)sr.BaseStream.Position;
                }
            }
            finally
            {
                if (sr != null) sr.Dispose();
            }
        }
        #endregion

        #region utilities
        /// <summary>
        /// Helper method to return string of characters from an S19 file, taking into account typcial and edge cases affecting program size
        /// </summary>
        /// <param name="sr"></param>
        /// <returns></returns>
        private string getPackedString(StreamReader sr)
        {
            // The capacity is only a starting size. Longer lines make the builder grow.
            StringBuilder sb = new StringBuilder(752); // up to 47 characters per line * 16 lines = 752 bytes
            // Stops after 16 lines or at end of stream. If the stream is already at its end it
            // returns an empty string, which the caller avoids by checking EndOfStream first.
            for (ushort count = 0; !sr.EndOfStream && count != 16; count++)
            {
                string line;
                try
                {
                    line = sr.ReadLine();
                }
                catch (System.OutOfMemoryException e)
                {
                    throw new MasterFileRanOutOfReadMemory();
                }
                catch (System.IO.IOException e)
                {
                    throw new MasterFileIOError();
                }                
                sb.Append(line);
                // Each line's original terminator is replaced by a single '\r'. For example,
                // "S1..\r\n" followed by "S9..\r\n" packs as "S1..\rS9..\r".
                sb.Append('\r');                
            }
            return sb.ToString();
        }

        /// <summary>
        /// Open serial port for upgrade at normal baud rate (OK since flasher is typically not connected to eCCP through DLM's control loop buffer)
        /// </summary>
        private void openSerialPort()
        {
            //this may throw an exception for new SGSerialPort(), although its unlikely it would throw serialPort.Open()
            try
            {
                // Only IOException is translated here. Other constructor exceptions pass straight
                // to the caller.
                serialPort = new SGSerialPort(comPort, normalBaudRate);
            }
            catch (System.IO.IOException e)
            {
                throw new SerialPortOpenException();
            }
            try
            {
                serialPort.Open();
            }
            catch (UnauthorizedAccessException e)
            {
                throw new SerialPortUnauthorizedAccessException();
            }
            catch (InvalidOperationException e)
            {
                throw new SerialPortInvalidOperationException();
            }
            catch (Exception e)
            {
                // A bare throw keeps the original stack trace for exceptions not mapped above.
                throw;
            }            

        }

        /// <summary>
        /// Free resources and pick only whatever good settings are good for future operation
        /// </summary>
        public void cleanUp()
        {           
            //Close the serial port
            if (serialPort != null && serialPort.IsOpen)
            {
                try
                {
                    // Called from the worker at the end of a run or on cancel, and from the UI
                    // thread after an error.
                    serialPort.Close();
                }
                catch
                {
                    throw new SerialPortFailedToClose();
                }
            }

            //Reset variables and UI
            masterPercentDone = 0;
            slavePercentDone = 0;
            // Clearing the flag here is what lets the next Start run. Without it, the next run
            // would cancel at its first check.
            cancelOperation = false;
            masterStatusVisible = Visibility.Hidden;
            slaveStatusVisible = Visibility.Hidden;
        }

        /// <summary>
        /// Are the files named/located in a way so that they could actually exist on the hard drive
        /// </summary>
        /// <returns></returns>
        public bool fileNamesAreValid()
        {
            bool masterFileIsGood = true, slaveFileIsGood = true;
            // File.Exists returns false for null, empty or malformed paths instead of throwing. A
            // target that is not checked is not tested at all.
            if (programmingMaster && File.Exists(masterFile) == false)
            {
                masterFileIsGood = false;
            }
            if (programmingSlave && File.Exists(slaveFile) == false)
            {
                slaveFileIsGood = false;
            }

            if (masterFileIsGood && slaveFileIsGood)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Is there at least one upgrade to perform. Users should be able to update neither, but should not get a pop up error.  
        /// </summary>
        /// <returns></returns>
        public bool atLeastOneTaskToPerform()
        {
            return (programmingMaster || programmingSlave);
        }

        /// <summary>
        /// Do all the things need to start the programming operation meet before starting
        /// </summary>
        /// <returns></returns>
        public bool okToStart()
        {
            return fileNamesAreValid() && atLeastOneTaskToPerform();
        }

        /// <summary>
        /// Helper method to determine which error conditions exist and thus need to be displayed to the user after choosing "start programming"
        /// </summary>
        /// <returns></returns>
        private ArrayList getErrorList()
        {
            // These checks mirror okToStart. Keep them in step, or a refused start could show an
            // empty error box.
            ArrayList errorList = new ArrayList();
            if (programmingMaster)
            {
                if (!File.Exists(masterFile))
                {
                    errorList.Add("The master programming file doesn't exist or is illegal.");
                }
            }
            if (programmingSlave)
            {
                if (!File.Exists(slaveFile))
                {
                    errorList.Add("The slave programming file doesn't exist or is illegal.");
                }
            }
            if (!atLeastOneTaskToPerform())
            {
                errorList.Add("At least one of the check boxes for master and slave programming must be checked");
            }
            return errorList;
        }
        /// <summary>
        /// Performs getErrorList, and returns the output in the form of lines of text
        /// </summary>
        /// <returns></returns>
        public string getErrorText()
        {           
            ArrayList errorList = getErrorList();
            string errorText;
            if (errorList.Count == 0)
                errorText = string.Empty;
            else if(errorList.Count ==1) {
                errorText = (string)errorList[0];
            }
            else {
                StringBuilder sb = new StringBuilder();
                for (ushort i = 0; i != errorList.Count; i++)
                {
                    sb.AppendFormat("{0}) {1}\n", i + 1, errorList[i]);
                }
                // Drops the trailing '\n'. For example, two errors give "1) A\n2) B".
                sb.Remove(sb.Length - 1, 1);
                errorText = sb.ToString();
            }                               
            return errorText;
        }

        /// <summary>
        /// If the property is true, then any time this function fires the operation is stopped for cleanup. This is set by a cancel button in the UI.
        /// </summary>
        private void checkForCancelation()
        {
            if (cancelOperation) {
                // The port is closed before throwing, so the caller only has to record that the
                // run was cancelled.
                cleanUp();
                throw new cancellationException();
            }           
        }

        /// <summary>
        /// field for wpf gui's cancel button 
        /// </summary>
        public bool cancelOperation { get; set; }
        #endregion
    }
}
