/*
 * Reads frequency from a counter over SCPI through instr and chooses the query by FcMode; Chan1
 * and Chan2 select which input the frequency function uses.
 */
using System;

namespace evdeNex
{
    public class viFC : eldaTix
    {

        public Decimal Fmin { get; set; }

        public Decimal Fmax { get; set; }

        public FcMode FcMode { get; set; }

        public viFC()
        {
            Fmin = 0;
            Fmax = 20000;
            FcMode = FcMode._53181;
        }

        public virtual int Chan1()
        {
            return instr.Write("FUNC 'Freq 1'");
        }

        public virtual int Chan2()
        {
            return instr.Write("FUNC 'Freq 2'");
        }

        public virtual int QueryFrequency(out String freq)
        {
            freq = "0";
            switch (FcMode)
            {
                case FcMode._53181:
                    return instr.Read("FETCH:FREQ?", out freq);
                case FcMode._53230:
                    return instr.Read("MEASure:FREQuency? (@3) ", out freq);
            }
            // Any other FcMode sends nothing, leaves freq as "0" and returns the current
            // ErrorCode.
            return ErrorCode;
        }
        
    }
}
