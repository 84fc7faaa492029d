/*
 * Drives a USB 3 board through a native library. It covers device discovery, linking and reset,
 * onboard DDR and TF memory transfers, register and DAC SPI writes, and four-byte MCU commands
 * that set frequency, power, output, modulation and reference. After discovery, device calls pass
 * the shared Handel field, so a handle lookup and Open must succeed before they work. Waveform
 * playback runs LoadWfmFile, which fills the sample list and dacreg. PlayWfm then uploads the
 * samples to DDR, programs the clocks and DAC registers, starts the DAC and applies QMC correction
 * read back from a device table. Most failures show a message box and return false instead of
 * throwing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;


namespace RalvaVex
{
    /// <summary>
    /// Holds one device's handle, its cached settings, the loaded waveform and the buffers the
    /// helpers share. A false result has usually already been shown to the user. The ALC, QMC and
    /// waveform methods call ReportProgress on the BackgroundWorker they receive, and that call
    /// throws unless the worker has WorkerReportsProgress set.
    /// </summary>
    public class Usb3Device
    {
        /// <summary>
        /// Every import uses the cdecl convention. For most of them the wrappers below treat a
        /// return of 1 as success and anything else as failure. TFRead is judged differently: by a
        /// negative status in Open and ReLink, and by a full page count in SReadTF.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int add(int a, int b);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int OkGetAllDevice();
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int delayus();
        /// <summary>
        /// Returns the number of attached devices. GetConnectedDevices treats a negative result as
        /// failure.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern int GetActiveDevices();
        /// <summary>
        /// The wrappers pass a 16-byte buffer for the serial, and TrimToString turns it into a
        /// string. deviceindex is a zero-based position below NumOfActiveDevices.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern int GetSerial(byte[] serial, byte deviceindex);
        /// <summary>
        /// The handle comes back through the ref parameter. The wrappers pass the Handel field
        /// itself, so the field is updated in place.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern int GetHandelBySerial(byte[] serial, ref IntPtr Handel);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern int GetHandelByIndex(byte index, ref IntPtr Handel);

        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int GetID(IntPtr Handel, ref ushort vid, ref ushort pid);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int GetFirmwareVer(IntPtr Handel, ref ulong ver);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int GetDriverVer(IntPtr Handel, ref ulong ver);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int GetLibVer(ref ulong ver);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int GetDllVer();
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int GetConfig(IntPtr Handel, byte[] conf);
        /// <summary>
        /// Fills a four-byte reply, which the wrappers require to read "ACK" once NULs are trimmed.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int LinkDevice(IntPtr Handel, byte[] ack);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int UnLink(IntPtr Handel);

        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int InitGPIO(IntPtr Handel);
        /// <summary>
        /// Open passes 250 as rstms and ReLink passes 150.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int RestDevice(IntPtr Handel, UInt64 rstms);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int CloseHandel(IntPtr Handel);

        /// <summary>
        /// These imports share names with the private instance wrappers further down. Overload
        /// resolution picks the native one whenever the first argument is an IntPtr.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int ReadReg(IntPtr Handel, byte address, ref UInt32 data);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int WriteReg(IntPtr Handel, byte address, UInt32 data);

        /// <summary>
        /// The single-page calls move one PageLength buffer. The page calls take a page count and a
        /// buffer supplied by the caller.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int TFWrite(IntPtr Handel, UInt32 address, byte[] data);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int TFWritePages(IntPtr Handel, UInt32 address, UInt32 pagecount, byte[] data);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int TFRead(IntPtr Handel, UInt32 address, byte[] data);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int TFReadPages(IntPtr Handel, UInt32 address, UInt32 pagecount, byte[] data);
        /// <summary>
        /// Each native command is four bytes, and the managed WriteMcu and WriteMcuDirect cut
        /// longer arrays into such chunks. ReadMcu returns one 32-bit reply, and the
        /// value-returning queries below skip its byte 0.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int WriteMcu(IntPtr Handel, byte[] byte4);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int WriteMcuDirect(IntPtr Handel, byte[] byte4);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int ReadMcu(IntPtr Handel, ref UInt32 data);

        /// <summary>
        /// len64 counts 64-byte blocks and is a UInt16. Writes through SWriteDDR keep it at 128
        /// blocks or fewer, and so do reads through ReadDDR with a data array.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int WriteDDR(IntPtr Handel, UInt32 address, byte[] data, UInt16 len64);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int ReadDDR(IntPtr Handel, UInt32 address, byte[] data, UInt16 len64);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int TestDDR(IntPtr Handel, UInt64 len64);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int DumyWriteDDR(IntPtr Handel, UInt64 len64);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int DumyReadDDR(IntPtr Handel, UInt64 len64);

        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int DacSet(IntPtr Handel, byte setting);
        /// <summary>
        /// Both calls fill a four-byte message. StartDAC expects it to read "ACK" and StopDAC
        /// expects "STOP".
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int DacStart(IntPtr Handel, UInt32 start_addr, UInt32 stop_addr, byte[] msg);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int DacStop(IntPtr Handel, byte[] msg);
        /// <summary>
        /// Reached through ConfigPLL, which ConfigClk feeds with its computed values.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int ConfigMMCM(IntPtr Handel, UInt16 D, UInt32 M, UInt32 M0, UInt32 M1, UInt32 M2);

        /// <summary>
        /// LoadWaveform picks one of these three writers by WaveFormIndex.
        /// </summary>
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int Write_Wavwform1(IntPtr Handel);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int Write_Wavwform2(IntPtr Handel);
        [DllImport("declcftusb3.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        private static extern int Write_Wavwform3(IntPtr Handel);

        /// <summary>
        /// Decodes the whole array and strips NUL characters from both ends only, so NULs inside
        /// the text stay. Used for serials and for the link and DAC replies.
        /// </summary>
        private static String TrimToString(byte[] bytearray)
        {
            return Encoding.Default.GetString(bytearray).Trim('\0');
        }


        

        /// <summary>
        /// DAC SPI words read from the waveform header, in file order. PlayWfm writes all of them,
        /// while QmcEnable and SetClock index into fixed entries. LoadWfmFile must therefore fill
        /// the list before either runs, or the indexing throws.
        /// </summary>
        Collection<UInt32> dacreg = new Collection<UInt32>();
        /// <summary>
        /// Filled by GetDeviceConfig from the 128-byte configuration and by GetHardwareId with the
        /// IDs.
        /// </summary>
        public UsbDeviceProperty DeviceProperty = new UsbDeviceProperty();
        
        /// <summary>
        /// Set false before each link attempt and true after each successful LinkDevice. The
        /// private Close sends UnLink only while it is true.
        /// </summary>
        bool Linked = false;
        



        /// <summary>
        /// Set by GetConnectedDevices and used as the loop bound when reading serials. Until it is
        /// refreshed it stays 0, and the serial lookups find nothing.
        /// </summary>
        public Int32 NumOfActiveDevices;
        public String Serial;
        public  IntPtr Handel;
        public UInt16 VID;
        public UInt16 PID;
        public UInt64 FirmwareVer;
        public UInt64 DriverVer;
        public UInt64 LibraryVer;
        /// <summary>
        /// Snapshot of registers 0 to RegisterCount − 1, filled by ReadReg.
        /// </summary>
        public UInt32[] Register;
        const int RegisterCount = 5;
        /// <summary>
        /// 0x2000 is 8192 bytes, the most ReadDDR with a data array accepts per call.
        /// </summary>
        const UInt64 MaxByteLength = 0x2000;
        /// <summary>
        /// 0x80 is 128 blocks of 64 bytes, again 8192 bytes, the most SWriteDDR sends per call.
        /// </summary>
        const UInt64 MaxLen64 = 0x80;

        /// <summary>
        /// Both buffers hold 2 × 8192 = 16384 bytes. SinWaveBuilder stores four bytes per sample
        /// here, so it accepts at most 4096 samples. The DDR overloads without a data array use
        /// these buffers directly.
        /// </summary>
        public byte[] writeBuf;
        public byte[] readBuf;

        /// <summary>
        /// Opcodes placed in byte 0 of a four-byte MCU command.
        /// </summary>
        const byte IDN = 0x2D;
        const byte QUERY_FH = 0x1E;
        const byte QUERY_FL = 0x1F;
        const byte QUERY_POWR = 0x20;
        const byte QUERY_STATE = 0x1D;

        /// <summary>
        /// Power offset sent by SetQmcPwrOfs. BbgCorrection loads it from the QMC table, and
        /// SetOutputWithoutQmc resets it to zero.
        /// </summary>
        Int16 Qmc_Pwr_Ofs = 0;
        /// <summary>
        /// 512 × 160 = 81920, the byte address of the first ALC page. QMC_ADDRESS works out to 512
        /// × 152 = 77824.
        /// </summary>
        public const UInt32 ALC_ADDRESS = (512 * 160);
        public const UInt32 QMC_ADDRESS = (512 * 152);
        byte CAL_ADDR = 0x26;
        byte CAL_CAL1 = 0x27;
        byte CAL_WRITEPAGE = 0x28;
        byte CAL_READINT = 0x29;
        const byte QMC_RECORD = 0x2A;
        const byte QMC_PAGEADDR = 0x2B;
        const byte QMC_READ16 = 0x2C;
        /// <summary>
        /// Both delays are milliseconds passed to Thread.Sleep. WRDelay separates MCU chunks and
        /// comes before some reply reads. PageDelay brackets the reply read of a page commit.
        /// </summary>
        public Int32 WRDelay = 25;
        public Int32 PageDelay = 10;
        /// <summary>
        /// Start of the QMC table's range. BbgCorrection maps FREQUENCY to a row in steps of
        /// 25,000,000 above this value.
        /// </summary>
        const UInt64 QMC_FREQ_MIN = 400000000;

        public Int16 iOfs = 0;
        public Int16 qOfs = 0;
        public Int16 iGain = 0;
        public Int16 qGain = 0;
        public Int16 Qmcphase = 0;
        public Int16 QmcPwr = 0;
        /// <summary>
        /// Field widths for Get2sValue. Negative offsets wrap within 0x2000, and negative gain or
        /// phase values wrap within 0x1000.
        /// </summary>
        const Int16 QMC_OFS_MASK = (0x2000);
        const Int16 QMC_Gain_MASK= (0x1000);
        const Int16 QMC_Phase_MASK=(0x1000);

        /// <summary>
        /// Last frequency set or successfully queried. BbgCorrection picks its QMC row from this
        /// value, so it must be current before playback starts or output is turned on.
        /// </summary>
        public UInt64 FREQUENCY;
        /// <summary>
        /// Last power set or successfully queried.
        /// </summary>
        public Int32 POWER;
        public const byte RFPOWER = 0x16;
        const byte FREQ_L = 0x15;
        const byte FREQ_H = 0x14;

        /// <summary>
        /// The handle starts as a zero pointer and stays that way until a handle lookup fills it.
        /// The buffer sizes fix the limits of SinWaveBuilder and of the buffer-based DDR calls.
        /// </summary>
        public Usb3Device()
        {
            NumOfActiveDevices = 0;
            Serial = string.Empty;
            Handel = new IntPtr();
            VID = 0;
            PID = 0;
            FirmwareVer = 0;
            DriverVer = 0;
            LibraryVer = 0;
            Register = new uint[RegisterCount];
            writeBuf = new byte[2*MaxByteLength];
            readBuf = new byte[2 * MaxByteLength];

        }

        /// <summary>
        /// Stores the count in NumOfActiveDevices for the serial loops. A count of zero shows an
        /// information box, and a negative count shows an error box. Any exception from the native
        /// call, for example when the library cannot be loaded, becomes a count of -1.
        /// </summary>
        public Int32 GetConnectedDevices()
        {
            
            try
            {
                NumOfActiveDevices = GetActiveDevices();
                if (NumOfActiveDevices < 0)
                {
                    MessageBox.Show("Unable To Retrieve Connected Devices ", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return NumOfActiveDevices;
                }
                else if (NumOfActiveDevices == 0)
                {
                    MessageBox.Show("No Devices Connected System.", "USB Device", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception)
            {
                NumOfActiveDevices = -1;
                MessageBox.Show("Unable To Retrieve Connected Devices ", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }


            return NumOfActiveDevices;
        }

        /// <summary>
        /// Reads serials for indices 0 to NumOfActiveDevices − 1 in order, reusing one 16-byte
        /// buffer. At the first failing index it returns false, and the serials already collected
        /// stay in the output.
        /// </summary>
        public Boolean GetDeviceSerial(out Collection<String> serials)
        {
            serials = new Collection<string>();
            byte[] serial = new byte[16];
            for (int i = 0; i < NumOfActiveDevices; i++)
            {
                // Any return other than 1 ends the scan.
                if (GetSerial(serial, (byte)i) != 1)
                {
                    MessageBox.Show("Unable To Retrieve Device Serial, Device Index = " + i.ToString(), "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }
                serials.Add(TrimToString(serial));
            }
            return true;
        }

        /// <summary>
        /// Scans device indices until a trimmed serial equals the requested string. It then asks
        /// for a handle with the raw 16-byte serial buffer, not the string. It returns false
        /// silently when no index matches, and with a message when a serial read or the handle
        /// lookup fails.
        /// </summary>
        Boolean GetHandelFromSerial(string serial)
        {
            byte[] serialNO = new byte[16];
            for (int i = 0; i < NumOfActiveDevices; i++)
            {
                if (GetSerial(serialNO, (byte)i) != 1)
                {
                    MessageBox.Show("Unable To Retrieve Device Serial, Device Index = " + i.ToString(), "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }
                if (TrimToString(serialNO) == serial)
                {
                    if (GetHandelBySerial(serialNO, ref Handel) != 1)
                    {
                        MessageBox.Show("Unable To Retrieve Device Handel, Device Index = " + i.ToString(), "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return false;
                    }
                    return true;
                }
            }
            return false;

        }
        /// <summary>
        /// The index is cast to byte before the call, so indices above 255 wrap.
        /// </summary>
        public Boolean GetHandelFromIndex(Int32 index)
        {
            if (GetHandelByIndex((byte)index, ref Handel) != 1)
            {
                MessageBox.Show("Unable To Retrieve Device Handel, Device Index = " + index.ToString(), "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Private wrapper around the native register write. It waits 10 ms after a successful
        /// write and turns exceptions from the native call into false.
        /// </summary>
        Boolean WriteReg(Byte reg, UInt32 val)
        {
            try
            {
                if (WriteReg(Handel, reg, val) != 1)
                {
                    return false;
                }
                Thread.Sleep(10);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// i indexes Register directly, so it must be below RegisterCount.
        /// </summary>
        Boolean ReadReg(Int32 i)
        {
            UInt32 value = 0;
            if (ReadReg(Handel, (byte)i, ref value) != 1)
            {
                MessageBox.Show("Unable To Read Register at " + i.ToString(), "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            else
            {
                Register[i] = value;
                return true;
            }

        }

        /// <summary>
        /// Reads the registers in order and stops at the first failure. Entries read before the
        /// failure keep their new values.
        /// </summary>
        public Boolean ReadReg()
        {
            for (int i = 0; i < RegisterCount; i++)
            {
                if (!ReadReg(i))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Stores the IDs in DeviceProperty, not in the public VID and PID fields.
        /// </summary>
        Boolean GetHardwareId()
        {
            ushort vid = 0;
            ushort pid = 0;

            if (GetID(Handel, ref vid, ref pid) != 1)
            {
                return false;
            }
            DeviceProperty.PID = pid;
            DeviceProperty.VID = vid;
            return true;
        }
        /// <summary>
        /// The 128-byte buffer reaches DeviceProperty.UpdateProperty only after the native call
        /// reports success.
        /// </summary>
        public Boolean GetDeviceConfig()
        {
            byte[] conf = new Byte[128];

            if (GetConfig(Handel, conf) != 1)
            {
                MessageBox.Show("Unable To Retrieve Device Configuration.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            DeviceProperty.UpdateProperty(conf);
            return true;
        }

        /// <summary>
        /// Passes the values through unchanged. ConfigClk computes them.
        /// </summary>
        public Boolean ConfigPLL(UInt16 D, UInt32 M, UInt32 M0, UInt32 M1, UInt32 M2)
        {
            if (ConfigMMCM(Handel, D, M, M0, M1, M2) != 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The inner Open already shows a specific message for each failure, so a failure here
        /// shows that message followed by this generic one.
        /// </summary>
        public Boolean Open(Boolean checkTF)
        {
            if (!Open(Handel, checkTF))
            {
                MessageBox.Show("Unable To Open Device", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }
        /// <summary>
        /// The sequence is GPIO init, a reset with 250, the link and its reply check, an optional
        /// wait for TF memory, the register snapshot, the configuration read, and finally the MCU
        /// link command. The register and configuration reads come only after the link is
        /// confirmed.
        /// </summary>
        Boolean Open(IntPtr _handel, Boolean checkTF)
        {
            if (InitGPIO(_handel) != 1)
            {
                MessageBox.Show("Fail To Init FPGA IO.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            if (RestDevice(_handel, 250) != 1)
            {
                MessageBox.Show("Unable To Reset Device.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            Linked = false;
            // Four bytes match the reply the native link call writes.
            byte[] ack = new byte[4];
            if (LinkDevice(Handel, ack) != 1)
            {
                Linked = false;
                MessageBox.Show("Unable To Link Device.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            else
            {
                Linked = true;
            }
            // The link reply is exactly the four bytes "ACK" with NUL padding trimmed.
            // TrimToString uses the system default encoding.
            if (TrimToString(ack) != "ACK")
            {
                MessageBox.Show("Incorrect Link Ack.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            
            // When checkTF is set, page 0 of TF memory is read as a readiness probe, and its
            // content is not used.
            if (checkTF)
            {
                byte[] buf = new byte[PageLength];
                Int32 status = TFRead(_handel, 0, buf);
                Int32 count = 0;
                Int32 maxcount = 25;
                // A negative TF read status means the memory is not yet ready. The device is reset
                // and relinked up to 25 times before giving up.
                while (status < 0)
                {
                    Thread.Sleep(5);
                    if (RestDevice(_handel, 250) != 1)
                    {
                        MessageBox.Show("Unable To Reset Device.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return false;
                    }
                    Linked = false;
                    Thread.Sleep(5);
                    // The reply buffer is cleared before each retry, so a stale "ACK" from the
                    // previous attempt cannot pass the check.
                    Array.Clear(ack, 0, 4);
                    if (LinkDevice(Handel, ack) != 1)
                    {
                        Linked = false;
                        MessageBox.Show("Unable To Link Device.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return false;
                    }
                    else
                    {
                        Linked = true;
                    }
                    if (TrimToString(ack) != "ACK")
                    {
                        MessageBox.Show("Incorrect Link Ack.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return false;
                    }
                    
                    status = TFRead(_handel, 0, buf);
                    count++;
                    if (count > maxcount)
                    {
                        MessageBox.Show("Fail To Read TF Memory!", "Memory", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                // A short pause after the TF probe and before the register reads.
                Thread.Sleep(5);

            }

            if (!ReadReg())
            {
                MessageBox.Show("Fail To Read USB Reg.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            if (!GetDeviceConfig())
            {
                MessageBox.Show("Fail To Get USB Config.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            // This is the four-byte link command. Its reply is read but not checked.
            byte[] link = new byte[4];
            link[0] = 0;
            link[1] = 1;
            link[2] = 2;
            link[3] = 3;

            if (!WriteMcu(link))
            {
                MessageBox.Show("Fail To Send Link Cmd.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Three waits give the MCU 3 × WRDelay before its reply to the link command is read:
            // 75 ms with the default of 25.
            Thread.Sleep(this.WRDelay);
            Thread.Sleep(this.WRDelay);
            Thread.Sleep(this.WRDelay);
            UInt32 res = 0; 
            if (!ReadMcu(ref res))
            {
                MessageBox.Show("Fail To Read Link Cmd.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;

        }

        /// <summary>
        /// Unlinks the Handel field if it is linked, then closes it. If UnLink fails, the method
        /// returns false before CloseHandel runs, and the handle stays open.
        /// </summary>
        Boolean Close(IntPtr _handel)
        {
            if (Linked)
            {
                if (UnLink(Handel) != 1)
                    return false;
            }
            if (CloseHandel(Handel) != 1)
                return false;
            return true;

        }
        public Boolean Close()
        {
            // Close sends command byte 1 through the direct path, which becomes 0x81, before
            // unlinking and closing the handle.
            byte[] link = new byte[4];
            link[0] = 1;
            link[1] = 0;
            link[2] = 0;
            link[3] = 0;

            // A failed command still unlinks and closes the handle; Close then returns false.
            Boolean sent = WriteMcuDirect(link, "Link Error!");

            // Close(Handel) resolves to the private overload above.
            if (!Close(Handel))
            {
                MessageBox.Show("Unable To Close Device", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            return sent;
        }

        /// <summary>
        /// Sends one chunk of at most MaxLen64 blocks. bytelength is divided by 64 first, so a
        /// length of 100 sends one block and a length below 64 sends none.
        /// </summary>
        Boolean SWriteDDR(UInt32 address64, byte[] data, UInt64 bytelength)
        {
            UInt64 len64 = bytelength /64;
            if (len64 > MaxLen64)
            {
                MessageBox.Show("Data Length Exceed Limit When Trying to Write To Onboard Memory.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // The ushort cast keeps every bit here, because len64 has already been limited to 128.
            if (WriteDDR(Handel, address64, data, (ushort)(len64)) != 1)
            {
                MessageBox.Show("Unable To Write Data To Onboard Memory.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            return true;
        }


        /// <summary>
        /// Splits an upload into chunks that SWriteDDR accepts. Trace: 20000 bytes give 312 blocks,
        /// sent as 128, 128 and 56 blocks. They come from source offsets 0, 8192 and 16384 and go
        /// to device addresses 0, 1024 and 2048, and the last 32 bytes are the part not sent.
        /// </summary>
        Boolean WriteDDR(UInt32 address64, byte[] data, UInt64 bytelength)
        {
            // A tail shorter than 64 bytes is dropped.
            UInt64 len64 = bytelength / 64;
            UInt64 count64 = len64;
            UInt64 address64_inx = address64;
            byte[] temp = null;
            while (len64 > 0)
            {
                // Each pass takes a full chunk of 128 blocks unless fewer remain.
                count64 = (len64 > MaxLen64) ? MaxLen64 : len64;
                temp = new byte[count64*64];
                // The source offset is address64_inx * 64, so address64 is in 64-byte units and
                // also indexes into data. The call passes 0, so the data starts at the beginning
                // of the array.
                Array.Copy(data, (int)((address64_inx) * 64), temp, 0, temp.Length);
                // The device address is in 8-byte units here, so a 64-byte block is eight units.
                // Blocks go out in chunks of MaxLen64 (128 × 64 = 8192 bytes).
                if (!SWriteDDR((UInt32)(address64_inx*8), temp, count64*64))
                {
                    return false;
                }
                // Both counters advance by the chunk just sent. The loop ends when no whole block
                // remains.
                address64_inx += count64;
                len64 -= count64;
            }
            return true;
        }
        /// <summary>
        /// Sends writeBuf as it is, with no chunking and no check against MaxLen64. bytelength / 64
        /// is cut to 16 bits.
        /// </summary>
        Boolean WriteDDR(UInt32 address64, UInt64 bytelength)
        {
            UInt64 len64 = bytelength / 64;
            if (WriteDDR(Handel, address64, writeBuf, (ushort)(len64)) != 1)
            {
                MessageBox.Show("Unable To Write Data To Onboard Memory.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            return true;
        }
        /// <summary>
        /// Rejects more than 8192 bytes, that is 128 blocks. data must hold at least the
        /// rounded-down block count times 64 bytes.
        /// </summary>
        Boolean ReadDDR(UInt32 address64, byte[] data, UInt64 bytelength)
        {
            
            if (bytelength > MaxByteLength)
            {
                MessageBox.Show("Data Length Exceed Limit When Trying to Read From Onboard Memory.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            if (ReadDDR(Handel, address64, data, (ushort)(bytelength/64)) != 1)
            {
                MessageBox.Show("Unable To Write Data To Onboard Memory.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads into readBuf with no length check, so bytelength must stay within its 16384 bytes.
        /// </summary>
        Boolean ReadDDR(UInt32 address64, UInt64 bytelength)
        {
            UInt64 len64 = bytelength / 64;
            if (ReadDDR(Handel, address64, readBuf, (ushort)(len64)) != 1)
            {
                MessageBox.Show("Unable To Write Data To Onboard Memory.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            return true;
        }

        /// <summary>
        /// The test helpers pass len64 straight to the native calls and report only whether they
        /// returned 1.
        /// </summary>
        Boolean TestDDR(UInt64 len64)
        {
            if (TestDDR(Handel, len64) != 1)
            {
                return false;
            }
            return true;
        }

        Boolean DDR_WriteTest(UInt64 len64)
        {
            if (DumyWriteDDR(Handel, len64) != 1)
            {
                return false;
            }
            return true;
        }

        Boolean DDR_ReadTest(UInt64 len64)
        {
            if (DumyReadDDR(Handel, len64) != 1)
            {
                return false;
            }
            return true;
        }
       
        /// <summary>
        /// Writes 1 to register 0x10 through the native call directly, without the 10 ms pause of
        /// the WriteReg wrapper.
        /// </summary>
        Boolean DacControl()
        {
            try
            {
                if (WriteReg(Handel, 0x10, 1) == 1)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets register 0x11 to 1 and back to 0, waiting 10 ms after each write, so the call takes
        /// at least 20 ms.
        /// </summary>
        Boolean DacReset()
        {
            try
            {
                if (WriteReg(Handel, 0x11, 1) != 1)
                {
                    return false;
                }
                Thread.Sleep(10);
                if (WriteReg(Handel, 0x11, 0) != 1)
                {
                    return false;
                }
                Thread.Sleep(10);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes one 32-bit DAC word through register 0x12. There is no pause here, so callers
        /// that write several words in a row add their own Thread.Sleep.
        /// </summary>
        Boolean DacSpiWrite(UInt32 reg)
        {
            try
            {
                if (WriteReg(Handel, 0x12, reg) != 1)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }
        /// <summary>
        /// Writes to register 0x13 and reads the reply from register 0x14. If the write fails, data
        /// keeps 0xFFFFFFFF.
        /// </summary>
        Boolean DacSpiRead(UInt32 regaddr, out UInt32 data)
        {
            // The register address is not sent, so every read asks with 0xFFFFFFFF.
            data = 0xFFFFFFFF;
            
            if (WriteReg(Handel, 0x13, data) != 1)
            {
                return false;
            }
            if (ReadReg(Handel, 0x14, ref data) != 1)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// setting is passed through unchanged. PlayWfm uses 0x4 before the DAC register writes and
        /// 0xb part way through them.
        /// </summary>
        Boolean SetDAC(byte setting)
        {
            if (DacSet(Handel, setting) != 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The addresses use the same units as the device addresses WriteDDR produces. msg is
        /// filled whenever the native call succeeds, so a caller can show an unexpected reply.
        /// </summary>
        Boolean StartDAC(UInt32 start_address64, UInt32 stop_address64, out String msg)
        {
            byte[] res = new byte[4];
            msg = string.Empty;
            if (DacStart(Handel, start_address64, stop_address64, res) != 1)
            {
                return false;
            }
            msg = TrimToString(res);
            if (msg != "ACK")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same pattern as StartDAC, but the expected reply is "STOP".
        /// </summary>
        Boolean StopDAC(out String msg)
        {
            byte[] res = new byte[4];
            msg = string.Empty;
            if (DacStop(Handel, res) != 1)
            {
                return false;
            }

            msg = TrimToString(res);
            if (msg != "STOP")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends ten IDN requests, with bytes 1 and 3 set to (0,0), (0,3), (1,0), (1,3), (1,9),
        /// (2,0), (2,3), (2,6), (2,9) and (2,12). The first failed request returns false, and idn
        /// keeps the text gathered so far.
        /// </summary>
        public Boolean QueryIdn(out String idn)
        {
            // The ID is a fixed prefix and nine MCU replies. Each contributes its bytes 1..3 as
            // ASCII, and fixed text is inserted between the groups.
            idn = "BelraTix ";
            byte[] mcucmd = new byte[4];
            mcucmd[0] = IDN;
            mcucmd[1] = 0;
            mcucmd[2] = 0;
            mcucmd[3] = 0;
            UInt32 data = 0;

            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            byte[] buf = BitConverter.GetBytes(data);

            // Encoding.ASCII turns bytes above 0x7F into '?' and keeps NUL bytes as characters, so
            // a short field adds NULs to the string.
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);

            mcucmd[3] = 3;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            buf = BitConverter.GetBytes(data);
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);
            idn += "BB";
            mcucmd[1] = 1;
            mcucmd[3] = 0;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            buf = BitConverter.GetBytes(data);
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);
            mcucmd[1] = 1;
            mcucmd[3] = 3;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            buf = BitConverter.GetBytes(data);
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);
            mcucmd[1] = 1;
            mcucmd[3] = 9;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            buf = BitConverter.GetBytes(data);
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);

            idn += " RF";
            mcucmd[1] = 2;
            mcucmd[3] = 0;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            buf = BitConverter.GetBytes(data);
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);
            mcucmd[1] = 2;
            mcucmd[3] = 3;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            buf = BitConverter.GetBytes(data);
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);
            mcucmd[1] = 2;
            mcucmd[3] = 6;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            buf = BitConverter.GetBytes(data);
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);
            mcucmd[1] = 2;
            mcucmd[3] = 9;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            buf = BitConverter.GetBytes(data);
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);
            mcucmd[1] = 2;
            mcucmd[3] = 12;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            buf = BitConverter.GetBytes(data);
            idn += Encoding.ASCII.GetString(buf, 1, buf.Length - 1);


            return true;
        }


        /// <summary>
        /// Sends QUERY_STATE with a zero payload and reads the reply after 5 ms. All three flags
        /// stay false if either step fails.
        /// </summary>
        public Boolean QueryState(out Boolean bRF, out Boolean bMod, out Boolean bExt)
        {
            byte[] buf1 = new byte[4];
            
            buf1[0] = QUERY_STATE;
            bRF = false;
            bMod = false;
            bExt = false;

            if(!WriteMcu(buf1))
                return false;

            Thread.Sleep(5);
            UInt32 data = 0;
            if (!ReadMcu(ref data))
                return false;

            byte[] buf = BitConverter.GetBytes(data);


            // Bytes 1..3 of the state reply are the RF, modulation and external reference flags.
            // Any nonzero value counts as on.
            if (buf[1] > 0)
                bRF = true;
            if (buf[2] > 0)
                bMod = true;
            if (buf[3] > 0)
                bExt = true;
            return true;
        }
        /// <summary>
        /// Makes two round trips, FH then FL, with 5 ms between them. Trace: if the FL reply
        /// carries 0x00, 0xCA, 0x9A in bytes 1..3 and the FH reply carries 0x3B, 0x00, 0x00, buf
        /// becomes 00 CA 9A 3B 00 00 00 00, which is 1,000,000,000. buf[6] and buf[7] stay zero, so
        /// the result never exceeds 48 bits.
        /// </summary>
        public Boolean QueryFrequecy(out UInt64 frequency)
        {

            frequency = 0;

            byte[] mcucmd = new byte[4];
            byte[] buf = new byte[8];

            mcucmd[0] = QUERY_FH;
            if (!WriteMcu(mcucmd))
            {
                return false;
            }
            UInt32 temp = 0;
            if (!ReadMcu(ref temp))
            {
                return false;
            }

            // The frequency reply is rebuilt from two 24-bit halves. FH bytes 1..3 of the reply
            // land in buf[3..5] and FL bytes 1..3 in buf[0..2]. Byte 0 of each reply is not part
            // of the value.
            Array.Copy(BitConverter.GetBytes(temp), 1, buf, 3, 3);
            
            Thread.Sleep(5);
            mcucmd[0] = QUERY_FL;
            if (!WriteMcu(mcucmd))
            {
                return false;
            }
            temp = 0;
            if (!ReadMcu(ref temp))
            {
                return false;
            }

            Array.Copy(BitConverter.GetBytes(temp), 1, buf, 0, 3);
            frequency = BitConverter.ToUInt64(buf, 0);
            // FREQUENCY is updated only when both round trips succeed.
            FREQUENCY = frequency;
            return true;
        }

        /// <summary>
        /// power keeps -17500 if the command or the read fails, and POWER is updated only on
        /// success.
        /// </summary>
        public Boolean QueryPower(out Int32 power)
        {
            power = -17500;

            byte[] mcucmd = new byte[4];

            mcucmd[0] = QUERY_POWR;
            if (!WriteMcu(mcucmd))
            {
                return false;
            }

            Thread.Sleep(5);

            UInt32 data = 0;
            if (!ReadMcu(ref data))
            {
                return false;
            }

            byte[] temp = BitConverter.GetBytes(data);

            // The power reply is sign-magnitude. Bit 7 of byte 3 is the sign and the remaining 23
            // bits are the magnitude. Example: bytes 1..3 = 0x10, 0x27, 0x80 give -(0x2710) =
            // -10000.
            power = (temp[3] & 0x7f) << 16;
            power += temp[2] << 8;
            power += temp[1];

            if ((temp[3] & 0x80) > 0)
            {
                power = -power;
            }

            POWER = power;
            return true;
        }

        /// <summary>
        /// Only the low three bytes of address are sent, little-endian, so addresses must stay
        /// below 16,777,216. The call succeeds only when the MCU reply is nonzero.
        /// </summary>
        Boolean AlcSetAddress(UInt32 address)
        {
            byte[] addr = BitConverter.GetBytes(address);
            byte[] mcucmd = new byte[4];

            mcucmd[0] = CAL_ADDR;
            mcucmd[1] = addr[0];
            mcucmd[2] = addr[1];
            mcucmd[3] = addr[2];

            UInt32 data = 0;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            if (data > 0)
                return true;

            return false;
        }

        /// <summary>
        /// bVar is the little-endian form of one Int16 from BitConverter, so bVar[0] is the low
        /// byte. Byte 3 of the command is zero, and a zero reply counts as failure.
        /// </summary>
        Boolean AlcRecordData16(byte[] bVar)
        {
            byte[] mcucmd = new byte[4];

            mcucmd[0] = CAL_CAL1;
            mcucmd[1] = bVar[0];
            mcucmd[2] = bVar[1];
            mcucmd[3] = 0;

            UInt32 data = 0;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }

            if (data > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Commits the recorded values to the page set by AlcSetAddress. It uses the private direct
        /// write, which sends the opcode unchanged, and then reads the reply between two PageDelay
        /// waits. With the defaults, one commit takes at least 200 + 25 + 10 + 10 = 245 ms.
        /// </summary>
        Boolean AlcWritePage()
        {
            byte[] mcucmd = new byte[4];

            mcucmd[0] = CAL_WRITEPAGE;
            mcucmd[1] = 1;

            if (!WriteMcuDirect(mcucmd))
            {
                return false;
            }
            Thread.Sleep(PageDelay);
            UInt32 data = 0;
            if (!ReadMcu(ref data))
            {
                return false;
            }
            Thread.Sleep(PageDelay);
            if (data > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Writes the ALC table page by page. Trace: 300 values are padded to 512, so pageCount is
        /// 512 × 2 / 512 = 2, with pages at 81920 and 82432.
        /// </summary>
        public Boolean AlcWriteData(Collection<Int16> caldata, BackgroundWorker background)
        {

            while (caldata.Count % 256 > 0)
            {
                caldata.Add(0);
            }
            // The data was padded to a multiple of 256 samples, so each page holds exactly 256
            // 16-bit values (512 bytes). Padding adds zeros to the caller's collection.
            Int32 pageCount = caldata.Count * 2 / Usb3Device.PageLength;
            byte[] buf = new byte[2];
            UInt32 startAddr = ALC_ADDRESS;
            Int32 aryInx = 0;

            for (int loop = 0; loop < pageCount; loop++)
            {
                
                // Each page's flash address is set first, its 256 values are recorded, and then
                // the page is committed. Changing this order would commit data to the wrong page.
                startAddr = (uint)(ALC_ADDRESS + Usb3Device.PageLength * loop);
                if (!AlcSetAddress(startAddr))
                {
                    MessageBox.Show("Fail To Write ALC Address = 0x" + startAddr.ToString("X"), "ALC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                for (int i = 0; i < 256; i++)
                {

                    

                    // aryInx runs across pages, so page k covers values k × 256 to k × 256 + 255.
                    buf = BitConverter.GetBytes(caldata[aryInx]);
                    aryInx++;

                    if (!AlcRecordData16(buf))
                    {
                        MessageBox.Show("Fail To Write ALC Data Page = " + loop.ToString() + ", i = " + i.ToString(), "ALC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    // The percentage only advances once per page. The second argument shows the
                    // value's position within the current page.
                    background.ReportProgress((loop * 100) / pageCount, i.ToString() + "/" + 256.ToString());
                }
                if (!AlcWritePage())
                {
                    MessageBox.Show("Fail To Write ALC Page at Address = 0x" + startAddr.ToString("X"), "ALC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                background.ReportProgress((loop * 100) / pageCount);
            }

            background.ReportProgress(100);
            return true;
        }

        /// <summary>
        /// Only the low three bytes of address are sent, so the same 16,777,216 limit applies as in
        /// AlcSetAddress.
        /// </summary>
        Boolean AlcReadData16(UInt32 address, out Int16 data)
        {
            data = 0;

            byte[] addr = BitConverter.GetBytes(address);
            byte[] mcucmd = new byte[4];

            mcucmd[0] = CAL_READINT;
            mcucmd[1] = addr[0];
            mcucmd[2] = addr[1];
            mcucmd[3] = addr[2];

            UInt32 res = 0;
            if (!WriteMcu32(mcucmd, out res))
            {
                return false;
            }
            // The value sits in bytes 1..2 of the reply. Dividing by 256 drops byte 0, and the
            // cast keeps the low 16 bits.
            data = (Int16)(res / 256);

            return true;
        }

        /// <summary>
        /// Reads back one value for each entry of alcArray. It stops at the first read failure or
        /// mismatch, and each shows its own message. Trace: entry 5 is read from 81920 + 10 =
        /// 81930.
        /// </summary>
        public Boolean AlcCheckData(Collection<Int16> alcArray, BackgroundWorker background)
        {
            Int32 count = alcArray.Count;
            Int16 data = 0;
            UInt32 address = 0;
            for (int loop = 0; loop < count; loop++)
            {
                // The read-back addresses are byte addresses, two per value, starting at
                // ALC_ADDRESS. Check with the padded collection to cover the zeros that were
                // written.
                address = (uint)(ALC_ADDRESS + loop * 2);
                
                if (!AlcReadData16(address, out data))
                {
                    MessageBox.Show("Fail To Read Data at Addr = 0x" + address.ToString("X"), "ALC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (data != alcArray[loop])
                {
                    MessageBox.Show("Wrong Data at Addr = 0x" + address.ToString("X"), "ALC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                background.ReportProgress((loop * 100) / count, (loop.ToString() + "/" + count.ToString()));
            }
            background.ReportProgress(100);
            return true;            
        }

        /// <summary>
        /// Byte 1 is the value's position within the page, 0 to 255, and bytes 2..3 hold the Int16
        /// little-endian. A zero reply counts as failure.
        /// </summary>
        Boolean QmcRecord16(byte index, Int16 data)
        {
            byte[] val = BitConverter.GetBytes(data);
            byte[] mcucmd = new byte[4];

            mcucmd[0] = QMC_RECORD;
            mcucmd[1] = index;
            mcucmd[2] = val[0];
            mcucmd[3] = val[1];

            UInt32 res = 0;
            if (!WriteMcu32(mcucmd, out res))
            {
                return false;
            }
            if (res > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Commits the 256 staged values as page pageofs. pageofs is a byte, so at most 256 pages
        /// can be addressed. The private direct write sends the opcode unchanged, and the reply is
        /// read between two PageDelay waits.
        /// </summary>
        Boolean QmcPageAddress(byte pageofs)
        {
            byte[] mcucmd = new byte[4];

            mcucmd[0] = QMC_PAGEADDR;
            mcucmd[1] = pageofs;

            if (!WriteMcuDirect(mcucmd))
            {
                return false;
            }
            Thread.Sleep(PageDelay);

            UInt32 data = 0;
            if (!ReadMcu(ref data))
            {
                return false;
            }
            Thread.Sleep(PageDelay);

            if (data > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Trace: 100 rows of six values make 600 values, padded to 768. totalPage is then 768 × 2
        /// / 512 = 3, and count walks 0..767 across pages 0, 1 and 2.
        /// </summary>
        public Boolean QmcWriteData(Collection<Int16> dat, BackgroundWorker background)
        {
            background.ReportProgress(0);

            while (dat.Count % 256 > 0)
            {
                dat.Add(0);
            }
            // 256 = 512/2
            Int32 totalPage = (dat.Count) * 2 / Usb3Device.PageLength;

            int count = 0;
            for (int pageofs = 0; pageofs < totalPage; pageofs++)
            {
                for (int i = 0; i < 256; i++)
                {
                    // Values are staged by their index within the page, and QmcPageAddress then
                    // commits the staged page.
                    if (!QmcRecord16((byte)i, dat[count]))
                    {

                        MessageBox.Show("Fail To Set QMC Data: [" + i.ToString() + "] = " + dat[i].ToString(), "CAL", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        return false;
                    }
                    count++;
                    // As in AlcWriteData, the percentage only moves once per page.
                    background.ReportProgress((pageofs * 100) / totalPage, (i.ToString() + "/" + 256.ToString()));
                }
                if (!QmcPageAddress((byte)pageofs))
                {
                    MessageBox.Show("Fail To Page QMC Data at page = " + pageofs.ToString(), "CAL", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    return false;
                }
                background.ReportProgress((pageofs * 100) / totalPage);
            }

            background.ReportProgress(100);
            return true;
        }

        /// <summary>
        /// Callers pass a value index, not a byte count. It is sent little-endian in bytes 1..2, so
        /// indices up to 65535 can be reached.
        /// </summary>
        Boolean QmcReadData16(UInt16 byteofs, out Int16 data)
        {
            data = 0;

            byte[] addr = BitConverter.GetBytes(byteofs);
            byte[] mcucmd = new byte[4];

            mcucmd[0] = QMC_READ16;
            mcucmd[1] = addr[0];
            mcucmd[2] = addr[1];
            mcucmd[3] = 0;

            UInt32 res = 0;
            if (!WriteMcu32(mcucmd, out res))
            {
                return false;
            }
            byte[] buf = BitConverter.GetBytes(res);
            // The Int16 is read from reply bytes 1..2, and byte 0 is skipped.
            data = BitConverter.ToInt16(buf, 1);
            return true;
        }

        /// <summary>
        /// Reads back every entry of dat by index and stops at the first read failure or mismatch.
        /// QmcWriteData pads the caller's collection in place, so passing the same collection here
        /// also checks the padding zeros.
        /// </summary>
        public Boolean QmcCheckData(Collection<Int16> dat, BackgroundWorker background)
        {
            background.ReportProgress(0);
            Int16 data = 0;
            for (int i = 0; i < dat.Count; i++)
            {
                // The read offset is a value index cast to UInt16. The table should fit in 65536
                // entries.
                if (!QmcReadData16((UInt16)i, out data))
                {

                    MessageBox.Show("Fail To Read QMC Data at i = " + i.ToString(), "CAL", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    return false;
                }
                if (data != dat[i])
                {
                    MessageBox.Show("Incorrect Value i = " + i.ToString() + "[ " + data.ToString() + "/" + dat[i].ToString()+ " ]");
                    return false;
                }

                background.ReportProgress((i * 100) / dat.Count, (i.ToString() + "/" + dat.Count.ToString()));

            }

            background.ReportProgress(100);

            return true;
        }

        /// <summary>
        /// The locals hide the public correction fields, so iOfs, qOfs, iGain, qGain and Qmcphase
        /// keep whatever they held, and only Qmc_Pwr_Ofs is reset. The output command then goes
        /// through the checked path with the current OUTPUT flag.
        /// </summary>
        public Boolean SetOutputWithoutQmc()
        {
            // These are neutral correction values. The gain of 1920 is used where no table is
            // applied.
            Int16 iOfs = 0;
            Int16 qOfs = 0;
            Int16 iGain = 1920;
            Int16 qGain = 1920;
            Int16 phase = 0;
            Qmc_Pwr_Ofs = 0;

            
            if (!QmcSetOfs(iOfs, qOfs))
                return false;
            if (!QmcSetCor(iGain, qGain, phase))
                return false;
            if (!SetQmcPwrOfs())
                return false;

            byte[] mcucmd = new byte[4];

            mcucmd[0] = RF;
            if (OUTPUT)
            {
                mcucmd[1] = 1;
            }
            else
            {
                mcucmd[1] = 0;
            }
            return this.WriteMcu(mcucmd, "Fail To Set Output.");
        }
        /// <summary>
        /// Reads the six values of one row as six separate MCU round trips into the public fields.
        /// A read failure returns false with the earlier fields already updated and nothing sent to
        /// the DAC.
        /// </summary>
        public Boolean BbgCorrection()
        {
            // The QMC table holds six Int16 values per 25 MHz step, starting at QMC_FREQ_MIN.
            // Example: 900 MHz gives (900M-400M)/25M = 20, then an offset of 120. A frequency
            // below 400 MHz, or none set, takes the first step.
            ushort inx = (ushort)(((FREQUENCY > QMC_FREQ_MIN ? FREQUENCY - QMC_FREQ_MIN : 0)) / 25000000);
            inx *= 6;
            if (!QmcReadData16(inx, out iOfs))
            {
                MessageBox.Show("Fail To Retrive QMC Correction iOFS Data", "QMC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            inx++;
            if (!QmcReadData16(inx, out qOfs))
            {
                MessageBox.Show("Fail To Retrive QMC Correction qOFS Data", "QMC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            inx++;
            if (!QmcReadData16(inx, out iGain))
            {
                MessageBox.Show("Fail To Retrive QMC Correction iGain Data", "QMC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            inx++;
            if (!QmcReadData16(inx, out qGain))
            {
                MessageBox.Show("Fail To Retrive QMC Correction qGain Data", "QMC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            inx++;
            if (!QmcReadData16(inx, out Qmcphase))
            {
                MessageBox.Show("Fail To Retrive QMC Correction Qmcphase Data", "QMC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            inx++;
            if (!QmcReadData16(inx, out QmcPwr))
            {
                MessageBox.Show("Fail To Retrive QMC Correction QmcPwr Data", "QMC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            
            // Correction is enabled in the DAC before the new offset, gain and phase are written.
            // QmcEnable reads dacreg[1], so a waveform must already be loaded.
            if (!QmcEnable())
                return false;

            // The table's power value is copied here before SetQmcPwrOfs sends it.
            Qmc_Pwr_Ofs = QmcPwr;
            
            if (!QmcSetOfs(iOfs, qOfs))
                return false;
            if (!QmcSetCor(iGain, qGain, Qmcphase))
                return false;
            if (!SetQmcPwrOfs())
                return false;

            return true;
        }

        /// <summary>
        /// dacreg[1] must exist, so with fewer than two loaded registers the index throws. The
        /// combined word goes out through DacSpiWrite with no pause.
        /// </summary>
        public Boolean QmcEnable()
        {
            UInt32 data = dacreg[1];

            // Two enable bits are ORed onto the register value taken from the waveform file, and
            // the other bits of that register are kept.
            data |= 0x008000;// 0b1000 0000 0000 0000;
            data |= 0x2000;//0b0010 0000 0000 0000;
            return DacSpiWrite(data);
        }

        /// <summary>
        /// Positive values pass through unmasked, so the largest positive input that stays inside
        /// the field is mask − 1.
        /// </summary>
        Int32 Get2sValue(Int32 val, Int32 mask)
        {
            Int32 ret = 0;
            if (val >= 0)
            {
                ret = val;
            }
            else
            {
                // Negative values become mask+val, which is two's complement within the field
                // width. Example: -5 with mask 0x2000 gives 0x1FFB. A value at or below -mask
                // gives a negative result.
                ret = mask + val;
            }

            return ret;
        }

        public Boolean QmcSetOfs(Int32 iOfs, Int32 qOfs)
        {
            UInt32 data = 0x98000;
            data += (ushort)Get2sValue(qOfs, QMC_OFS_MASK);
            UInt32 data1 = 0x80000;
            data1 += (ushort)Get2sValue(iOfs, QMC_OFS_MASK);

            if (!DacSpiWrite(data))
            {
                MessageBox.Show("Fail To Set QMC OFS(Q)", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            Thread.Sleep(5);

            if (!DacSpiWrite(data1))
            {
                MessageBox.Show("Fail To Set QMC OFS(I)", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            Thread.Sleep(5);

            return true;
        }

        public Boolean QmcSetCor(Int16 iGain, Int16 qGain, Int16 phase)
        {
            UInt32 data = 0xC0000;
            data += (ushort)Get2sValue(iGain, QMC_Gain_MASK);

            if (!DacSpiWrite(data))
            {
                MessageBox.Show("Fail To Set QMC Gain(I)", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            Thread.Sleep(5);
            UInt32 data1 = 0xD0000;
            data1 += (ushort)Get2sValue(qGain, QMC_Gain_MASK);

            if (!DacSpiWrite(data1))
            {
                MessageBox.Show("Fail To Set QMC Gain(Q)", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            Thread.Sleep(5);
            return QmcSetPhase(phase);
        }

        /// <summary>
        /// Example: phase -1 becomes 0xFFF, so the word is 0x103000 + 0xFFF = 0x103FFF.
        /// </summary>
        public Boolean QmcSetPhase(Int32 phase)
        {
            // Phase uses the same 0x1000 field width as gain.
            UInt32 data = 0x103000;
            data += (ushort)Get2sValue(phase, QMC_Phase_MASK);

            if (!DacSpiWrite(data))
            {
                MessageBox.Show("Fail To Set QMC Phase", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            Thread.Sleep(5);
            return true;
        }

        /// <summary>
        /// FREQUENCY is stored before anything is sent, so it holds the requested value even if the
        /// write fails. Example: 1,000,000,000 has bytes 00 CA 9A 3B 00 00, which give the commands
        /// 15 00 CA 9A and 14 3B 00 00. The reply is read after WRDelay, but its value is not
        /// checked.
        /// </summary>
        public Boolean SetFrequency(UInt64 f)
        {
            FREQUENCY = f;
            byte[] data = System.BitConverter.GetBytes(f);
            // The shuffle builds two four-byte MCU commands. FREQ_L (0x15) goes with frequency
            // bytes 0..2 and FREQ_H (0x14) with bytes 3..5. Only 48 bits of f are sent, and
            // WriteMcu splits the eight bytes into these two commands in that order.
            data[7] = data[5];
            data[6] = data[4];
            data[5] = data[3];
            data[4] = FREQ_H;
            data[3] = data[2];
            data[2] = data[1];
            data[1] = data[0];
            data[0] = FREQ_L;
            if (!WriteMcu(data))
            {
                MessageBox.Show("Fail To Set Frequency", "Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            UInt32 res = 0;
            Thread.Sleep(WRDelay);
            if (!ReadMcu(ref res))
            {
                return false;
            }
            return true;
            
        }

        /// <summary>
        /// POWER is stored before the write. Example: -1000 is 0xFFFFFC18, so the command is 16 00
        /// 18 FC. As in SetFrequency, the reply is read after WRDelay and its value is not used.
        /// </summary>
        public Boolean SetPower(Int32 p)
        {
            POWER = p;
            byte[] data = BitConverter.GetBytes(p);
            // Only the low 16 bits of p are sent, with byte 0 at data[2] and byte 1 at data[3].
            // Values outside the Int16 range are truncated, and negative values rely on two's
            // complement in those two bytes.
            data[3] = data[1];
            data[2] = data[0];
            data[1] = 0;
            data[0] = RFPOWER;
            if (!WriteMcu(data))
            {
                MessageBox.Show("Fail To Set Power", "Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            UInt32 res = 0;
            Thread.Sleep(WRDelay);
            if (!ReadMcu(ref res))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// QueryOvp returns true even when the limit is reached. It sets OVP and shows a notice,
        /// and the output command below is still sent.
        /// </summary>
        public Boolean SetOutput()
        {
            // In baseband mode, turning the output on first applies QMC correction and, unless
            // MuteOVP is set, checks the power limit.
            if (BBG)
            {
                if (OUTPUT)
                {
                    
                    if (!BbgCorrection())
                    {
                        MessageBox.Show("Fail To Set Peform QMC Correction.", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    if (!MuteOVP)
                    {
                        if (!QueryOvp())
                        {
                            MessageBox.Show("Fail To Query Power Limit.", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                                
                        }
                    }

                }
            }
            byte[] mcucmd = new byte[4];

            mcucmd[0] = RF;
            if (OUTPUT)
            {
                mcucmd[1] = 1;
            }
            else
            {
                mcucmd[1] = 0;
            }
            return this.WriteMcu(mcucmd, "Fail To Set Output.");
        }

        /// <summary>
        /// Uses the direct path with a message, which adds 0x80 to byte 0. The opcode sent is
        /// therefore 0x97, and no reply is read.
        /// </summary>
        public Boolean SetMod(Boolean on_off)
        {
            byte[] mcucmd = new byte[4];

            mcucmd[0] = MOD;
            if (on_off)
            {
                mcucmd[1] = 1;
            }
            else
            {
                mcucmd[1] = 0;
            }
            return this.WriteMcuDirect(mcucmd, "Fail To Set Modulation.");
        }

        /// <summary>
        /// Unlike SetMod, this uses the checked path, so the MCU reply must pass CheckMcuRead.
        /// </summary>
        public Boolean SetRef()
        {
            byte[] mcucmd = new byte[4];

            mcucmd[0] = REF;
            if (this.EXTREF)
            {
                mcucmd[1] = 1;
            }
            else
            {
                mcucmd[1] = 0;
            }

            return this.WriteMcu(mcucmd, "Fail To Set REF.");
        }

        /// <summary>
        /// The 5 ms pause comes before the command is built, which spaces out consecutive setting
        /// calls.
        /// </summary>
        public Boolean SetVca0(Int32 val)
        {
            Thread.Sleep(5);
            byte[] mcucmd = new byte[4];
            // Only the low 24 bits of val are sent, in little-endian order.
            byte[] data = BitConverter.GetBytes(val);
            mcucmd[0] = VCA0;
            mcucmd[1] = data[0];
            mcucmd[2] = data[1];
            mcucmd[3] = data[2];

            return this.WriteMcu(mcucmd, "Fail To Set VCA0.");
         }

        /// <summary>
        /// Same layout as SetVca0, with the VCA1 opcode.
        /// </summary>
        public Boolean SetVca1(Int32 val)
        {
            Thread.Sleep(5);
            byte[] mcucmd = new byte[4];
            byte[] data = BitConverter.GetBytes(val);
            mcucmd[0] = VCA1;
            mcucmd[1] = data[0];
            mcucmd[2] = data[1];
            mcucmd[3] = data[2];

            return this.WriteMcu(mcucmd, "Fail To Set VCA1.");
        }

        /// <summary>
        /// Same layout as SetVca0, with the DSA opcode.
        /// </summary>
        public Boolean SetDsa(Int32 val)
        {
            Thread.Sleep(5);
            byte[] mcucmd = new byte[4];
            byte[] data = BitConverter.GetBytes(val);
            mcucmd[0] = DSA;
            mcucmd[1] = data[0];
            mcucmd[2] = data[1];
            mcucmd[3] = data[2];

            return this.WriteMcu(mcucmd, "Fail To Set DSA.");
        }
        /// <summary>
        /// 512 bytes: the TF page size and the page unit of the ALC and QMC tables.
        /// </summary>
        public const Int32 PageLength = 512;
        public const byte WFMINFO = 0x1a;
        public const byte DELWFM = 0x1b;
        public const byte WFMCLR = 0x1C;

        /// <summary>
        /// Copies at most one page from buf, starting at startindex, into a fresh zeroed page and
        /// always writes all 512 bytes. A shorter length leaves the rest of the page zero.
        /// </summary>
        public Boolean SWriteTF(byte[] buf, UInt32 tfaddress, Int32 startindex, Int32 length)
        {
            byte[] tempbuf = new byte[PageLength];
            int templen = (length > PageLength) ? PageLength : length;
            Array.Copy(buf, startindex, tempbuf, 0, templen);
            if (TFWrite(Handel, tfaddress, tempbuf) == 1)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The buffer and page count go straight to the native call.
        /// </summary>
        public Boolean WriteTFPages(byte[] tfbuf, UInt32 tfaddress, UInt32 pages)
        {
            if (TFWritePages(Handel, tfaddress, pages, tfbuf) == 1)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Success here means the native read returned exactly PageLength, not 1. Only the first
        /// length bytes, up to one page, are copied into buf at startindex.
        /// </summary>
        public Boolean SReadTF(UInt32 tfaddress, byte[] buf, int startindex, Int32 length)
        {
            byte[] tempbuf = new byte[PageLength];
            int templen = (length > PageLength) ? PageLength : length;
            if (TFRead(Handel, tfaddress, tempbuf) != PageLength)
            {
                return false;
            }
            Array.Copy(tempbuf, 0, buf, startindex, templen);
            return true;
        }
        public Boolean ReadTFPages(byte[] tfbuf, UInt32 tfaddress, UInt32 pages)
        {
            if (TFReadPages(Handel, tfaddress, pages, tfbuf) == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Waveform power offset relative to Wfm_Pwr_REF. LoadWfmFile sets it and SetWfmPwrOfs
        /// sends it.
        /// </summary>
        private Int16 Wfm_Pwr_Ofs = 0;
        const Int32 Wfm_Pwr_REF = 8847;// 22.8830 * 512;
        /// <summary>
        /// Opcode of the clock command built by SetClock.
        /// </summary>
        const byte DACINX = 18;
        /// <summary>
        /// Set by PlayWfm and used by BbgStart as the range the DAC plays.
        /// </summary>
        UInt32 addr_start = 0;
        UInt32 addr_stop = 0;
        /// <summary>
        /// Byte count of the last upload by WriteWFM. PlayWfm derives addr_stop from it.
        /// </summary>
        UInt64 waveformlength = 0;
        /// <summary>
        /// DacClock and DacInx come from the waveform header at offsets 16 and 32.
        /// </summary>
        UInt64 DacClock = 0;
        UInt64 DacInx = 0;
        /// <summary>
        /// Samples of the loaded waveform as Int16 values, which WriteWFM uploads.
        /// </summary>
        Collection<Int16> data = new Collection<Int16>();

        public Int32 WfmSampleCount
        {
            get
            {
                return data.Count;
            }
        }
        /// <summary>
        /// Holds the 512-byte header first and is then reused for the sample bytes.
        /// </summary>
        byte[] databuffer = null;

        

        /// <summary>
        /// A missing or locked file throws from the FileStream constructor before any check runs. A
        /// file shorter than 512 bytes, or one without the "#WFM" tag, returns after a message and
        /// leaves the previous samples and registers untouched.
        /// </summary>
        public void LoadWfmFile(string filename)
        {
            

            // The stream is closed only on the paths shown. An exception in between leaves the
            // file open.
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs, new UTF8Encoding());
            br.BaseStream.Seek(0, SeekOrigin.Begin);
            if (br.BaseStream.Length < 512)
            {
                MessageBox.Show("Invalidate WaveForm Format", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Information);
                br.Close();
                fs.Close();
                return;
            }
            databuffer = br.ReadBytes(512);
            // The file must start with "#WFM" followed by a 512-byte header: length at 8, DAC
            // clock at 16, DacInx at 32, register count at 48, registers from 64, and power offset
            // at 256.
            if (databuffer[0] == '#' && databuffer[1] == 'W' && databuffer[2] == 'F' && databuffer[3] == 'M')
            {

                UInt64 len = BitConverter.ToUInt64(databuffer, 8);
                DacClock = BitConverter.ToUInt64(databuffer, 16);
                // dacclk keeps the low four bytes of the same header field. PlayWfm passes it to
                // ConfigClk as a 32-bit value.
                Array.Copy(databuffer, 16, dacclk, 0, 4);

                DacInx = BitConverter.ToUInt64(databuffer, 32);

                UInt64 regcount = BitConverter.ToUInt64(databuffer, 48);
                // The register list is rebuilt from scratch for each file.
                dacreg.Clear();
                UInt32 reg = 0;
                // The register count comes from the file. More than 48 registers would read past
                // the 512-byte header and throw.
                for (UInt32 i = 0; i < regcount; i++)
                {
                    reg = BitConverter.ToUInt32(databuffer, 64 + (int)i * 4);
                    dacreg.Add(reg);
                }
                // The power offset is stored relative to Wfm_Pwr_REF, which is 8847, so a header
                // value of 8847 gives 0. The Int16 cast drops the high bits of the header's Int32.
                Wfm_Pwr_Ofs = (Int16)(BitConverter.ToInt32(databuffer, 256));
                Wfm_Pwr_Ofs -= Wfm_Pwr_REF;
                // len is cast to Int32 and taken as a byte count.
                Int32 bytelen = (Int32)len;
                // ReadBytes returns fewer bytes than asked if the file is short, so the loop may
                // get fewer samples than len implies.
                databuffer = br.ReadBytes(bytelen);
                data.Clear();
                // An odd trailing byte is ignored, because the loop only reads whole Int16 pairs.
                for (int i = 0; i < databuffer.Length / 2; i++)
                {
                    data.Add(BitConverter.ToInt16(databuffer, 2 * i));
                }
            }
            else
            {
                MessageBox.Show("Invalidate WaveForm Format", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Information);
                br.Close();
                fs.Close();
                return;
            }
            br.Close();
            fs.Close();

            // Sent only after a successful parse, because both rejection paths return earlier.
            SetWfmPwrOfs();
        }

        

        /// <summary>
        /// Packs the samples little-endian into one byte array and uploads it to DDR from address 0
        /// through the chunked WriteDDR. Progress is reported every 65536 samples, scaled into 10
        /// to 90 percent.
        /// </summary>
        private Boolean WriteWFM(BackgroundWorker backgroundWorker1)
        {
            byte[] DataBuf = new byte[data.Count * 2];
            byte[] temp = new byte[2];

            for (int i = 0; i < data.Count; i++)
            {
                temp = System.BitConverter.GetBytes(data[i]);

                DataBuf[2 * i + 0] = temp[0];
                DataBuf[2 * i + 1] = temp[1];

                if (i % 65536 == 0)
                {
                    backgroundWorker1.ReportProgress(10 + (i * 80) / data.Count);
                }
            }

            // addr_stop below is derived from this length.
            waveformlength = (UInt64)DataBuf.Length;
            // waveformlength keeps the full byte count, even when a tail under 64 bytes is not
            // uploaded.
            return WriteDDR(0, DataBuf, waveformlength);

        }

        /// <summary>
        /// Builds an eight-byte clock command from DacInx and a rate derived from dacreg[7],
        /// dacreg[8] and DacClock. The result of the write is not returned, so PlayWfm continues
        /// whether it worked or not.
        /// </summary>
        private void SetClock()
        {
            // This local hides the sample collection field of the same name.
            byte[] data = new byte[8];
            data[0] = DACINX;
            // Only the low byte of DacInx is sent.
            data[1] = (byte)(DacInx);
            // clk starts as dacreg[8] minus 1376256 (0x150000), and the shift below puts it in
            // bits 16 and up. A dacreg[8] not above 1376256 gives zero, and the clk > 0 test
            // then fails.
            UInt64 clk = dacreg[8] > 1376256 ? dacreg[8] - 1376256 : 0;
            if (clk > 0)
            {
                clk <<= 16;
                // dacreg[7] minus 1310720 (0x140000) fills the low 16 bits, so clk is a 32-bit
                // value built from two 16-bit fields of the waveform file's DAC register list.
                // This needs at least nine entries in dacreg, or the index throws.
                clk += dacreg[7] - 1310720;
                // 0x100000000 / clk is a 64-bit division. A combined value of zero throws
                // DivideByZeroException. Example: clk = 0x8000_0000 gives 2, and DacClock / 2 is
                // then sent as the rate.
                clk = 0x100000000 / clk;
                clk = DacClock / clk;
            }

            // Only the low six bytes of clk are copied, after the DACINX opcode and the DacInx
            // byte, so the command is exactly eight bytes.
            Array.Copy(BitConverter.GetBytes(clk), 0, data, 2, 6);

            // The direct path sets the top bit of the opcode, data[0] += 0x80, before the two
            // four-byte chunks go out.
            WriteMcuDirect(data, "Fail To Set Clock.");
        }


        /// <summary>
        /// Returns true only after the whole link sequence and the read of the MCU link command's
        /// reply have succeeded.
        /// </summary>
        Boolean ReLink(BackgroundWorker backgroundWorker1)
        {
            byte[] buf = new byte[PageLength];
            byte[] ack = new byte[4];
            

            // This is the same relink sequence as Open, but with a 150 ms reset and 25 ms pauses,
            // and the TF check always runs.
            if (RestDevice(Handel, 150) != 1)
            {
                MessageBox.Show("Unable To Reset Device.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            Linked = false;
            Thread.Sleep(5);
            Array.Clear(ack, 0, 4);
            if (LinkDevice(Handel, ack) != 1)
            {
                Linked = false;
                MessageBox.Show("Unable To Link Device.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            else
            {
                Linked = true;
            }
            if (TrimToString(ack) != "ACK")
            {
                MessageBox.Show("Incorrect Link Ack.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            


            Int32 status = TFRead(Handel, 0, buf);
            Int32 count = 0;
            Int32 maxcount = 25;
            while (status < 0)
            {
                Thread.Sleep(25);
                if (RestDevice(Handel, 150) != 1)
                {
                    MessageBox.Show("Unable To Reset Device.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }
                Linked = false;
                Thread.Sleep(25);
                Array.Clear(ack, 0, 4);
                if (LinkDevice(Handel, ack) != 1)
                {
                    Linked = false;
                    MessageBox.Show("Unable To Link Device.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }
                else
                {
                    Linked = true;
                }
                if (TrimToString(ack) != "ACK")
                {
                    MessageBox.Show("Incorrect Link Ack.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }
                
                status = TFRead(Handel, 0, buf);
                
                count++;
                if (count > maxcount)
                {
                    MessageBox.Show("Fail To Read TF Memory!", "Memory", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            Thread.Sleep(5);


            if (!ReadReg())
            {
                MessageBox.Show("Fail To Read USB Reg.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            if (!GetDeviceConfig())
            {
                MessageBox.Show("Fail To Get USB Config.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            byte[] link = new byte[4];
            link[0] = 0;
            link[1] = 1;
            link[2] = 2;
            link[3] = 3;

            if (!WriteMcu(link))
            {
                MessageBox.Show("Fail To Send Link Cmd.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            Thread.Sleep(this.WRDelay);
            Thread.Sleep(this.WRDelay);
            Thread.Sleep(this.WRDelay);
            UInt32 res = 0;
            if (!ReadMcu(ref res))
            {
                MessageBox.Show("Fail To Read Link Cmd.", "USB Device Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A failure at any step shows a message and returns without undoing the earlier steps.
        /// When the upload fails, that message comes from the DDR write. Progress reaches 100 only
        /// when BbgStart succeeds.
        /// </summary>
        public void PlayWfm(BackgroundWorker backgroundWorker1)
        {
            // The order is clock, PLL, waveform upload, DAC control and reset, register setup,
            // then start. BbgStart also runs QMC correction, which needs FREQUENCY and dacreg.
            SetClock();
            Thread.Sleep(10);
            // dacclk holds the low four bytes of the header's DAC clock, so a clock beyond the
            // UInt32 range is cut.
            UInt32 clk = BitConverter.ToUInt32(dacclk, 0);
            // The phase argument is fixed at 50 here.
            if (!ConfigClk(clk, (uint)DacInx, 50))
            {
                MessageBox.Show("Fail To Config BBG Clock", "BBG CLK", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return;
            }
            if (!WriteWFM(backgroundWorker1))
            {
                return;
            }

            if (!DacControl())
            {
                MessageBox.Show("Fail At BBG Control", "BBG Control", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return;
            }



            if (!DacReset())
            {
                MessageBox.Show("Fail To BBG RST", "BBG RST", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return;
            }
            Thread.Sleep(5);
            // These two register writes go through the pausing wrapper, and their Boolean results
            // are discarded, so playback continues even if they fail.
            WriteReg(0x16, 6);
            WriteReg(0x15, 0X2000);

            if (!SetDAC(0x4))
            {
                MessageBox.Show("Fail At BBG Control", "BBG Control", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return;
            }
            // Registers are written in file order, with 2 ms before each write.
            for (int r = 0; r < dacreg.Count; r++)
            {
                Thread.Sleep(2);
                if (!DacSpiWrite(dacreg[r]))
                {
                    MessageBox.Show("Fail At BBG Control", "BBG Control", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    return;
                }
                // After the twelfth register (index 11), the DAC is switched to mode 0xb before
                // the remaining registers are written.
                if (r == 11)
                {
                    if (!SetDAC(0xb))
                    {
                        MessageBox.Show("Fail At BBG Control", "BBG Control", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        return;
                    }
                }
            }

            // Example: a 16384-byte upload gives 16384 / 8 − 8 = 2040. This is also the device
            // address WriteDDR used for the last 64-byte block, 255 × 8.
            addr_start = 0;
            // The stop address is in the same 8-byte units, minus 8, which points at the start of
            // the last 64-byte block.
            addr_stop = (uint)(waveformlength / 8);
            addr_stop -= 8;

            Thread.Sleep(5);
            if (!BbgStart())
            {
                return;
            }
             backgroundWorker1.ReportProgress(100);

        }

        /// <summary>
        /// True when the last parsed waveform header supplied at least one DAC register.
        /// </summary>
        public Boolean CheckBbg()
        {
            if (dacreg == null || dacreg.Count == 0)
                return false;

            return true;
        }

        /// <summary>
        /// BBG is set once the DAC acknowledges the start and before correction runs, so a
        /// correction failure returns false with BBG already true. Exceptions, such as a missing
        /// dacreg entry in QmcEnable, are caught and reported only as false.
        /// </summary>
        Boolean BbgStart()
        {

            try
            {
                Thread.Sleep(10);
                String msg;
                if (!StartDAC(addr_start, addr_stop, out msg))
                {
                    MessageBox.Show("Input String Format Invalidate or Device Not Linked. \n" + msg, "Fail Start DAC", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    return false;
                }

                BBG = true;
                
                if (!BbgCorrection())
                {
                    MessageBox.Show("Fail To Set Peform QMC Correction", "BBG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The warning appears only when more than one sample is loaded. BBG is cleared only after
        /// a "STOP" reply.
        /// </summary>
        public Boolean BbgStop()
        {
            try
            {
                String msg;
                if (!StopDAC(out msg))
                {
                    if (this.WfmSampleCount > 1)
                    {
                        MessageBox.Show("Device May Not Linked. \n" + msg, "Stop BBG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return false;
                }

                BBG = false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each native writer takes only the handle; no waveform data is passed from here.
        /// </summary>
        public Boolean LoadWaveform()
        {
            // Only indices 1 to 3 load a waveform. Any other value shows a warning and returns
            // false.
            switch (this.WaveFormIndex)
            {
                case 1:
                    if (Write_Wavwform1(Handel) != 1)
                    {
                        return false;
                    }
                    break;
                case 2:
                    if (Write_Wavwform2(Handel) != 1)
                    {
                        return false;
                    }
                    break;
                case 3:
                    if (Write_Wavwform3(Handel) != 1)
                    {
                        return false;
                    }
                    break;
                default:
                    MessageBox.Show("Invalidate WaveForm, No Actions Maked.", "Waveform", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True from a successful DAC start in BbgStart until a "STOP" reply in BbgStop. SetOutput
        /// reads it to decide whether to run QMC correction.
        /// </summary>
        public Boolean BBG;
        /// <summary>
        /// Selects the native waveform writer in LoadWaveform. Only the values 1, 2 and 3 are
        /// handled.
        /// </summary>
        public Int32 WaveFormIndex;
        public  void SinWaveBuilder(int nop_cycle, int num_samples)
        {
            
            ushort[] iwave_data = new ushort[num_samples];

            ushort[] qwave_data = new ushort[num_samples];
            byte[] temp = new byte[2];
            
            for (int n = 0; n < num_samples; n++)
            {
                /******  THIS IS THE FUNCTION WERE WE CAN DEFINE THE WAVEFORM *****/
                iwave_data[n] = (ushort)((32767 * Math.Cos(2.0 * Math.PI * n / nop_cycle) + 32768));
                qwave_data[n] = (ushort)((32767 * Math.Sin(2.0 * Math.PI * n / nop_cycle) + 32768));
                temp = BitConverter.GetBytes(iwave_data[n]);
                writeBuf[4 * n + 0] = temp[0];
                writeBuf[4 * n + 1] = temp[1];

                temp = BitConverter.GetBytes(qwave_data[n]);

                writeBuf[4 * n + 2] = temp[0];
                writeBuf[4 * n + 3] = temp[1];

            }
            
        }

        /// <summary>
        /// Same formula and byte layout as SinWaveBuilder, but the values pass through short
        /// instead of ushort before their bytes are stored.
        /// </summary>
        public void SinWaveBuilder2(int nop_cycle, int num_samples)
        {
            

            short[] iwave_data = new short[num_samples];

            short[] qwave_data = new short[num_samples];
            byte[] temp = new byte[2];

            for (int n = 0; n < num_samples; n++)
            {
                /******  THIS IS THE FUNCTION WERE WE CAN DEFINE THE WAVEFORM *****/
                iwave_data[n] = (short)((32767 * Math.Cos(2.0 * Math.PI * n / nop_cycle) + 32768));
                qwave_data[n] = (short)((32767 * Math.Sin(2.0 * Math.PI * n / nop_cycle) + 32768));
                temp = BitConverter.GetBytes(iwave_data[n]);
                writeBuf[4 * n + 0] = temp[0];
                writeBuf[4 * n + 1] = temp[1];

                temp = BitConverter.GetBytes(qwave_data[n]);

                writeBuf[4 * n + 2] = temp[0];
                writeBuf[4 * n + 3] = temp[1];

            }

        }

        /// <summary>
        /// Builds the same samples as SinWaveBuilder into a new array of num_samples × 4 bytes
        /// instead of writeBuf, so it has no 4096-sample limit.
        /// </summary>
        public void SinWaveBuilder(int nop_cycle, int num_samples, out byte[] ar)
        {
            ar = new byte[num_samples*4];

            ushort[] iwave_data = new ushort[num_samples];

            ushort[] qwave_data = new ushort[num_samples];
            byte[] temp = new byte[2];
            
            for (int n = 0; n < num_samples; n++)
            {
                
                
                /******  THIS IS THE FUNCTION WERE WE CAN DEFINE THE WAVEFORM *****/
                iwave_data[n] = (ushort)((32767 * Math.Cos(2.0 * Math.PI * n / nop_cycle) + 32768));
                qwave_data[n] = (ushort)((32767 * Math.Sin(2.0 * Math.PI * n / nop_cycle) + 32768));
                
                temp = BitConverter.GetBytes(iwave_data[n]);
                ar[4 * n + 0] = temp[0];
                ar[4 * n + 1] = temp[1];

                temp = BitConverter.GetBytes(qwave_data[n]);

                ar[4 * n + 2] = temp[0];
                ar[4 * n + 3] = temp[1];

            }

        }
        /// <summary>
        /// Builds the same samples as the byte-array overload, with one collection entry per byte.
        /// </summary>
        public void SinWaveBuilder(int nop_cycle, int num_samples, out Collection<short> ar)
        {
            ar = new Collection<short>();

            ushort[] iwave_data = new ushort[num_samples];

            ushort[] qwave_data = new ushort[num_samples];
            byte[] temp = new byte[2];

            for (int n = 0; n < num_samples; n++)
            {


                /******  THIS IS THE FUNCTION WERE WE CAN DEFINE THE WAVEFORM *****/
                iwave_data[n] = (ushort)((32767 * Math.Cos(2.0 * Math.PI * n / nop_cycle) + 32768));
                qwave_data[n] = (ushort)((32767 * Math.Sin(2.0 * Math.PI * n / nop_cycle) + 32768));

                temp = BitConverter.GetBytes(iwave_data[n]);
                // Each sample is stored as four byte-valued entries, not two 16-bit values.
                ar.Add(temp[0]);
                ar.Add(temp[1]);

                temp = BitConverter.GetBytes(qwave_data[n]);

                ar.Add(temp[0]);
                ar.Add(temp[1]);

            }

        }
        /// <summary>
        /// Sends the whole command, waits 1 ms and reads one 32-bit reply. Commands longer than
        /// four bytes go out as several chunks, but only one reply is read.
        /// </summary>
        Boolean WriteMcu32(byte[] bCmd, out UInt32 res)
        {
            res = 0;
            if (bCmd.Length < 4)
                return false;
            if (!WriteMcu(bCmd))
            {
                return false;
            }
            
            // A 1 ms pause is left for the MCU to prepare its reply before it is read.
            Thread.Sleep(1);

            if (!ReadMcu(ref res))
            {
                return false;
            }
            



            return true;
        }

        /// <summary>
        /// Same as the overload above, with the wait chosen by the caller.
        /// </summary>
        Boolean WriteMcu32(byte[] bCmd, Int32 delay, out UInt32 res)
        {
            res = 0;
            if (bCmd.Length < 4)
                return false;
            if (!WriteMcu(bCmd))
            {
                return false;
            }

            Thread.Sleep(delay);

            if (!ReadMcu(ref res))
            {
                return false;
            }




            return true;
        }
        /// <summary>
        /// Low four bytes of the header's DAC clock field, filled by LoadWfmFile.
        /// </summary>
        byte[] dacclk = new byte[4];
    

        /// <summary>
        /// MCU opcodes placed in byte 0 of a command. WriteMcuDirect with a message adds 0x80 to
        /// the opcode it sends.
        /// </summary>
        public const byte MOD = 0x17;
        /// <summary>
        /// Output state that SetOutput and SetOutputWithoutQmc send with their command.
        /// </summary>
        public Boolean OUTPUT = false;
        /// <summary>
        /// When true, SetOutput skips the power-limit query.
        /// </summary>
        public Boolean MuteOVP = false;
        const byte RF = 0x18;
        /// <summary>
        /// Read by SetRef to choose the value of byte 1.
        /// </summary>
        public Boolean EXTREF = false;
        const byte REF = 0x19;
        const byte DSA = 0x23;
        const byte VCA0 = 0x24;
        const byte VCA1 = 0x25;

        const byte WFMOFS = 0x2F;
        const byte QMCOFS = 0x30;
        const byte Query_OVP = 0x31;
        /// <summary>
        /// Set by QueryOvp from the last limit query.
        /// </summary>
        public Boolean OVP = false;
        const byte Config_MMCM = 0x32;

        /// <summary>
        /// Example: the eight-byte command from SetFrequency goes out as two chunks, with one
        /// WRDelay of 25 ms between them by default. A failed chunk ends the loop, so the chunks
        /// after it are not sent.
        /// </summary>
        public Boolean WriteMcu(byte[] data)
        {
            byte[] mcuCmd = new byte[4];
            int count = 0;
            while (count < data.Length)
            {
                // A tail shorter than four bytes is zero-padded, so the MCU always receives whole
                // four-byte commands.
                if (data.Length - count < 4)
                {
                    Array.Clear(mcuCmd, 0, 4);
                    Array.Copy(data, count , mcuCmd, 0, (data.Length - count ));
                }
                else
                {
                    Array.Copy(data, count, mcuCmd, 0, 4);
                }
                if (WriteMcu(Handel, mcuCmd) != 1)
                {
                    return false;
                }
                
                count += 4;
                
                // The delay falls only between chunks, never after the last one. Callers that read
                // a reply add their own wait.
                if (count < data.Length)
                {
                    Thread.Sleep(this.WRDelay);
                }
            }

            return true;

        }

        /// <summary>
        /// Waits 1 ms after the write and then requires the MCU reply to pass CheckMcuRead. Either
        /// failure shows errString.
        /// </summary>
        public Boolean WriteMcu(byte[] data, String errString)
        {
            if (!this.WriteMcu(data))
            {
                MessageBox.Show(errString, "Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            Thread.Sleep(1);

            return this.CheckMcuRead(errString);

        }

        /// <summary>
        /// Private direct write: the opcode is sent unchanged and no reply is read. Example: a
        /// single four-byte command costs at least 200 + 25 = 225 ms with the default WRDelay.
        /// </summary>
        Boolean WriteMcuDirect(byte[] data)
        {
            byte[] mcuCmd = new byte[4];
            int count = 0;
            // Every direct write waits 200 ms first, plus WRDelay before each four-byte chunk. A
            // page write in the calibration loops therefore costs at least this long.
            Thread.Sleep(200);
            while (count < data.Length)
            {
                if (data.Length - count < 4)
                {
                    Array.Clear(mcuCmd, 0, 4);
                    Array.Copy(data, count, mcuCmd, 0, (data.Length - count));
                }
                else
                {
                    Array.Copy(data, count, mcuCmd, 0, 4);
                }
                    
                Thread.Sleep(this.WRDelay);
                if (WriteMcuDirect(Handel, mcuCmd) != 1)
                {
                    return false;
                }
                count += 4;
            }

            return true;

        }

        public Boolean WriteMcuDirect(byte[] data, String errString)
        {
            // Setting the top bit of the first byte marks the command as direct. This changes the
            // caller's array in place, so passing the same array twice adds 0x80 twice.
            data[0] += 0x80;

            if (!this.WriteMcuDirect(data))
            {
                MessageBox.Show(errString, "Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            
            return true;

        }
        /// <summary>
        /// Returns the reply through data and reports only whether the native read returned 1. The
        /// reply value itself is not checked here.
        /// </summary>
        public Boolean ReadMcu(ref UInt32 data)
        {

            if (ReadMcu(Handel, ref data) != 1)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Example: replies 1, 9 and 0x101 pass, because each leaves a remainder of 1, while 0 and
        /// 2 fail.
        /// </summary>
        Boolean CheckMcuRead(String errString)
        {
            UInt32 data = 0;

            if (!ReadMcu(ref data))
            {
                MessageBox.Show(errString, "Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // A reply counts as accepted only when its value mod 8 is 1. Any other reply fails the
            // write, even if the USB transfer itself worked.
            if (data % 8 != 1)
            {
                MessageBox.Show(errString, "Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;

        }

        /// <summary>
        /// The offset goes out as a little-endian Int16 in bytes 1..2, with byte 3 zero. Example: a
        /// header value of 9000 gives 9000 − 8847 = 153, so the command is 2F 99 00 00.
        /// </summary>
        public bool SetWfmPwrOfs()
        {
            byte[] data = new byte[4];

            data[0] = WFMOFS;
            byte[] temp = BitConverter.GetBytes(Wfm_Pwr_Ofs);
            data[1] = temp[0];
            data[2] = temp[1];

            return this.WriteMcu(data, "Fail To Set WFMOFS.");
        }

        /// <summary>
        /// Same layout as SetWfmPwrOfs, with the QMCOFS opcode and Qmc_Pwr_Ofs.
        /// </summary>
        public bool SetQmcPwrOfs()
        {
            byte[] data = new byte[4];

            data[0] = QMCOFS;
            byte[] temp = BitConverter.GetBytes(Qmc_Pwr_Ofs);
            data[1] = temp[0];
            data[2] = temp[1];

            return this.WriteMcu(data, "Fail To Set WFMOFS.");
        }
        /// <summary>
        /// A true return means only that the query worked. The result is in OVP, and a reached
        /// limit also shows a notice.
        /// </summary>
        public Boolean QueryOvp()
        {
            byte[] mcucmd = new byte[4];


            mcucmd[0] = Query_OVP;
            mcucmd[1] = 0;
            mcucmd[2] = 0;
            mcucmd[3] = 0;

            UInt32 data = 0;
            if (!WriteMcu32(mcucmd, out data))
            {
                return false;
            }
            // The limit flag is in the bytes above byte 0 of the reply.
            if ((data / 256) > 0)
            {
                OVP = true;
                MessageBox.Show("Reached Output Power Limit!", "Power", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                OVP = false;

            }

            return true;
        }
        /// <summary>
        /// Trace with dac_clk 400, inx 1 and phase 50: M0 is 400 and M1 is 100, M0_MASK and M1_MASK
        /// are 0x1082, and M2_MASK is 0x1000 because 400/400/2 is 0. val is then 45, ph is 1 and
        /// ph_reg is 0x3000. With inx 2 the four values become 0x1104, 0x1104, 0x1041 and 0x5041,
        /// since val is 45/2 = 22 and ph is 50/22 = 2.
        /// </summary>
        public Boolean ConfigClk(UInt32 dac_clk, UInt32 inx, UInt32 phase)
        {
            // These divisions are integer. An inx of 0 throws, and the M/M0 factor in val is
            // truncated before 45 is divided by it.
            UInt32 M0 = dac_clk / inx;
            UInt32 M1 = dac_clk / 4 / inx;
            UInt32 M = dac_clk;
            UInt32 Mx = 0x1000;

            // Each mask is M / divider / 2 * 65 plus 0x1000. Example: dac_clk 400, inx 1 gives M1
            // = 100, so 400/100/2*65 = 130, and the mask is 0x1082.
            UInt32 M0_MASK = M / M1 / 2 * 65;
            M0_MASK += Mx;

            UInt32 M1_temp = M0 / 4;
            UInt32 M1_MASK = M / M1_temp / 2 * 65;
            M1_MASK += Mx;

            UInt32 M2_MASK = M / M0 / 2 * 65;
            M2_MASK += Mx;
            UInt32 ph_reg = M2_MASK;
            // 45 / (M / M0) is integer division before it is assigned to the double. When M/M0
            // exceeds 45, val is 0 and phase / val is infinite.
            double val = 45 / (M / M0);
            UInt32 ph = (UInt32)(phase / val);
            // The phase steps are packed above bit 13 of the phase register.
            ph_reg += ph * 0x2000;

            // The fixed 0x1000 goes out as the first, UInt16, argument, followed by the three
            // masks and the phase register.
            return this.ConfigPLL((UInt16)(Mx), M0_MASK, M1_MASK, M2_MASK, ph_reg);
        }
    }

}
