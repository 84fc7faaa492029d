/*
 * Xunit tests that drive Usb3Device through finding and opening the board, RF settings, ALC and
 * QMC tables, waveform files and built-in waveforms, TF page storage, sine tables and raw MCU
 * commands. Many tests open the board with OpenBoard and wrap the work in a MessageBoxes scope,
 * then compare boxes.Texts with the exact texts expected, or with none. Table and waveform
 * transfers run through Progress.Of, and several tests check that its last reported value is 100.
 * WriteWfm builds temporary waveform files byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using RalvaVex;
using Xunit;

public class BoardTests
{
    /// <summary>
    /// Asserts every step, so a test fails at the step that broke: exactly one board counted,
    /// handle 0 taken, board opened.
    /// </summary>
    static Usb3Device OpenBoard()
    {
        Usb3Device board = new Usb3Device();
        Assert.Equal(1, board.GetConnectedDevices());
        Assert.True(board.GetHandelFromIndex(0));
        Assert.True(board.Open(true));
        return board;
    }

    // A waveform file as LoadWfmFile reads it: "#WFM", sample bytes at 8, DAC clock at 16,
    // DacInx at 32, register count at 48, registers from 64, power offset at 256, then samples.
    static string WriteWfm(short[] samples)
    {
        uint[] registers = { 0x10000, 0x20000, 0x30000, 0x40000, 0x50000, 0x60000, 0x70000, 0x140000, 0x158000, 0x90000, 0xA0000, 0xB0000, 0xC0000 };
        byte[] header = new byte[512];
        "#WFM".Select((c, i) => header[i] = (byte)c).ToArray();
        // Two bytes per short, so 64 samples are recorded as 128.
        BitConverter.GetBytes((ulong)samples.Length * 2).CopyTo(header, 8);
        BitConverter.GetBytes(400UL).CopyTo(header, 16);
        BitConverter.GetBytes(1UL).CopyTo(header, 32);
        // Thirteen registers of 4 bytes each fill offsets 64 to 115, below the power offset at
        // 256.
        BitConverter.GetBytes((ulong)registers.Length).CopyTo(header, 48);
        for (int i = 0; i < registers.Length; i++)
            BitConverter.GetBytes(registers[i]).CopyTo(header, 64 + 4 * i);
        BitConverter.GetBytes(8847 + 100).CopyTo(header, 256);
        string path = Path.GetTempFileName();
        // Samples follow the 512-byte header as shorts in BitConverter's byte order.
        File.WriteAllBytes(path, header.Concat(samples.SelectMany(BitConverter.GetBytes)).ToArray());
        return path;
    }

    [Fact]
    public void FindsOpensAndClosesTheBoard()
    {
        using (MessageBoxes boxes = new MessageBoxes())
        {
            Usb3Device board = new Usb3Device();
            Assert.Equal(1, board.GetConnectedDevices());
            Collection<string> serials;
            Assert.True(board.GetDeviceSerial(out serials));
            // One serial, matching the single device counted above.
            Assert.Equal(new[] { "SG-0001" }, serials);
            Assert.True(board.GetHandelFromIndex(0));
            Assert.True(board.Open(true));
            Assert.Equal(0x04B4, board.DeviceProperty.VID);
            Assert.Equal(0x00F1, board.DeviceProperty.PID);
            Assert.Equal("Bench Instruments", board.DeviceProperty.Manufacturer);
            Assert.Equal("RF Signal Generator\nSG-0001#", board.DeviceProperty.ProductDesc);
            Assert.True(board.Close());
            Assert.Empty(boxes.Texts);
        }

        // The texts follow VID and PID: a printable PID stays out of them, and an empty
        // manufacturer's text (its end, 3, first) reads as empty.
        UsbDeviceProperty property = new UsbDeviceProperty();
        byte[] descriptor = new byte[128];
        descriptor[2] = (byte)'A';
        descriptor[3] = (byte)'B';
        // Four UTF-16 characters are written from byte 4, yet only "Lab" is expected back.
        Encoding.Unicode.GetBytes("Lab(").CopyTo(descriptor, 4);
        descriptor[12] = 3;
        Assert.True(property.UpdateProperty(descriptor));
        Assert.Equal("Lab", property.Manufacturer);
        // Bytes 4 and 5 overwrite the first character, so the same descriptor now gives an empty
        // manufacturer.
        descriptor[4] = 16;
        descriptor[5] = 3;
        Assert.True(property.UpdateProperty(descriptor));
        Assert.Equal("", property.Manufacturer);
    }

    [Fact]
    public void AMissingBoardIndexFailsToOpen()
    {
        using (MessageBoxes boxes = new MessageBoxes())
        {
            Usb3Device board = new Usb3Device();
            // Devices are counted first, as in OpenBoard; index 3 lies past the single board
            // counted there.
            board.GetConnectedDevices();
            Assert.False(board.GetHandelFromIndex(3));
            Assert.False(board.Open(true));
            // Open is still tried after the failed handle lookup, so three texts arrive in this
            // order: handle, FPGA IO, open.
            Assert.Equal(new[] { "Unable To Retrieve Device Handel, Device Index = 3", "Fail To Init FPGA IO.", "Unable To Open Device" }, boxes.Texts);
        }
    }

    [Fact]
    public void ReadsTheIdentity()
    {
        Usb3Device board = OpenBoard();
        string idn;
        Assert.True(board.QueryIdn(out idn));
        Assert.Equal("BelraTix SG6000BBA1B2C35F6 RFV1.02-2026-1214", idn);
    }

    [Fact]
    public void SetsAndReadsBackTheRfSettings()
    {
        using (MessageBoxes boxes = new MessageBoxes())
        {
            Usb3Device board = OpenBoard();
            ulong frequency;
            // 12345678901 is above 2^32, so the round trip checks that the frequency keeps all 64
            // bits.
            Assert.True(board.SetFrequency(12345678901UL));
            Assert.True(board.QueryFrequecy(out frequency));
            Assert.Equal(12345678901UL, frequency);
            int power;
            // Power is in hundredths of dBm, as BenchPanel scales it: -1050 and 1234 stand for
            // -10.50 and 12.34, one negative and one positive.
            foreach (int p in new[] { -1050, 1234 })
            {
                Assert.True(board.SetPower(p));
                Assert.True(board.QueryPower(out power));
                Assert.Equal(p, power);
            }

            bool rf, mod, ext;
            // OUTPUT and EXTREF are set before SetOutput and SetRef, which take no argument;
            // QueryState must then report all three as on.
            board.OUTPUT = true;
            board.EXTREF = true;
            Assert.True(board.SetOutput());
            Assert.True(board.SetMod(true));
            Assert.True(board.SetRef());
            Assert.True(board.QueryState(out rf, out mod, out ext));
            Assert.True(rf && mod && ext);
            board.OUTPUT = false;
            board.EXTREF = false;
            // The second pass uses SetOutputWithoutQmc, so both output calls are exercised, this
            // time with everything switched off.
            Assert.True(board.SetOutputWithoutQmc());
            Assert.True(board.SetMod(false));
            Assert.True(board.SetRef());
            Assert.True(board.QueryState(out rf, out mod, out ext));
            Assert.False(rf || mod || ext);

            Assert.True(board.SetVca0(100) && board.SetVca1(200) && board.SetDsa(12));
            // QueryOvp succeeds, and OVP reads false afterwards.
            Assert.True(board.QueryOvp());
            Assert.False(board.OVP);
            Assert.Empty(boxes.Texts);
        }
    }

    [Fact]
    public void WritesAndChecksTheAlcTable()
    {
        using (MessageBoxes boxes = new MessageBoxes())
        {
            Usb3Device board = OpenBoard();
            // 300 entries from -1000 in steps of 7; AlcWriteData grows the caller's collection to
            // 512, as the next assert shows.
            Collection<short> table = new Collection<short>(Enumerable.Range(0, 300).Select(i => (short)(i * 7 - 1000)).ToList());
            bool ok;
            List<int> progress = Progress.Of(w => board.AlcWriteData(table, w), out ok);
            Assert.True(ok);
            Assert.Equal(512, table.Count);
            Assert.Equal(100, progress.Last());
            progress = Progress.Of(w => board.AlcCheckData(table, w), out ok);
            Assert.True(ok);
            Assert.Equal(100, progress.Last());

            // Changing the second entry after a good check must make AlcCheckData fail with one
            // reported address.
            table[1]++;
            Progress.Of(w => board.AlcCheckData(table, w), out ok);
            Assert.False(ok);
            Assert.Equal(new[] { "Wrong Data at Addr = 0x14002" }, boxes.Texts);
        }
    }

    [Fact]
    public void WritesTheQmcTableAndCorrectsFromIt()
    {
        using (MessageBoxes boxes = new MessageBoxes())
        {
            Usb3Device board = OpenBoard();
            board.LoadWfmFile(WriteWfm(new short[64]));
            // 130 entries from -200 in steps of 3, so entry n holds 3n - 200.
            Collection<short> table = new Collection<short>(Enumerable.Range(0, 130).Select(i => (short)(i * 3 - 200)).ToList());
            bool ok;
            Progress.Of(w => board.QmcWriteData(table, w), out ok);
            Assert.True(ok);
            Progress.Of(w => board.QmcCheckData(table, w), out ok);
            Assert.True(ok);

            // 900 MHz is step (900 - 400) / 25 = 20 of the table: values 120 to 125.
            Assert.True(board.SetFrequency(900000000));
            // Entries 120 to 125 hold 3*120-200 = 160 up to 3*125-200 = 175, and they are read
            // back into the six correction fields in this order.
            Assert.True(board.BbgCorrection());
            Assert.Equal(new short[] { 160, 163, 166, 169, 172, 175 },
                new[] { board.iOfs, board.qOfs, board.iGain, board.qGain, board.Qmcphase, board.QmcPwr });
            Assert.True(board.QmcEnable() && board.QmcSetOfs(-5, 5) && board.QmcSetCor(1920, 1900, -3) && board.QmcSetPhase(4));
            Assert.Empty(boxes.Texts);
        }
    }

    [Fact]
    public void PlaysAWaveformFileAndStops()
    {
        using (MessageBoxes boxes = new MessageBoxes())
        {
            Usb3Device board = OpenBoard();
            // 4096 samples rising by 16 from -32768 end at 32752, spanning the short range without
            // overflow.
            short[] samples = Enumerable.Range(0, 4096).Select(i => (short)(i * 16 - 32768)).ToArray();
            board.LoadWfmFile(WriteWfm(samples));
            Assert.True(board.CheckBbg());
            // WfmSampleCount counts shorts, not bytes: the header's 8192 bytes give 4096.
            Assert.Equal(4096, board.WfmSampleCount);
            bool ok;
            // PlayWfm returns nothing, so the lambda returns true and only the progress list is
            // checked.
            List<int> progress = Progress.Of(w => { board.PlayWfm(w); return true; }, out ok);
            Assert.Equal(100, progress.Last());
            // BBG reads true after PlayWfm and false after BbgStop.
            Assert.True(board.BBG);
            Assert.True(board.BbgStop());
            Assert.False(board.BBG);
            Assert.Empty(boxes.Texts);
        }
    }

    [Fact]
    public void RefusesAFileWithoutTheHeaderAndReadsAShortOne()
    {
        using (MessageBoxes boxes = new MessageBoxes())
        {
            Usb3Device board = OpenBoard();
            string path = Path.GetTempFileName();
            // 1024 zero bytes lack the "#WFM" text, so the load is refused with one message and no
            // samples.
            File.WriteAllBytes(path, new byte[1024]);
            board.LoadWfmFile(path);
            Assert.Equal(new[] { "Invalidate WaveForm Format" }, boxes.Texts);
            Assert.Equal(0, board.WfmSampleCount);
            Assert.False(board.CheckBbg());

            // A file that ends before the length in its header gives the samples it holds.
            path = WriteWfm(new short[64]);
            // Keeping the 512-byte header and 40 sample bytes leaves 20 of the 64 samples that the
            // header counts.
            File.WriteAllBytes(path, File.ReadAllBytes(path).Take(512 + 40).ToArray());
            board.LoadWfmFile(path);
            Assert.Equal(20, board.WfmSampleCount);
        }
    }

    [Fact]
    public void LoadsTheBuiltInWaveforms()
    {
        using (MessageBoxes boxes = new MessageBoxes())
        {
            Usb3Device board = OpenBoard();
            // Indexes 1 to 3 each load; index 4 loads nothing and gives one message.
            for (int i = 1; i <= 3; i++)
            {
                board.WaveFormIndex = i;
                Assert.True(board.LoadWaveform());
            }
            Assert.Empty(boxes.Texts);
            board.WaveFormIndex = 4;
            Assert.False(board.LoadWaveform());
            Assert.Equal(new[] { "Invalidate WaveForm, No Actions Maked." }, boxes.Texts);
        }
    }

    [Fact]
    public void WritesAndReadsTfPages()
    {
        Usb3Device board = OpenBoard();
        // 600 bytes whose values wrap past 255, so a shifted offset would show up in the
        // comparison.
        byte[] page = Enumerable.Range(0, 600).Select(i => (byte)(i * 5)).ToArray();
        byte[] back = new byte[600];
        Assert.True(board.SWriteTF(page, 7, 50, 512));
        Assert.True(board.SReadTF(7, back, 10, 300));
        // The 300 bytes read into back from offset 10 must equal the page bytes from offset 50
        // that were written to page 7.
        Assert.Equal(page.Skip(50).Take(300), back.Skip(10).Take(300));

        // Three whole pages from page 20, each value repeated seven times, must come back
        // unchanged.
        byte[] pages = Enumerable.Range(0, 3 * Usb3Device.PageLength).Select(i => (byte)(i / 7)).ToArray();
        byte[] read = new byte[pages.Length];
        Assert.True(board.WriteTFPages(pages, 20, 3));
        Assert.True(board.ReadTFPages(read, 20, 3));
        Assert.Equal(pages, read);
    }

    [Fact]
    public void BuildsTheSineTables()
    {
        // No board is opened, because the sine builders only fill memory.
        Usb3Device board = new Usb3Device();
        byte[] bytes;
        Collection<short> entries;
        // Four bytes per sample, since sample 4 starts at byte 16; the first 256 bytes are
        // compared below.
        board.SinWaveBuilder(16, 64, out bytes);
        board.SinWaveBuilder(16, 64, out entries);
        // Sample 0: I = cos 0 at full scale, Q = sin 0 at mid scale; sample 4: the other way round.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0x80 }, bytes.Take(4));
        Assert.Equal(new byte[] { 0x00, 0x80, 0xFF, 0xFF }, bytes.Skip(16).Take(4));
        // The Collection overload holds the same values, one short per byte.
        Assert.Equal(bytes.Select(b => (short)b), entries);
        board.SinWaveBuilder(16, 64);
        Assert.Equal(bytes, board.writeBuf.Take(256));
        // Clearing writeBuf first makes SinWaveBuilder2 show that it writes the table itself.
        Array.Clear(board.writeBuf, 0, 256);
        board.SinWaveBuilder2(16, 64);
        Assert.Equal(bytes, board.writeBuf.Take(256));
    }

    [Fact]
    public void SendsRawMcuCommands()
    {
        using (MessageBoxes boxes = new MessageBoxes())
        {
            Usb3Device board = OpenBoard();
            uint reply = 0;
            Assert.True(board.WriteMcu(new byte[] { 0x24, 1, 2, 3 }));
            Assert.True(board.ReadMcu(ref reply));
            Assert.Equal(0x03020101u, reply);

            byte[] modulation = { Usb3Device.MOD, 1, 0, 0 };
            Assert.True(board.WriteMcuDirect(modulation, "Fail To Set Modulation."));
            // WriteMcuDirect changes the caller's array, whose first byte reads 0x97 afterwards.
            Assert.Equal(0x97, modulation[0]);
            bool rf, mod, ext;
            board.QueryState(out rf, out mod, out ext);
            Assert.True(mod);
            Assert.True(board.SetWfmPwrOfs() && board.SetQmcPwrOfs());
            Assert.Empty(boxes.Texts);

            // For the 0x7F command WriteMcu returns false, and the text passed with it is the one
            // reported.
            Assert.False(board.WriteMcu(new byte[] { 0x7F, 0, 0, 0 }, "Refused."));
            Assert.Equal(new[] { "Refused." }, boxes.Texts);
        }
    }
}
