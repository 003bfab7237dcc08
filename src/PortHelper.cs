using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace SG_Flash_Updater {
    public static class PortHelper {
        public static IEnumerable<string> GetPortNames() {
            // SerialPort.GetPortNames returns names in no guaranteed order. The window uses the
            // first name as its default.
            return SerialPort.GetPortNames().Select(port => port);
        }
    }
}
