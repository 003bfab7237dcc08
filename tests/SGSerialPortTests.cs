/*
 * Tests SGSerialPort against a simulated unit on a socat pseudo-terminal pair, plus a closed-port
 * check that needs no line. OnLine starts socat, runs a background thread that plays the unit by
 * reading the unit end and writing unitReply's answers, then opens the port and runs the test
 * body. The body reads everything sent so far through a locked snapshot function.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace SG_Flash_Updater.Tests
{
    public class SGSerialPortTests
    {
        /// <summary>
        /// Opens the program's port on one end of a socat pseudo-terminal pair, as FlashUpdater
        /// opens it, and plays the unit on the other end: everything the program sends is
        /// collected, and unitReply, given all of it so far, may write an answer back.
        /// </summary>
        static void OnLine(Func<string, string> unitReply, Action<SGSerialPort, Func<string>> body)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string programEnd = Path.Combine(dir, "A"), unitEnd = Path.Combine(dir, "B");
            Process socat = Process.Start("socat", $"pty,raw,echo=0,link={programEnd} pty,raw,echo=0,link={unitEnd}");
            try
            {
                // socat creates the links asynchronously, so wait up to 100 × 50 ms = 5 s for both
                // to appear before opening either.
                for (int i = 0; i < 100 && !(File.Exists(programEnd) && File.Exists(unitEnd)); i++)
                    Thread.Sleep(50);
                var received = new StringBuilder();
                // A buffer size of 1 keeps the FileStream from holding writes back, so each answer
                // reaches the line when written.
                var unit = new FileStream(unitEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                new Thread(() =>
                {
                    var buffer = new byte[256];
                    try
                    {
                        int count;
                        while ((count = unit.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            string answer;
                            // The same lock guards the snapshot given to the body, so neither side
                            // sees a half-appended string.
                            lock (received)
                            {
                                received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                                answer = unitReply(received.ToString());
                            }
                            // A null answer leaves the unit silent, which simulates a lost or
                            // ignored command.
                            if (answer != null)
                                unit.Write(Encoding.ASCII.GetBytes(answer));
                        }
                    }
                    catch (IOException)
                    {
                        // the line was taken down
                    }
                }) { IsBackground = true }.Start();

                using (var port = new SGSerialPort(programEnd, 19200))
                {
                    port.Open();
                    body(port, () => { lock (received) return received.ToString(); });
                }
            }
            finally
            {
                // Killing socat takes the line down, which ends the reader thread through
                // IOException or a zero-byte read.
                socat.Kill();
                socat.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Splitting "x#01vers\ry#01vers\r" on "#01vers\r" gives 3 pieces, so it counts 2 copies.
        /// </summary>
        static int Copies(string received, string command) => received.Split(command).Length - 1;

        [Fact]
        public void SendAndWaitForAckResendsUntilTheUnitAcknowledges()
        {
            // The unit answers only the second copy, so the first send must time out and be
            // resent. The reply ends with the "\r\n" the call waits for.
            OnLine(received => Copies(received, "#01vers\r") == 2 ? "DS89C430 V1.0\r\n" : null,
                (port, received) =>
                {
                    port.sendAndWaitForAck("#01vers\r", "\r\n");
                    Assert.Equal(2, Copies(received(), "#01vers\r"));
                });
        }

        [Fact]
        public void SendAndWaitForAckGivesUpAfterMaxRetryAttempts()
        {
            OnLine(received => null, (port, received) =>
            {
                Assert.Throws<SerialPortMaxRetriesException>(() => port.sendAndWaitForAck("fla\r", "\n"));
                // The count is the first send plus MaxRetryAttempts resends.
                Assert.Equal(1 + SGSerialPort.MaxRetryAttempts, Copies(received(), "fla\r"));
            });
        }

        [Fact]
        public void APortThatIsNotOpenRefusesReadsAndWrites()
        {
            using (var port = new SGSerialPort("unopened", 19200))
            {
                Assert.Throws<SerialReadingFromClosedPort>(() => port.ReadTo(">"));
                Assert.Throws<SerialWriteToClosedPort>(() => port.Write("fla\r"));
            }
        }
    }
}
