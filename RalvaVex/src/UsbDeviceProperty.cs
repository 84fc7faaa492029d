/*
 * Holds a USB device's vendor ID, product ID and two text fields, all filled by UpdateProperty
 * from one raw byte block. VID and PID are read from the first four bytes. Up to three text runs
 * follow, each ended by byte 3; only printable ASCII bytes from 32 to 126 are kept, and other
 * bytes are skipped.
 */
using System;

namespace RalvaVex {
    public class UsbDeviceProperty {
        public ushort VID;
        public ushort PID;
        public string Manufacturer;
        public string ProductDesc;

        public UsbDeviceProperty() {
            VID = 0;
            PID = 0;
            Manufacturer = string.Empty;
            ProductDesc = string.Empty;
        }
        /// <summary>
        /// Example: bytes from 4 on of "ABC",3,"XY",3,"Z",3 give Manufacturer "AB" and ProductDesc
        /// "XY\nZ#". With no 3 before byte 128, pos ends at 129, the later loops don't run, and
        /// ProductDesc is "\n#". The block must reach index 127 unless a 3 ends each run sooner.
        /// </summary>
        public bool UpdateProperty(byte[] descriptor) {
            // BitConverter reads in the machine's byte order, which is little-endian on x86 and
            // x64.
            VID = BitConverter.ToUInt16(descriptor, 0);
            PID = BitConverter.ToUInt16(descriptor, 2);
            // The texts start after VID and PID, at byte 4.
            int pos = 4;
            Manufacturer = string.Empty;
            for (; pos < 128; pos++) {
                if (descriptor[pos] > 31 && descriptor[pos] < 127) {
                    Manufacturer += ((char)descriptor[pos]).ToString();
                } else if (descriptor[pos] == 3)
                    break;
            }
            // Drops the last collected char; stays empty if no printable byte was found before
            // the first 3.
            if (Manufacturer.Length > 0)
                Manufacturer=Manufacturer.Substring(0,Manufacturer.Length-1);
            pos++;
            ProductDesc = string.Empty;

            for(;pos<128;pos++) {
                if (descriptor[pos] > 31 && descriptor[pos] < 127) {
                    ProductDesc += ((char)descriptor[pos]).ToString();
                }
                else if(descriptor[pos]==3)
                    break;
            }
            ProductDesc += "\n";
            pos++;
            for (; pos < 128; pos++) {
                if (descriptor[pos] > 31 && descriptor[pos] < 127) {
                    ProductDesc += ((char)descriptor[pos]).ToString();
                } else if (descriptor[pos] == 3)
                    break;
            }
            ProductDesc += "#";
            return true;
        }
    }
}
