/*
 * Reads average power from a meter over SCPI; GetPower and GetPower2 run the same sequence on
 * sensor channels 1 and 2. Each one waits Delay milliseconds, switches the channel to single
 * triggering, and triggers and fetches Average readings. It then returns their mean and restores
 * continuous triggering. Each read status is stored in ErrorCode, and a negative value ends the
 * call at once.
 */
using System;
using System.Globalization;
using System.Threading;

namespace evdeNex
{
    public class viPM : eldaTix
    {
        public Int32 Delay { get; set; }

        public Int32 Average { get; set; }

        public viPM()
        {
            this.Delay = 50;
            Average = 1;
        }

        public virtual int SetFrequency(Decimal f)
        {
            return instr.Write("SENS:FREQ " + f.ToString(CultureInfo.InvariantCulture) + "MHz");
        }

        public virtual int SetFrequency2(Decimal f)
        {
            return instr.Write("SENS2:FREQ " + f.ToString(CultureInfo.InvariantCulture) + "MHz");
        }

        public virtual int GetPower(out Decimal pwr)
        {
            Thread.Sleep(Delay);
            // The caller gets -175 whenever the method returns before the average is computed.
            pwr = -175;
            Decimal buff = 0;
            String str = String.Empty;
            instr.Write("Init:Cont Off");
            for (int i = 0; i < Average; i++)
            {
                instr.Write("Init:Imm;*wai");
                instr.Write("FETC1:POW:AC?");
                this.ErrorCode = Read(out str);
                // An early return skips the Init:Cont On below, so the channel stays in
                // single-trigger mode.
                if (this.ErrorCode < 0)
                    return this.ErrorCode;
                // Empty replies are read again, with no delay, until text arrives or a read fails.
                while (str == String.Empty)
                {
                    this.ErrorCode = Read(out str);
                    if (this.ErrorCode < 0)
                        return this.ErrorCode;
                }
                buff = buff + ((Decimal)Convert.ToSingle(str, CultureInfo.InvariantCulture));

            }
            // Average must be at least 1, e.g. readings -20.0 and -21.0 with Average 2 give -20.5.
            pwr = buff / Average;
            instr.Write("Init:Cont On");
            return ErrorCode;
        }

        public virtual int GetPower2(out Decimal pwr)
        {
            Thread.Sleep(Delay);
            pwr = -175;
            Decimal buff = 0;
            String str = String.Empty;
            instr.Write("Init2:Cont Off");
            for (int i = 0; i < Average; i++)
            {
                instr.Write("Init2:Imm;*wai");
                instr.Write("FETC2:POW:AC?");
                this.ErrorCode = Read(out str);
                if (this.ErrorCode < 0)
                    return this.ErrorCode;
                while (str == String.Empty)
                {
                    this.ErrorCode = Read(out str);
                    if (this.ErrorCode < 0)
                        return this.ErrorCode;
                }
                // Unlike GetPower, this path parses the reply straight to Decimal rather than
                // through Single.
                buff = buff + Convert.ToDecimal(str, CultureInfo.InvariantCulture);

            }
            pwr = buff / Average;
            instr.Write("Init2:Cont On");
            return this.ErrorCode;
        }
    }
}
