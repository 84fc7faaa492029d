/*
 * Finds the serial port of a USB device identified by a fixed VID and a given PID, then opens it
 * and exchanges text lines with it. The constructor calls AllocateDefaultPort. That asks
 * GetActivePorts for the names from SerialPort.GetPortNames that CheckPort matches against the
 * device's registry entries, and sets the first match as PortName. Open and Close turn exceptions
 * into false. Write sends one line and polls the port until the reply ends with NewLine, so Open
 * must succeed before Write is called.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO.Ports;

namespace evdeNex
{
    public class valvaVel
    {
        /// <summary>
        /// Together with PID this forms the registry key name, for example "VID_2047&amp;PID_00a1"
        /// from the default constructor.
        /// </summary>
        private string VID = "2047";
        private string PID { get; set; }

        public string PortName
        {
            get { return serPort.PortName; }
            set { serPort.PortName = value; }
        }
        public bool IsOpen
        {
            get { return serPort.IsOpen; }
        }

        public SerialPort serPort = new SerialPort();

        public valvaVel(string pid)
        {
            PID = pid;
            AllocateDefaultPort();
        }

        public valvaVel()
            :this("00a1")
        {
        }
        //检查注册表信息中符合输入pid的串口       
        public bool AllocateDefaultPort()
        {
            // Matches keep the order of GetPortNames, so when several ports match, the first one
            // is used.
            Collection<string> ports = GetActivePorts();
            if (ports.Count > 0)
            {
                serPort.PortName = ports[0];
                return true;
            }
            else
            {
                // "NoPort" keeps a name set when nothing matches; opening it fails and Open
                // returns false.
                serPort.PortName = "NoPort";
                return false;
            }
        }

        //打开串口
        public bool Open()
        {
            try
            {
                serPort.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }
        //关闭串口
        public bool Close()
        {
            try
            {
                serPort.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        //写串口
        public string Write(string cmd, out bool sucess)
        {
            // sucess only means no exception was thrown; a reply cut off by the try limit is still
            // returned with sucess true.
            try
            {
                string reply = string.Empty;
                serPort.WriteLine(cmd);
                int j = 0;
                // Polls every 5 ms for up to about 10000 tries, adding each chunk, until the reply
                // ends with its line end.
                while (!reply.EndsWith(serPort.NewLine))
                {
                    if (j > 10000)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(5);
                    reply += serPort.ReadExisting();
                    j++;
                }
                System.Threading.Thread.Sleep(5);
                sucess = true;
                return reply;
            }
            catch (Exception ex)
            {
                // On any error a modal message box is shown and a fixed text is returned in place
                // of a reply.
                MessageBox.Show(ex.ToString(), "Fail To Write Usb Port", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                sucess = false;
                return "Fail To Write Usb Port";
            }
        }

        public Collection<string> GetActivePorts()
        {
            string[] names = SerialPort.GetPortNames();
            Collection<string> output = new Collection<string>();

            for (int i = 0; i < names.Length; i++)
            {
                if (CheckPort(names[i]))
                {
                    output.Add(names[i]);
                }
            }
            return output;
        }
        public bool CheckPort(string portname)
        {
            bool found = false;
            RegistryKey key;
            int portStart = 0;
            int portEnd = 0;
            string deviceId = "VID_" + VID + "&PID_" + PID;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\" + deviceId);
                // No registry key for this VID and PID means no port can match, so the result is
                // false.
                if (key == null)
                {
                    return false;
                }
                string[] subKeyNames = key.GetSubKeyNames();
                foreach (string name in subKeyNames)
                {
                    // The device key is opened again for each subkey, since key was replaced by
                    // the subkey on the last pass; the key before is closed.
                    key.Close();
                    using (RegistryKey device = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\" + deviceId))
                        key = device.OpenSubKey(name);
                    // The port name is the text inside the last pair of brackets in FriendlyName,
                    // for example "USB Serial (COM5)" gives "COM5"; a name without them is skipped.
                    string friendlyName = Convert.ToString(key.GetValue("FriendlyName"));
                    portStart = friendlyName.LastIndexOf('(') + 1;
                    portEnd = friendlyName.LastIndexOf(')');
                    // The length check also skips names missing either bracket, where portStart is
                    // 0 or portEnd is -1; a missing FriendlyName becomes an empty string.
                    if (portEnd > portStart && friendlyName.Substring(portStart, portEnd - portStart) == portname)
                    {
                        found = true;
                    }
                }
                key.Close();
            }
            catch (Exception)
            {

            }
            // Registry errors are swallowed, so found keeps whatever was matched before the error.
            return found;
        }
    }
}
