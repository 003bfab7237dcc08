using System;
using System.IO.Ports;
using System.Text;

namespace SG_Flash_Updater
{
    class SGSerialPort : SerialPort
    {
        #region parameters
        const Parity parity = Parity.None;
        const StopBits stopBits = StopBits.One;
        /// <summary>
        /// Both timeouts are in milliseconds. Every ReadTo waits up to 1500 ms before
        /// SerialTimeoutForAcknowledgement is thrown.
        /// </summary>
        const ushort writeTimeout = 5000;
        const ushort readTimeout = 1500;
        const byte dataBits = 8;

        /// <summary>
        /// One initial send plus 4 retries makes up to 5 sends. That is at most about 5 × 1500 ms =
        /// 7.5 s of read waits per command.
        /// </summary>
        public const ushort MaxRetryAttempts = 4;
        /// <summary>
        /// Counts failed echoes across the whole message and is never reset on success. The 20th
        /// failure throws.
        /// </summary>
        const ushort MaxRebootRetryAttemps = 20;
        #endregion

        public SGSerialPort(string comPortName, short baudRate) : base(comPortName, baudRate, parity, dataBits, stopBits)
        {
            //Assign absolute necessities
            Encoding = System.Text.Encoding.ASCII;
            // With ASCII encoding, characters above 127 are sent as '?'.
            Handshake = Handshake.None;            
            WriteTimeout = writeTimeout;
            ReadTimeout = readTimeout;
        }

        /// <summary>
        /// Sends a message to the comport, but reattempts the message up to the max number of reties if timeout is reached awaiting acknowledgment
        /// </summary>
        /// <param name="command">the message to send to the comport</param>
        /// <param name="expectedAcknowledge">at what point in the reply stream should be an indication that the message was successfully processed</param>
        public void sendAndWaitForAck(string command, string expectedAcknowledge)
        {
            //continue in this loop until we successfully write an read to the serial port
            bool serialSuccess = false;

            //only one retry is taking place at a time
            ushort retryCount = 0;

            //Update Firmware on MSP430 and Ecosystem CCP microprocessors
            while (serialSuccess == false)
            {
                //Send message to bootloader
                Write(command);

                //Wait for prompts for current line until timeout
                try
                {
                    // ReadTo consumes everything up to and including the acknowledgement. Bytes
                    // after it stay buffered for the next read.
                    ReadTo(expectedAcknowledge);
                    //read matched a weird acknowledgement or a standard one - it is done
                    serialSuccess = true;
                }
                catch (SerialTimeoutForAcknowledgement e)
                {
                    //Reattempt comunications until max retry attempts are exceeded
                    if (retryCount == SGSerialPort.MaxRetryAttempts)
                    {
                        throw new SerialPortMaxRetriesException();
                    }
                    else
                    {
                        // The whole command is sent again on each retry, so the device may receive
                        // it more than once.
                        retryCount++;
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Sends a masssage to the comport one character at a time.  
        /// </summary>
        /// <param name="text">The message to send to the comport.</param>
        public void sendMessageCharacterByCharacter(string text)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

            //Convert text from string to byte array, for transmission over serial port
            Byte[] charArray = encoding.GetBytes(text);

            //Allow up to 20 attempts 
            ushort attempt = 0;
            ushort characterPos = 0;
            attempt = 0;

            while (characterPos != text.Length)
            {
                //Send a byte until corret acknowlege is recevied, the serial comm is successful, or the attempts are exhausted
                if (sendByteWithAck(charArray, characterPos))
                {
                    characterPos++;
                }
                else
                {
                    attempt++;
                    if (attempt == MaxRebootRetryAttemps)
                    {
                        throw new SerialPortMaxRetriesException();
                    }
                    // After a failed echo, the message restarts from its first character, preceded
                    // by a fresh upgrade command.
                    characterPos = 0;
                    Write("\rSYST01:UPGRADE\r");
                }
            }
        }

        /// <summary>
        /// Helper method used by sendMessageCharacterByCharacter()
        /// </summary>
        /// <param name="sendMe">array of bytes representing the command to send.</param>
        /// <param name="index">the first byte in the array to send.</param>
        /// <returns>true if successful comms, false otherwise</returns>
        private bool sendByteWithAck(Byte[] sendMe, ushort index)
        {
            //Send byte out, expect exact letter on return echo
            try
            {
                Write(sendMe, index, 1);
                // ReadTo discards any bytes that arrive before the echoed character.
                ReadTo(string.Format("{0}", (char)sendMe[index]));
                return true;
            }
            catch (SerialTimeoutForAcknowledgement e)
            {
                return false; 
            }
        }

        /// <summary>
        /// Send a command, in "bytes"(characters), to the serial port in string format
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                base.Write(buffer, offset, count);
            }
            catch(System.InvalidOperationException e)
            {
                throw new SerialWriteToClosedPort();
            }
            catch(System.TimeoutException e)
            {
                throw new SerialWriteTimeoutException();
            }
        }

        /// <summary>
        /// Send a command to the serial port in string format
        /// </summary>
        /// <param name="text"></param>
        public void Write(string text)
        {
            try
            {
                base.Write(text);
            }
            catch (System.InvalidOperationException e)
            {
                throw new SerialWriteToClosedPort();
            }
            catch (System.TimeoutException e)
            {
                throw new SerialWriteTimeoutException();
            }
        }

        /// <summary>
        /// Read the serial port to a certain string. This throws a timeout exception if the string isn't located by the comport.
        /// </summary>
        /// <param name="value">The string to read until</param>
        /// <returns>the string if its found within the timeout window</returns>
        public string ReadTo(string value)
        {
            try
            {
                return base.ReadTo(value);
            }
            catch(System.InvalidOperationException e)
            {
                throw new SerialReadingFromClosedPort();
            }
            catch(System.TimeoutException e)
            {
                throw new SerialTimeoutForAcknowledgement();
            }
        }
    }
}
