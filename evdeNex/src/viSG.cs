/*
 * Controls a signal generator over SCPI: frequency, power, output and modulation switches, and
 * three waveform setups built from ordered writes. SetNoiseMod, SetCustomNoise and SetTwoTone each
 * stop at the first negative write status by returning ErrorCode, and otherwise end with ESR().
 * SGMode chooses between the PSG and ESG command sets, and only SetTwoTone reads it. The protected
 * Awg methods each wrap one AWGN setting. Of these, SetNoiseMod calls only AwgSeedFix and writes
 * the other settings directly.
 */
using System;
using System.Globalization;

namespace evdeNex
{
    public class viSG : eldaTix
    {
        public Decimal Fmin { get; set; }

        public Decimal Fmax { get; set; }

        public Decimal Pmin { get; set; }

        public Decimal Pmax { get; set; }

        public SGMode SGMode { get; set; }

        public viSG()
        {
            Fmin = 0;
            Fmax = 20000;
            Pmin = -100;
            Pmax = 15;
            SGMode = SGMode.ESG;
        }

        public virtual int SetFreqnency(Decimal fmhz)
        {
            // Uses the inherited Write rather than instr.Write, and the value is sent in MHz.
            return Write("FREQuency " + fmhz.ToString(CultureInfo.InvariantCulture) + " MHz");
        }

        public virtual int SetPower(Decimal p)
        {
            // Power is sent in dBm, e.g. -10 sends "POW:AMPL -10 dBm".
            return instr.Write("POW:AMPL " + p.ToString(CultureInfo.InvariantCulture) + " dBm");
        }

        public virtual int Output(bool on_off)
        {
            if (on_off)
                return instr.Write("OUTP:STAT ON");
            return instr.Write("OUTP:STAT OFF");
        }

        public virtual int Mod(bool on_off)
        {
            if (on_off)
                return instr.Write("OUTP:MOD:STAT ON");
            return instr.Write("OUTP:MOD:STAT OFF");
        }

        protected virtual int AwgBw(Decimal bwmhz)
        {
            // The bandwidth in MHz gets an e6 suffix, e.g. 5 sends "5e6".
            return this.instr.Write("source:radio:awgn:arb:bwidth " + bwmhz.ToString(CultureInfo.InvariantCulture) + "e6");
        }

        protected virtual int AwgLength(int length)
        {
            // The length is written as a plain integer.
            return this.instr.Write("source:radio:awgn:arb:length " + length.ToString());
        }

        protected virtual int AwgSeedFix(bool tf)
        {
            // true fixes the noise seed, and false makes it random.
            if (tf == true)
                return this.instr.Write("source:radio:awgn:arb:seed fixed");
            return this.instr.Write("source:radio:awgn:arb:seed random");
        }

        protected virtual int AwgState(bool on_off)
        {
            if (on_off == true)
                return this.instr.Write("source:radio:awgn:arb:state on");
            return this.instr.Write("source:radio:awgn:arb:state off");
        }

        public virtual int SetNoiseMod(Decimal bwmhz, int length, bool _fixed)
        {
            // Settings are written in order: bandwidth, length, seed, then state on; *WAI and
            // ESR() follow, so the result reflects the finished setup.
            if (this.instr.Write("source:radio:awgn:arb:bwidth " + bwmhz.ToString(CultureInfo.InvariantCulture) + "e6") < 0)
                return ErrorCode;
            if (this.instr.Write("source:radio:awgn:arb:length " + length.ToString()) < 0)
                return this.ErrorCode;
            if (this.AwgSeedFix(_fixed) < 0)
                return this.ErrorCode;
            if (this.instr.Write("source:radio:awgn:arb:state on") < 0)
                return this.ErrorCode;
            if (this.instr.Write("*WAI") < 0)
                return this.ErrorCode;
            return this.ESR();
        }

        public virtual int SetCustomNoise(Decimal rate)
        {
            // The filter, alpha 0.35, QPSK symbols and PN23 data are fixed; only the symbol rate
            // comes from the argument.
            if (this.instr.Write("RADio:CUSTom:ALPHa 0.35") < 0)
                return this.ErrorCode;
            if (this.instr.Write("RADio:CUSTom:FILTer RNYQuist") < 0)
                return this.ErrorCode;
            if (this.instr.Write("RAD:CUST:MOD QPSK") < 0)
                return this.ErrorCode;
            if (this.instr.Write("RAD:CUST:DATA PN23") < 0)
                return this.ErrorCode;
            // The rate gets an e6 suffix, e.g. 3.84 sends "RADio:CUSTom:SRATe 3.84e6".
            if (this.instr.Write("RADio:CUSTom:SRATe " + rate.ToString(CultureInfo.InvariantCulture) + "e6") < 0)
                return this.ErrorCode;
            if (this.instr.Write("RAD:CUST ON") < 0)
                return this.ErrorCode;
            if (this.instr.Write("*WAI") < 0)
                return this.ErrorCode;
            return this.ESR();
        }
        
        public virtual int SetTwoTone(Decimal space)
        {
            // Both branches use space in MHz.
            switch (this.SGMode)
            {
                case SGMode.PSG:
                    // PSG builds a two-tone ARB waveform centered on the carrier with the given
                    // spacing and then applies it; no *WAI is sent on this path.
                    if (this.instr.Write("RAD:TTON:ARB ON") < 0)
                        return this.ErrorCode;
                    if (this.instr.Write("RAD:TTON:ARB:ALIG CENT") < 0)
                        return this.ErrorCode;
                    if (this.instr.Write("RAD:TTON:ARB:FSP " + space.ToString(CultureInfo.InvariantCulture) + "MHz") < 0)
                        return this.ErrorCode;
                    if (this.instr.Write("RADio:TTONe:ARB:APPLy") < 0)
                        return this.ErrorCode;
                    break;
                case SGMode.ESG:
                    // ESG builds a two-tone multitone table with fixed initial phase at the given
                    // spacing, then turns the multitone ARB on.
                    if (this.instr.Write("RAD:MTON:ARB:SET:TABL:PHAS:INIT FIX") < 0)
                        return this.ErrorCode;
                    if (this.instr.Write("RAD:MTON:ARB:SET:TABL:FSP " + space.ToString(CultureInfo.InvariantCulture) + "MHz") < 0)
                        return this.ErrorCode;
                    if (this.instr.Write("RAD:MTON:ARB:SET:TABL:NTON 2") < 0)
                        return this.ErrorCode;
                    if (this.instr.Write("RAD:MTON:ARB:STAT ON") < 0)
                        return this.ErrorCode;
                    if (this.instr.Write("*WAI") < 0)
                        return this.ErrorCode;
                    break;
            }
            // Any other SGMode sends nothing and goes straight to ESR().
            return this.ESR();
        }        
    }

}
