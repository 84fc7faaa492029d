/*
 * Drives a power meter with SCPI text commands sent through the inherited instr connection, and
 * one object serves either sensor channel. Each method picks the channel from EPMModle. When the
 * enum name contains the letter A, as EPM_A does, the unnumbered or channel 1 command forms are
 * sent; otherwise the SENS2, Init2 and FETC2 forms are sent. GetPower waits Delay milliseconds,
 * switches the chosen channel to single triggering, averages Average readings and then restores
 * continuous triggering. The Offset overloads switch the gain2 correction on or off, or send its
 * value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace evdeNex
{
    public class viEPM : eldaTix
    {
        public EPMModle EPMModle { get; set; }

        public Single Frequency { get; set; }

        public int Delay { get; set; }

        public int Average { get; set; }

        public viEPM()
        {
            EPMModle = EPMModle.EPM_A;
            // Default VISA resource string for a GPIB instrument.
            ConnectionString = "GPIB0::13::INSTR";
            Frequency = 1000;
            Delay = 50;
            Average = 1;
        }

        public void SetFrequency(Single f)
        {
            // The value is formatted with invariant culture so the decimal point is a dot in any
            // locale, and MHz is appended, e.g. 1000 sends "SENS:FREQ 1000MHz".
            if (EPMModle.ToString().Contains("A"))
                instr.Write("SENS:FREQ " + f.ToString(CultureInfo.InvariantCulture) + "MHz");
            else
                instr.Write("SENS2:FREQ " + f.ToString(CultureInfo.InvariantCulture) + "MHz");
            
        }

        public Decimal GetPower()
        {
            // Settling wait of Delay milliseconds before any measurement is started.
            Thread.Sleep(Delay);
            Single ret = 0;
            String buff = String.Empty;
            if (EPMModle.ToString().Contains("A"))
            {
                // Single-trigger mode makes each Init:Imm below start one fresh measurement, which
                // the FETC query then returns.
                instr.Write("Init:Cont Off");
                for (int i = 0; i < Average; i++)
                {
                    buff = String.Empty;
                    instr.Write("Init:Imm;*wai");
                    instr.Write("FETC1:POW:AC?");
                    Thread.Sleep(5);
                    // An empty read means no answer yet, so this polls every 5 ms until a reply or a
                    // negative status, such as a timeout.
                    while (buff==String.Empty && ErrorCode >= 0)
                    {
                        Thread.Sleep(5);
                        instr.Read(out buff);
                    }
                    // Readings are summed here and divided by Average after the loop, e.g. -10.0,
                    // -10.2 and -9.8 with Average 3 give -10.0.
                    ret = ret + Convert.ToSingle(buff, CultureInfo.InvariantCulture);
                }
                instr.Write("Init:Cont On");               
            }
            else
            {
                instr.Write("Init2:Cont Off");
                for (int i = 0; i < Average; i++)
                {
                    instr.Write("Init2:Imm;*wai");
                    instr.Write("FETC2:POW:AC?");           
                    // Unlike the channel 1 path, this reads straight after the query and polls
                    // without sleeping between reads.
                    instr.Read(out buff);
                    while (buff==String.Empty && ErrorCode >= 0)
                    {
                        instr.Read(out buff);                       
                    }
                    ret = ret + Convert.ToSingle(buff, CultureInfo.InvariantCulture);
                }
                instr.Write("Init2:Cont On");               
            }
            // Average is the divisor here, so it must be at least 1.
            return (Decimal)(ret / Average);
        }

        public void Offset(bool on_off)
        {
            if (on_off)
            {
                if (this.EPMModle.ToString().Contains("A"))
                    instr.Write("sens:corr:gain2:stat 1");
                else
                    instr.Write("sens2:corr:gain2:stat 1");
            }
            else
            {
                if (this.EPMModle.ToString().Contains("A"))
                    instr.Write("sens:corr:gain2:stat 0");
                else
                    instr.Write("sens2:corr:gain2:stat 0");
            }
        }

        /// <summary>
        /// Sends the gain2 correction value with invariant-culture formatting; Offset(bool)
        /// switches whether that correction is applied.
        /// </summary>
        public void Offset(Single ofs)
        {
            if (this.EPMModle.ToString().Contains("A"))
                instr.Write("sens:corr:gain2 " + ofs.ToString(CultureInfo.InvariantCulture));
            else
                instr.Write("sens2:corr:gain2 " + ofs.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The text is appended exactly as given, with no formatting or unit added.
        /// </summary>
        public void Offset(String ofs)
        {
            if (this.EPMModle.ToString().Contains("A"))
                instr.Write("sens:corr:gain2 " + ofs);
            else
                instr.Write("sens2:corr:gain2 " + ofs);
        }
    }
}
