/*
 * Drives a spectrum analyzer over SCPI through instr. Most methods switch on SaModel to send the
 * E4406 or PXA command forms. A model with no matching branch gets no command, and most of these
 * methods then return 0, while GetImage returns ErrorCode. Attenuation has two modes, kept in
 * AttAuto: the string overload of SetAtt updates it, while the Decimal overload only reads it.
 * Measurements build on TrigOnce, which starts a sweep and blocks until the appended status query
 * answers. GetMarker and GetMarkerFunction repeat the trigger and read Average times and return
 * the mean, and GetTrace32 sets the binary format before handing parsing to instr.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;

namespace evdeNex
{
    public class viSA : eldaTix
    {

        public Int32 Average { get; set; }

        public Decimal Span { get; set; }

        public Decimal Refer { get; set; }

        public Decimal RBW { get; set; }

        public Decimal VBW { get; set; }

        /// <summary>
        /// The default "auto" matches AttAuto starting as true.
        /// </summary>
        public String Att { get; set; }

        /// <summary>
        /// SetAtt(Decimal) reads this to choose between auto and manual attenuation; SetAtt(String)
        /// sets it.
        /// </summary>
        public Boolean AttAuto { get; set; }
        
        public SaModel SaModel { get; set; }

        public Decimal Fmin { get; set; }

        public Decimal Fmax { get; set; }

        public Decimal Pmin { get; set; }

        public Decimal Pmax { get; set; }

        /// <summary>
        /// The defaults select an E4406 with auto attenuation and a single reading per average.
        /// </summary>
        public viSA()
        {
            Average = 1;
            Span = 100;
            Refer = 0;
            RBW = 100000;
            VBW = 100000;
            Att = "auto";
            AttAuto = true;
            SaModel = SaModel.E4406;
            Fmin = 0;
            Fmax = 20000;
            Pmin = -90;
            Pmax = 15;
        }

        public virtual int CalAuto(bool on_off)
        {
            switch (this.SaModel)
            {
                case SaModel.PXA:
                    if (on_off)
                        return instr.Write("Cal:Auto ON");
                    return instr.Write("Cal:Auto OFF");

            }
            // Any model other than PXA sends nothing and returns 0.
            return 0;
        }

        public virtual int SetRefer(Decimal refer)
        {
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    // The reference level uses each model's own command path, and the value is
                    // sent with no unit.
                    return instr.Write("DISPlay:SPECtrum:WINDow:TRACe:Y:SCALe:RLEVel " + refer.ToString(CultureInfo.InvariantCulture));
                case SaModel.PXA:
                    return instr.Write("DISP:WIND:TRAC:Y:RLEV " + refer.ToString(CultureInfo.InvariantCulture));
            }
            return 0;
        }

        public virtual int SetAtt(Decimal att)
        {
            // In auto mode the attenuation value is not sent; auto attenuation is turned on.
            if (this.AttAuto)
                return instr.Write("POW:ATT:Auto ON");
            return instr.Write("POW:ATT " + att.ToString(CultureInfo.InvariantCulture));
        }

        public int QueryAtt(out String att)
        {
            att = "Error";
            // The auto-state query comes first; a reply containing "1" reports "Auto" and skips
            // the value query.
            if(instr.Read("POW:ATT:Auto?",out att)<0)
                return this.ErrorCode;
            if(att.Contains("1"))
            {
                att = "Auto";
                return this.ErrorCode;
            }
            if (instr.Read("POW:ATT?", out att) < 0)
                return this.ErrorCode;
            // The newline is removed from the value reply, e.g. "10\n" becomes "10".
            att = att.Replace("\n", String.Empty);
            return this.ErrorCode;

        }

        /// <summary>
        /// Any text containing "auto" in any case turns auto attenuation on; other text is sent as a
        /// manual value and clears AttAuto.
        /// </summary>
        public virtual int SetAtt(String att)
        {
            if (att.ToUpper().Contains("AUTO"))
            {
                AttAuto = true;
                return instr.Write("POW:ATT:Auto ON");
            }
            this.AttAuto = false;
            return instr.Write("POW:ATT " + att);
        }


        public virtual int SetFrequency(Decimal freq)
        {
            // Center frequency in MHz, with the same command for both models, e.g. 2400.5 sends
            // "SENS:FREQ:CENT 2400.5 MHz".
            return instr.Write("SENS:FREQ:CENT " + freq.ToString(CultureInfo.InvariantCulture) + " MHz");
        }

        public virtual int SetSpan(Decimal span)
        {
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    // Span is taken in MHz for both models.
                    return instr.Write("SENSe:SPECtrum:FREQuency:SPAN " + span.ToString(CultureInfo.InvariantCulture) + " MHz");
                case SaModel.PXA:
                    return instr.Write("SENS:FREQ:SPAN " + span.ToString(CultureInfo.InvariantCulture) + " MHz");
            }
            return 0;
        }

        public virtual int SetRbw(Decimal rbw)
        {
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    // RBW is taken in Hz, e.g. the default 100000 is sent as "100000 Hz".
                    return instr.Write("SENSe:SPECtrum:BANDwidth " + rbw.ToString(CultureInfo.InvariantCulture) + " Hz");
                case SaModel.PXA:
                    return instr.Write("SENS:BAND:RES " + rbw.ToString(CultureInfo.InvariantCulture) + " Hz");
            }
            return 0;
        }

        public virtual int SetVbw(Decimal vbw)
        {
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    // E4406 has no video bandwidth write here; it returns 0 without sending
                    // anything.
                    return 0;
                case SaModel.PXA:
                    return instr.Write("SENS:BAND:VID " + vbw.ToString(CultureInfo.InvariantCulture) + " Hz");
            }
            return 0;
        }

        public virtual int TrigOff()
        {
            return instr.Write("INIT:CONT OFF");
        }

        public virtual int TrigCount()
        {
            return instr.Write("INIT:CONT ON");
        }

        public virtual int TrigOnce()
        {
            // *ESR? shares the line after *WAI, so its reply comes only once the sweep is done,
            // and the read loop below blocks until then.
            instr.Write("INIT:IMM;*WAI; *ESR?");
            String buff = String.Empty;
            // A negative status, such as a read timeout, ends the wait and is returned.
            while(buff.Length<1 && ErrorCode>=0)
                instr.Read(out buff);
            // GetMarker and GetMarkerFunction ignore this return value and check ErrorCode after
            // their own read instead.
            return ErrorCode;
        }    
        
        public virtual int SetMarker(Decimal freq)
        {
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    // The frequency in MHz gets an e6 suffix, e.g. 1500 sends "CALC:SPEC:MARK:X
                    // 1500e6".
                    return instr.Write("CALC:SPEC:MARK:X " + freq.ToString(CultureInfo.InvariantCulture) + "e6");
                case SaModel.PXA:
                    // Marker 1 is switched on before it is placed; the status of this write is not
                    // checked.
                    instr.Write("CALC:MARK1:STAT ON");
                    return instr.Write("CALC:MARK1:X " + freq.ToString(CultureInfo.InvariantCulture) + " MHz");
            }
            return 0;
        }

        public virtual int GetMarker(out Decimal y)
        {
            String buff = String.Empty;
            y = 0;
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    // Each pass triggers a fresh sweep, so the readings come from separate sweeps,
                    // e.g. -50.5 and -49.5 with Average 2 give -50.0.
                    for (int i = 0; i < Average; i++)
                    {
                        this.TrigOnce();
                        instr.Read("CALC:SPEC:MARK:Y?",out buff);
                        if (ErrorCode < 0)
                            return ErrorCode;
                        y = y + (Decimal)Convert.ToSingle(buff, CultureInfo.InvariantCulture);
                    }
                    y = y / Average;
                    return ErrorCode;
                case SaModel.PXA:

                    for (int i = 0; i < Average; i++)
                    {
                        this.TrigOnce();
                        instr.Read("CALC:MARK:Y?", out buff);
                        if (ErrorCode < 0)
                            return ErrorCode;
                        y = y + (Decimal)Convert.ToSingle(buff, CultureInfo.InvariantCulture);
                    }
                    y = y / Average;
                    return ErrorCode;
            }
            return 0;
        }

        public virtual int GetMarkerFunction(out Decimal y)
        {
            String buff = String.Empty;
            y = 0;
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    for (int i = 0; i < Average; i++)
                    {
                        this.TrigOnce();
                        // E4406 has a separate query for the marker function result.
                        instr.Read("CALC:SPEC:MARK:FUNC:RES?", out buff);
                        if (ErrorCode < 0)
                            return ErrorCode;
                        y = y + (Decimal)Convert.ToSingle(buff, CultureInfo.InvariantCulture);
                    }
                    y = y / Average;
                    return ErrorCode;
                case SaModel.PXA:

                    for (int i = 0; i < Average; i++)
                    {
                        this.TrigOnce();
                        // PXA reads the function result through the ordinary marker Y query, the
                        // same one GetMarker sends.
                        instr.Read("CALC:MARK:Y?", out buff);
                        if (ErrorCode < 0)
                            return ErrorCode;
                        y = y + (Decimal)Convert.ToSingle(buff, CultureInfo.InvariantCulture);
                    }
                    y = y / Average;
                    return ErrorCode;
            }
            return 0;
        }

        public virtual int ModePhaseNoise()
        {
            switch (this.SaModel)
            {
                case SaModel.PXA:
                    // Switches the PXA to its phase noise application; ModeSpectrum switches it
                    // back to the spectrum analyzer one.
                    return this.instr.Write("INST:SEL PNOISE");
            }
            return 0;
        }

        public virtual int ModeSpectrum()
        {
            switch (this.SaModel)
            {
                case SaModel.PXA:
                    return this.instr.Write("INST:SEL SA");
            }
            return 0;
        }

        public virtual int MarkerNormal()
        {
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    return instr.Write("CALC:SPEC:MARK1:FUNC OFF");
                case SaModel.PXA:
                    return instr.Write("CALC:MARK:FUNC OFF");
            }
            return 0;
        }

        public virtual int MarkerNoise()
        {
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    // Turns marker 1 into a noise marker; MarkerNormal switches the function off
                    // again.
                    return instr.Write("CALC:SPEC:MARK1:FUNC Noise");
                case SaModel.PXA:
                    return instr.Write("CALC:MARK:FUNC NOIS");
            }
            return 0;
        }

        public virtual int GetTrace32(out Decimal[] _data)
        {
            _data = null;
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    // The byte order and 32-bit real format are set before each data query, so the
                    // reply that follows is swapped-order 32-bit binary for GetEsaTrace32.
                    if (instr.Write("FORMat:BORDer  SWAPped") < 0)
                        return ErrorCode;
                    if (instr.Write("FORMat:DATA  REAL,32") < 0)
                        return this.ErrorCode;
                    // E4406 fetches the spectrum measurement result, while the PXA branch reads
                    // Trace1.
                    if (instr.Write("FETC:SPEC7?") < 0)
                        return this.ErrorCode;
                    if (this.instr.GetEsaTrace32(out _data) < 0)
                        return ErrorCode;
                    break;
                case SaModel.PXA:
                    if (instr.Write("FORMat:BORDer  SWAPped") < 0)
                        return this.ErrorCode;
                    if (instr.Write("FORMat:DATA  REAL,32") < 0)
                        return this.ErrorCode;
                    if (instr.Write("Trace:Data? Trace1") < 0)
                        return this.ErrorCode;
                    if (this.instr.GetEsaTrace32(out _data) < 0)
                        return this.ErrorCode;
                    break;
            }
            // Returns 0 on success and also for a model with no branch, in which case _data stays
            // null.
            return 0;
        }

        public virtual int GetTrace32(out Decimal[] _data, Decimal offset)
        {
            _data = null;
            switch (this.SaModel)
            {
                case SaModel.E4406:
                    if (instr.Write("FORMat:BORDer  SWAPped") < 0)
                        return this.ErrorCode;
                    if (instr.Write("FORMat:DATA  REAL,32") < 0)
                        return this.ErrorCode;
                    if (instr.Write("FETC:SPEC7?") < 0)
                        return this.ErrorCode;
                    // The offset is passed to the parser along with the reply.
                    if (this.instr.GetEsaTrace32(out _data, offset) < 0)
                        return this.ErrorCode;
                    break;
                case SaModel.PXA:
                    if (instr.Write("FORMat:BORDer  SWAPped") < 0)
                        return this.ErrorCode;
                    if (instr.Write("FORMat:DATA  REAL,32") < 0)
                        return this.ErrorCode;
                    if (instr.Write("Trace:Data? Trace1") < 0)
                        return this.ErrorCode;
                    if (this.instr.GetEsaTrace32(out _data, offset) < 0)
                        return this.ErrorCode;
                    // On PXA an ESR() call follows the read, and its result is discarded.
                    this.ESR();
                    break;
            }
            return 0;
        }

        public int GetImage(String source, out Stream stream)
        {
            stream = null;
            switch (this.SaModel)
            {
                case SaModel.PXA:
                    // Saves the screen to source on the instrument, waits for completion,
                    // transfers the file and then deletes it.
                    if (instr.Write("MMEM:STOR:SCR '" + source + "'") < 0)
                        return this.ErrorCode;
                    if (instr.Write("*wai") + this.ESR() < 0)
                        return ErrorCode;
                    if (instr.Write("MMEM:DATA? '" + source + "'") < 0)
                        return this.ErrorCode;
                    if (instr.GetImageStream(out stream) < 0)
                        return ErrorCode;
                    // The delete status is not checked; the method returns whatever ErrorCode
                    // holds afterwards.
                    instr.Write("MMEM:DEL '" + source + "'");
                    return ErrorCode;
            }
            return this.ErrorCode;
        }
    }
}
