using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace SG_Flash_Updater {
    public static class PortHelper {
        public static IEnumerable<string> GetPortNames() {
            // SerialPort.GetPortNames returns names in no guaranteed order. They are sorted so the
            // window's default, the first name, is always the same.
            return SerialPort.GetPortNames().OrderBy(port => port);
        }
    }
}
