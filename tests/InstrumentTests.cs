/*
 * Tests each instrument driver against a local Instrument that answers registered commands with
 * canned text, float blocks or byte blocks. Each test checks the returned statuses, the parsed
 * values and the exact ordered command lines the instrument logged. Connect opens a driver on an
 * instrument's resource, AssertSent waits for and compares the log, Within bounds calls that may
 * block, and Raw builds '#A'-headed float replies. The averaging tests expect two replies
 * registered for one command to answer successive queries in order. Tests that send decimals run
 * under CommaCulture, so their expected lines show numbers written with a period regardless of the
 * thread's culture.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using evdeNex;
using StandIns;
using Xunit;

public class InstrumentTests
{
    /// <summary>
    /// Status the tests expect when a query gets no reply; the hexadecimal literal is above
    /// int.MaxValue, so unchecked is needed to turn it into a negative int.
    /// </summary>
    const int Timeout = unchecked((int)0xBFFF0015);

    /// <summary>
    /// Works for any eldaTix subclass with a parameterless constructor: the resource goes in
    /// through ConnectionString, and a non-zero status from Open fails the test before any driver
    /// call.
    /// </summary>
    static T Connect<T>(Instrument instrument) where T : eldaTix, new()
    {
        T driver = new T { ConnectionString = instrument.Resource };
        Assert.Equal(0, driver.Open());
        return driver;
    }

    // The command lines the instrument got, once all of them have arrived.
    static void AssertSent(Instrument instrument, params string[] lines)
    {
        // The driver can return before the instrument has read its last lines, so this polls every
        // 20 ms, for at most 100 rounds (about 2 s), until the log holds as many lines as
        // expected; after that the comparison runs anyway.
        for (int i = 0; i < 100 && instrument.Log.Length < lines.Length; i++)
            Thread.Sleep(20);
        // Length, order and exact text all count, so an extra, missing or reordered line, a
        // changed case or a doubled space fails.
        Assert.Equal(lines, instrument.Log);
    }

    // A call that must end, with its reply or VISA's timeout, well within 10 s.
    static T Within<T>(Func<T> call)
    {
        // Running the call on the thread pool lets a call that never returns fail the test after
        // 10 s instead of hanging the run; Result rethrows a failure wrapped in an
        // AggregateException.
        Task<T> task = Task.Run(call);
        Assert.True(task.Wait(10000), "The call is still waiting.");
        return task.Result;
    }

    /// <summary>
    /// Layout is '#A', a two-byte length in the machine's byte order, then the floats' bytes;
    /// Raw(1f, 2f, 3f, 4f) has 16 data bytes, so its length field is 16 and the reply 20 bytes.
    /// </summary>
    static byte[] Raw(params float[] values)
    {
        byte[] data = values.SelectMany(BitConverter.GetBytes).ToArray();
        return Encoding.ASCII.GetBytes("#A").Concat(BitConverter.GetBytes((ushort)data.Length)).Concat(data).ToArray();
    }

    [Fact]
    public void SessionOpensTalksAndCloses()
    {
        using (Instrument instrument = new Instrument())
        {
            instrument.Reply("*idn?", "Stand-in,Bench,0,1.0");
            instrument.Reply("*ESR?", "4");
            eldaTix device = new eldaTix(instrument.Resource);
            Assert.Equal(0, device.Open());
            string reply;
            Assert.Equal(0, device.IDN(out reply));
            // The driver keeps the newline that ends a reply in the text it returns.
            Assert.Equal("Stand-in,Bench,0,1.0\n", reply);
            Assert.Equal(0, device.Rest());
            Assert.Equal(0, device.Write("*idn?"));
            Assert.Equal(0, device.Read(out reply));
            Assert.Equal("Stand-in,Bench,0,1.0\n", reply);
            Assert.Equal(0, device.ESR());
            // '*TST?' has no registered reply, so the read ends with the timeout status, which
            // also stays in ErrorCode afterwards.
            Assert.Equal(Timeout, device.Read("*TST?", out reply));
            Assert.Equal(Timeout, device.ErrorCode);
            Assert.Equal(0, device.Close());
            Assert.Equal(0, device.Open(500));
            Assert.Equal(0, device.Close());
            AssertSent(instrument, "*idn?", "*RST", "*idn?", "*ESR?", "*TST?");
        }
    }

    [Fact]
    public void InstrResourcesReachPort5025AndMissingOnesFail()
    {
        using (Instrument instrument = new Instrument(5025))
        {
            instrument.Reply("*IDN?", "Stand-in");
            // The resource built from a board number and an address carries no port, and the test
            // expects it to reach the instrument listening on 5025.
            eldaTix device = new eldaTix(eldaTix.VxiStringBuilder("0", "127.0.0.1"));
            Assert.Equal(0, device.Open());
            string reply;
            Assert.Equal(0, device.IDN(out reply));
            Assert.Equal("Stand-in\n", reply);
            device.Close();
        }
        Assert.True(new eldaTix().Open() < 0);
        Assert.True(new eldaTix("TCPIP0::127.0.0.1::1::SOCKET").Open() < 0);
    }

    [Fact]
    public void SpectrumAnalyserE4406()
    {
        // CommaCulture would write -10.5 as '-10,5', so the expected '-10.5' line shows the driver
        // formats independently of the culture.
        using (new CommaCulture())
        using (Instrument instrument = new Instrument())
        {
            instrument.Reply("*ESR?", "0");
            instrument.Reply("POW:ATT:Auto?", "0");
            instrument.Reply("POW:ATT?", "20");
            // With Average at 2 each marker read queries twice and averages: (-120.5 + -121.5) / 2
            // = -121 and (-10.25 + -10.75) / 2 = -10.5, the values asserted below.
            instrument.Reply("CALC:SPEC:MARK:FUNC:RES?", "-120.5");
            instrument.Reply("CALC:SPEC:MARK:FUNC:RES?", "-121.5");
            instrument.Reply("CALC:SPEC:MARK:Y?", "-10.25");
            instrument.Reply("CALC:SPEC:MARK:Y?", "-10.75");
            instrument.ReplyFloats("FETC:SPEC7?", 1.5f, -2.25f, 3f);
            viSA sa = Connect<viSA>(instrument);
            sa.Average = 2;
            sa.SetRefer(-10.5m);
            sa.SetAtt("auto");
            Assert.True(sa.AttAuto);
            sa.SetAtt(10m);
            // A numeric string sends 'POW:ATT 20' and clears AttAuto.
            sa.SetAtt("20");
            Assert.False(sa.AttAuto);
            string att;
            Assert.Equal(0, sa.QueryAtt(out att));
            Assert.Equal("20", att);
            // Frequencies and spans go out in MHz and bandwidths in Hz; SetVbw returns 0 here but
            // adds no line with the default SaModel.
            sa.SetFrequency(1000);
            sa.SetSpan(10);
            sa.SetRbw(30000);
            Assert.Equal(0, sa.SetVbw(3000));
            sa.TrigOff();
            sa.TrigCount();
            sa.SetMarker(1000);
            sa.MarkerNoise();
            decimal y;
            Assert.Equal(0, sa.GetMarkerFunction(out y));
            Assert.Equal(-121m, y);
            sa.MarkerNormal();
            Assert.Equal(0, sa.GetMarker(out y));
            Assert.Equal(-10.5m, y);
            decimal[] trace;
            Assert.Equal(0, sa.GetTrace32(out trace));
            Assert.Equal(new[] { 1.5m, -2.25m, 3m }, trace);
            // The second argument is added to every point: 1.5 + 10 = 11.5, -2.25 + 10 = 7.75, 3 +
            // 10 = 13. Each GetTrace32 resends the byte-order and format lines, so format appears
            // twice in the log.
            Assert.Equal(0, sa.GetTrace32(out trace, 10));
            Assert.Equal(new[] { 11.5m, 7.75m, 13m }, trace);
            // With the default SaModel these return 0 and add no line; under PXA they send
            // 'Cal:Auto ON' and 'INST:SEL PNOISE'.
            Assert.Equal(0, sa.CalAuto(true));
            Assert.Equal(0, sa.ModePhaseNoise());
            string[] format = { "FORMat:BORDer  SWAPped", "FORMat:DATA  REAL,32", "FETC:SPEC7?" };
            AssertSent(instrument, new[] {
                "DISPlay:SPECtrum:WINDow:TRACe:Y:SCALe:RLEVel -10.5", "POW:ATT:Auto ON", "POW:ATT:Auto ON", "POW:ATT 20",
                "POW:ATT:Auto?", "POW:ATT?", "SENS:FREQ:CENT 1000 MHz", "SENSe:SPECtrum:FREQuency:SPAN 10 MHz",
                "SENSe:SPECtrum:BANDwidth 30000 Hz", "INIT:CONT OFF", "INIT:CONT ON", "CALC:SPEC:MARK:X 1000e6",
                "CALC:SPEC:MARK1:FUNC Noise",
                "INIT:IMM;*WAI; *ESR?", "CALC:SPEC:MARK:FUNC:RES?", "INIT:IMM;*WAI; *ESR?", "CALC:SPEC:MARK:FUNC:RES?",
                "CALC:SPEC:MARK1:FUNC OFF",
                "INIT:IMM;*WAI; *ESR?", "CALC:SPEC:MARK:Y?", "INIT:IMM;*WAI; *ESR?", "CALC:SPEC:MARK:Y?" }
                .Concat(format).Concat(format).ToArray());
        }
    }

    [Fact]
    public void SpectrumAnalyserPxa()
    {
        using (new CommaCulture())
        using (Instrument instrument = new Instrument())
        {
            // (byte)i wraps after 255, so the 300 bytes hold every byte value at least once.
            byte[] screen = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            instrument.Reply("*ESR?", "0");
            instrument.Reply("POW:ATT:Auto?", "1");
            instrument.Reply("CALC:MARK:Y?", "-30.5");
            instrument.ReplyFloats("Trace:Data? Trace1", -50f, -60.5f);
            instrument.ReplyBlock("MMEM:DATA? 'D:\\screen.png'", screen);
            viSA sa = Connect<viSA>(instrument);
            // PXA changes the command set of every later call, as the shorter 'SENS:' and
            // 'CALC:MARK' forms in the log show.
            sa.SaModel = SaModel.PXA;
            sa.CalAuto(true);
            sa.SetRefer(5);
            sa.SetSpan(20);
            sa.SetRbw(1000);
            sa.SetVbw(300);
            sa.SetMarker(1500);
            sa.MarkerNoise();
            decimal y;
            Assert.Equal(0, sa.GetMarkerFunction(out y));
            Assert.Equal(-30.5m, y);
            sa.ModePhaseNoise();
            sa.ModeSpectrum();
            string att;
            sa.QueryAtt(out att);
            // With 'POW:ATT:Auto?' answered '1', QueryAtt returns 'Auto' and never asks
            // 'POW:ATT?'.
            Assert.Equal("Auto", att);
            decimal[] trace;
            // -50 + 1.5 = -48.5 and -60.5 + 1.5 = -59.
            Assert.Equal(0, sa.GetTrace32(out trace, 1.5m));
            Assert.Equal(new[] { -48.5m, -59m }, trace);
            Stream stream;
            // GetImage stores the screen under the given name, waits with '*wai' and '*ESR?',
            // reads the file back as a block into a MemoryStream, then deletes it.
            Assert.Equal(0, sa.GetImage("D:\\screen.png", out stream));
            Assert.Equal(screen, ((MemoryStream)stream).ToArray());
            AssertSent(instrument, "Cal:Auto ON", "DISP:WIND:TRAC:Y:RLEV 5", "SENS:FREQ:SPAN 20 MHz", "SENS:BAND:RES 1000 Hz",
                "SENS:BAND:VID 300 Hz", "CALC:MARK1:STAT ON", "CALC:MARK1:X 1500 MHz", "CALC:MARK:FUNC NOIS",
                "INIT:IMM;*WAI; *ESR?", "CALC:MARK:Y?", "INST:SEL PNOISE", "INST:SEL SA", "POW:ATT:Auto?",
                "FORMat:BORDer  SWAPped", "FORMat:DATA  REAL,32", "Trace:Data? Trace1", "*ESR?",
                "MMEM:STOR:SCR 'D:\\screen.png'", "*wai", "*ESR?", "MMEM:DATA? 'D:\\screen.png'", "MMEM:DEL 'D:\\screen.png'");
        }
    }

    [Fact]
    public void SignalGenerator()
    {
        using (new CommaCulture())
        using (Instrument instrument = new Instrument())
        {
            instrument.Reply("*ESR?", "0");
            viSG sg = Connect<viSG>(instrument);
            sg.SetFreqnency(1000);
            sg.SetPower(-10.5m);
            sg.Output(true);
            sg.Output(false);
            sg.Mod(true);
            // 3.84 MHz is written as '3.84e6', 1000 as the length and true as the fixed seed; each
            // setup ends with '*WAI' and '*ESR?', which is answered '0'.
            Assert.Equal(0, sg.SetNoiseMod(3.84m, 1000, true));
            Assert.Equal(0, sg.SetCustomNoise(3.84m));
            Assert.Equal(0, sg.SetTwoTone(2));
            // In PSG mode SetTwoTone uses the centred two-tone ARB commands with 0.5 MHz spacing
            // and ends with '*ESR?' alone.
            sg.SGMode = SGMode.PSG;
            Assert.Equal(0, sg.SetTwoTone(0.5m));
            AssertSent(instrument, "FREQuency 1000 MHz", "POW:AMPL -10.5 dBm", "OUTP:STAT ON", "OUTP:STAT OFF", "OUTP:MOD:STAT ON",
                "source:radio:awgn:arb:bwidth 3.84e6", "source:radio:awgn:arb:length 1000", "source:radio:awgn:arb:seed fixed",
                "source:radio:awgn:arb:state on", "*WAI", "*ESR?",
                "RADio:CUSTom:ALPHa 0.35", "RADio:CUSTom:FILTer RNYQuist", "RAD:CUST:MOD QPSK", "RAD:CUST:DATA PN23",
                "RADio:CUSTom:SRATe 3.84e6", "RAD:CUST ON", "*WAI", "*ESR?",
                "RAD:MTON:ARB:SET:TABL:PHAS:INIT FIX", "RAD:MTON:ARB:SET:TABL:FSP 2MHz", "RAD:MTON:ARB:SET:TABL:NTON 2",
                "RAD:MTON:ARB:STAT ON", "*WAI", "*ESR?",
                "RAD:TTON:ARB ON", "RAD:TTON:ARB:ALIG CENT", "RAD:TTON:ARB:FSP 0.5MHz", "RADio:TTONe:ARB:APPLy", "*ESR?");
        }
    }

    [Fact]
    public void NetworkAnalyser()
    {
        using (Instrument instrument = new Instrument())
        {
            byte[] file = Enumerable.Range(0, 300).Select(i => (byte)(i * 3)).ToArray();
            instrument.Reply("*ESR?", "0");
            // 10001 points, more than a 16-bit byte count holds.
            float[] points = Enumerable.Range(0, 10001).Select(i => i * 0.5f - 1000).ToArray();
            instrument.ReplyFloats("CALC:DATA? FDATA", points);
            instrument.ReplyBlock("MMEM:TRAN? 'a.csa'", file);
            instrument.ReplyBlock("MMEM:TRAN? 'st.csa'", file.Reverse().ToArray());
            instrument.ReplyBlock("MMEM:TRAN? 'p.png'", file.Take(10).ToArray());
            // The catalogue alternates measurement names and parameters; ParmSelect selects the
            // first name, 'CH1_S11_1'.
            instrument.Reply("CALC:PAR:CAT?", "\"CH1_S11_1,S11,CH1_S21_2,S21\"");
            viNA na = Connect<viNA>(instrument);
            na.TrigOff();
            Assert.Equal(0, na.TrigOnce());
            na.TrigCount();
            decimal[] trace;
            Assert.Equal(0, na.GetTrace32(out trace));
            // The points are multiples of 0.5, exact in float, so each converts to decimal without
            // rounding.
            Assert.Equal(points.Select(p => (decimal)p), trace);
            byte[] buffer;
            Assert.Equal(0, na.TransFile("a.csa", out buffer));
            Assert.Equal(file, buffer);
            na.DelFile("a.csa");
            // LoadState sends only the load line; GetState saves under the bare name, waits, then
            // transfers and deletes that name with '.csa' appended.
            Assert.Equal(0, na.LoadState("st"));
            Assert.Equal(0, na.GetState("st", out buffer));
            Assert.Equal(file.Reverse(), buffer);
            // DumpImage and GetImage both send 'HCOPY:FILE', so the file is written twice before
            // GetImage waits, transfers and deletes it.
            na.DumpImage("p.png");
            Stream stream;
            Assert.Equal(0, na.GetImage("p.png", out stream));
            Assert.Equal(file.Take(10), ((MemoryStream)stream).ToArray());
            Assert.Equal(0, na.ParmSelect());
            AssertSent(instrument, "INITiate:CONTinuous OFF", "INITiate:IMMediate;*wai", "*ESR?", "INITiate:CONTinuous ON",
                "FORM:BORD SWAP", "FORM:DATA REAL,32", "CALC:DATA? FDATA", "MMEM:TRAN? 'a.csa'", "MMEM:DEL 'a.csa'",
                "mmemory:load:state 'st'", "MMEM:STOR:CSAR 'st'", "*wai", "*ESR?", "MMEM:TRAN? 'st.csa'", "MMEM:DEL 'st.csa'",
                "HCOPY:FILE 'p.png'", "HCOPY:FILE 'p.png'", "*wai", "*ESR?", "MMEM:TRAN? 'p.png'", "MMEM:DEL 'p.png'",
                "CALC:PAR:CAT?", "CALCulate:PARameter:SELect CH1_S11_1");
        }
    }

    [Fact]
    public void PowerMeters()
    {
        using (new CommaCulture())
        using (Instrument meter = new Instrument())
        using (Instrument epmMeter = new Instrument())
        {
            foreach (Instrument instrument in new[] { meter, epmMeter })
            {
                // Both meters get the same replies, but each is consumed only as far as its driver
                // queries: viPM with Average 2 takes both FETC1 replies, viEPM only the first.
                instrument.Reply("FETC1:POW:AC?", "-10.25");
                instrument.Reply("FETC1:POW:AC?", "-10.75");
                instrument.Reply("FETC2:POW:AC?", "-3.5");
            }
            viPM pm = Connect<viPM>(meter);
            pm.Average = 2;
            pm.SetFrequency(1000);
            pm.SetFrequency2(2000);
            decimal power;
            Assert.Equal(0, pm.GetPower(out power));
            // (-10.25 + -10.75) / 2 = -10.5; each read is bracketed by 'Init:Cont Off' and
            // 'Init:Cont On', with 'Init:Imm;*wai' before every fetch.
            Assert.Equal(-10.5m, power);
            Assert.Equal(0, pm.GetPower2(out power));
            Assert.Equal(-3.5m, power);
            AssertSent(meter, "SENS:FREQ 1000MHz", "SENS2:FREQ 2000MHz",
                "Init:Cont Off", "Init:Imm;*wai", "FETC1:POW:AC?", "Init:Imm;*wai", "FETC1:POW:AC?", "Init:Cont On",
                "Init2:Cont Off", "Init2:Imm;*wai", "FETC2:POW:AC?", "Init2:Imm;*wai", "FETC2:POW:AC?", "Init2:Cont On");

            viEPM epm = Connect<viEPM>(epmMeter);
            epm.SetFrequency(1500);
            Assert.Equal(-10.25m, epm.GetPower());
            epm.Offset(true);
            epm.Offset(1.5f);
            // EPM_B moves frequency, fetch and offset commands to channel 2, whose reply is -3.5.
            epm.EPMModle = EPMModle.EPM_B;
            epm.SetFrequency(1500);
            Assert.Equal(-3.5m, epm.GetPower());
            epm.Offset(false);
            epm.Offset("2");
            AssertSent(epmMeter, "SENS:FREQ 1500MHz", "Init:Cont Off", "Init:Imm;*wai", "FETC1:POW:AC?", "Init:Cont On",
                "sens:corr:gain2:stat 1", "sens:corr:gain2 1.5",
                "SENS2:FREQ 1500MHz", "Init2:Cont Off", "Init2:Imm;*wai", "FETC2:POW:AC?", "Init2:Cont On",
                "sens2:corr:gain2:stat 0", "sens2:corr:gain2 2");
        }
    }

    [Fact]
    public void FrequencyCounterInBothModes()
    {
        using (Instrument instrument = new Instrument())
        {
            // NumberStyles.Float admits the exponent and treats the reply's trailing newline as
            // white space, so parsing gives 1000000123.
            instrument.Reply("FETCH:FREQ?", "1.000000123E+09");
            instrument.Reply("MEASure:FREQuency? (@3)", "2.5E+08");
            viFC fc = Connect<viFC>(instrument);
            fc.Chan1();
            fc.Chan2();
            string frequency;
            Assert.Equal(0, fc.QueryFrequency(out frequency));
            Assert.Equal(1000000123m, decimal.Parse(frequency, System.Globalization.NumberStyles.Float));
            // In _53230 mode the query names channel 3 with a trailing space, and the reply comes
            // back unparsed with its newline.
            fc.FcMode = FcMode._53230;
            Assert.Equal(0, fc.QueryFrequency(out frequency));
            Assert.Equal("2.5E+08\n", frequency);
            AssertSent(instrument, "FUNC 'Freq 1'", "FUNC 'Freq 2'", "FETCH:FREQ?", "MEASure:FREQuency? (@3) ");
        }
    }

    [Fact]
    public void BlockTransfers()
    {
        using (Instrument instrument = new Instrument())
        {
            float[] memory = Enumerable.Range(0, 10001).Select(i => i * 0.25f).ToArray();
            instrument.ReplyFloats("CALCulate:DATA? SMEM", memory);
            // The first OUTPDATF reply answers GetVnaRaw(2); the next eight answer the two
            // GetVnaRaw2 calls, four channels each, in registration order.
            instrument.ReplyRaw("OUTPDATF", Raw(1f, 2f, 3f, 4f));
            for (int channel = 1; channel <= 4; channel++)
                instrument.ReplyRaw("OUTPDATF", Raw(channel, -channel));
            for (int channel = 1; channel <= 4; channel++)
                instrument.ReplyRaw("OUTPDATF", Raw(10 * channel, 0));
            // 601 points as big-endian 16-bit values; 600 is the reference line, 60 a division.
            byte[] points = Enumerable.Range(0, 601).SelectMany(i => new[] { (byte)(i >> 8), (byte)i }).ToArray();
            instrument.ReplyRaw("OUTPRAW1", Encoding.ASCII.GetBytes("#A").Concat(BitConverter.GetBytes((ushort)1202)).Concat(points).ToArray());
            instrument.Reply("*OPC?", "1");
            instrument.Reply("OPC?", "1");
            instrument.Reply("Done?", "1");
            instrument.ReplyBlock("CALC:DATA? DOUBLE", new[] { 1.25, -8.5 }.SelectMany(BitConverter.GetBytes).ToArray());

            evdeNex.evdeNex instr = new evdeNex.evdeNex(instrument.Resource);
            Assert.Equal(0, instr.Open());
            Assert.Equal(memory, instr.GetPnaMeMFloat());
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, instr.GetVnaRaw(2));
            float[,] all = instr.GetVnaRaw2();
            // Channels 1 to 4 are read in turn and each channel's two values sit side by side in
            // one row: channel 1 gives columns 0 and 1, channel 4 columns 6 and 7.
            Assert.Equal(new float[,] { { 1, -1, 2, -2, 3, -3, 4, -4 } }, all);
            float[,] table = new float[1, 8];
            // The four offsets place the channels: channel 1's 10 and 0 land at 6 and 7, channel
            // 4's 40 and 0 at 0 and 1.
            instr.GetVnaRaw2(table, 6, 4, 2, 0);
            Assert.Equal(new float[,] { { 40, 0, 30, 0, 20, 0, 10, 0 } }, table);
            // GetSpectrumFloat only reads, so the query is written first.
            instr.Write("OUTPRAW1");
            float[] spectrum = instr.GetSpectrumFloat(0f, 10f);
            Assert.Equal(601, spectrum.Length);
            // For arguments 0 and 10 the values fit (point - 600) / 60 × 10 + 0: point 0 gives
            // -100, 300 gives -50, 600 gives 0.
            Assert.Equal(new[] { -100f, -50f, 0f }, new[] { spectrum[0], spectrum[300], spectrum[600] });
            byte[] file = Encoding.ASCII.GetBytes("ab\ncd");
            // The data follows as a definite-length block, '#', '1' digit, length '5', then the
            // five bytes; its newline stays inside the one logged line.
            Assert.Equal(0, instr.WriteFile("MMEM:TRAN 'x.csa',", file));
            Assert.Equal("1\n", instr.Wait("*OPC?"));
            Assert.Equal(0, instr.Opc("INIT"));
            Assert.Equal(0, instr.OPC_old("INIT"));
            Assert.Equal(0, instr.Done("SWEEP"));
            instr.Write("CALC:DATA? DOUBLE");
            Assert.Equal(new[] { 1.25, -8.5 }, instr.GetTraceDouble());
            AssertSent(instrument, "form:bord swap", "format:data REAL,32", "CALCulate:DATA? SMEM", "CHAN2", "FORM5", "OUTPDATF",
                "CHAN1", "FORM5", "OUTPDATF", "CHAN2", "FORM5", "OUTPDATF", "CHAN3", "FORM5", "OUTPDATF", "CHAN4", "FORM5", "OUTPDATF",
                "CHAN1", "FORM5", "OUTPDATF", "CHAN2", "FORM5", "OUTPDATF", "CHAN3", "FORM5", "OUTPDATF", "CHAN4", "FORM5", "OUTPDATF",
                "OUTPRAW1", "MMEM:TRAN 'x.csa',#15ab\ncd", "*OPC?", "INIT; *OPC?", "OPC?;INIT", "SWEEP; Done?", "CALC:DATA? DOUBLE");
            Assert.Equal(0, instr.Close());
        }
    }

    [Fact]
    public void AnUnansweredQueryEndsWithTheTimeout()
    {
        using (Instrument instrument = new Instrument())
        {
            evdeNex.evdeNex instr = new evdeNex.evdeNex(instrument.Resource);
            instr.Open();
            // No replies are registered, so every query times out and the status stays in
            // visaError.
            Assert.Equal(Timeout, instr.Opc("INIT"));
            Assert.Equal(Timeout, instr.visaError);
            Assert.Equal("", Within(() => instr.Wait("*OPC?")));
            Assert.Equal(Timeout, instr.visaError);
            // A second driver on the same instrument must also return the timeout status rather
            // than block.
            viSA sa = Connect<viSA>(instrument);
            Assert.Equal(Timeout, Within(() => sa.ESR()));
            Assert.Equal(Timeout, Within(() => sa.TrigOnce()));
        }
    }
}
