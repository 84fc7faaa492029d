/*
 * Controls a network analyzer with SCPI commands on instr. Every operation except the three
 * trigger calls is implemented only for NaModel.PNA, and any other model returns the current
 * ErrorCode without sending anything. Most methods chain writes and stop at the first negative
 * status by returning ErrorCode. File handling is built in layers: TransFile pulls a file from the
 * instrument's storage, GetFile also deletes it afterwards, and GetState saves the state first and
 * then calls GetFile. Trace reads set the byte order and binary format before the data query, so
 * the instr parser receives 32-bit floats.
 */
using System;
using System.IO;

namespace evdeNex
{
    public class viNA : eldaTix
    {

        public NaModel NaModel { get; set; }

        public Decimal  Fstart { get; set; }

        public Decimal  Fstop { get; set; }

        public viNA()
        {
            this.NaModel = NaModel.PNA;
            Fstart = 1000;
            Fstop = 2000;
        }

        public virtual int TrigOff()
        {
            return instr.Write("INITiate:CONTinuous OFF");
        }

        public virtual int TrigOnce()
        {
            // *wai makes the instrument finish the triggered sweep before it handles the next
            // command; the ESR() result is then returned.
            if (instr.Write("INITiate:IMMediate;*wai") < 0)
                return ErrorCode;
            return ESR();
        }

        public virtual int TrigCount()
        {
            return instr.Write("INITiate:CONTinuous ON");
        }

        public virtual int GetTrace32(out Decimal[] trace)
        {
            trace = null;
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    // FDATA returns the formatted trace, and the two FORM writes before it fix the
                    // reply as swapped-order 32-bit reals for GetPnaTrace32 to read.
                    if (instr.Write("FORM:BORD SWAP") < 0)
                        return this.ErrorCode;
                    if (instr.Write("FORM:DATA REAL,32") < 0)
                        return this.ErrorCode;
                    if (instr.Write("CALC:DATA? FDATA") < 0)
                        return this.ErrorCode;
                    return this.instr.GetPnaTrace32(out trace);
            }
            return ErrorCode;
        }

        public int DumpImage(String source)
        {
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    return instr.Write("HCOPY:FILE '" + source + "'");
            }
            return ErrorCode;
        }

        public int TransFile(String source, out byte[] buffer)
        {
            buffer = null;
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    // Unlike GetFile, the file is not deleted afterwards.
                    if (this.instr.Write("MMEM:TRAN? '" + source + "'") < 0)
                        return this.ErrorCode;
                    return this.instr.GetPnaFile(out buffer);
            }
            return ErrorCode;
        }

        public int DelFile(String source)
        {
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    return instr.Write("MMEM:DEL '" + source + "'");
            }
            return ErrorCode;
        }

        public int GetFile(String source, out byte[] buffer)
        {
            buffer = null;
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    if (this.instr.Write("MMEM:TRAN? '" + source + "'") < 0)
                        return this.ErrorCode;
                    if (this.instr.GetPnaFile(out buffer) < 0)
                        return this.ErrorCode;
                    // Deletion runs only after a successful transfer, so a failed read leaves the
                    // file on the instrument.
                    return instr.Write("MMEM:DEL '" + source + "'");
            }
            return ErrorCode;
        }

        public int GetState(String source, out byte[] buffer)
        {
            buffer = null;
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    // SaveState stores under source, and the file fetched is source with .csa
                    // appended, e.g. "s1" is read back as "s1.csa" and then deleted by GetFile.
                    if (this.SaveState(source) < 0)
                        return ErrorCode;
                    return GetFile(source + ".csa", out buffer);
            }
            return ErrorCode;
        }

        public int GetImage(String source, out Stream stream)
        {
            stream = null;
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    if (instr.Write("HCOPY:FILE '" + source + "'") < 0)
                        return this.ErrorCode;
                    // The write status and the ESR() result are added, and a negative sum stops
                    // here, so the hardcopy file exists before it is transferred.
                    if (instr.Write("*wai") + this.ESR() < 0)
                        return ErrorCode;
                    if (instr.Write("MMEM:TRAN? '" + source + "'") < 0)
                        return this.ErrorCode;
                    if (instr.GetImageStream(out stream) < 0)
                        return ErrorCode;
                    return instr.Write("MMEM:DEL '" + source + "'");
            }
            return this.ErrorCode;
        }

        public int SaveState(String filename)
        {
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    if (instr.Write("MMEM:STOR:CSAR '" + filename + "'") < 0)
                        return this.ErrorCode;
                    // The return value is the sum of the *wai write status and ESR(), not either
                    // one alone.
                    return instr.Write("*wai")+ESR();
            }
            return ErrorCode;
        }

        public int LoadState(String filename)
        {
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    // The load status comes from the write alone; no *wai or ESR() follows.
                    return instr.Write("mmemory:load:state '" + filename + "'");
            }
            return ErrorCode;
        }

        public int ParmSelect()
        {
            switch (this.NaModel)
            {
                case NaModel.PNA:
                    String buff;
                    if (instr.Read("CALC:PAR:CAT?", out buff) < 0)
                        return ErrorCode;
                    // Backslashes and quotes are stripped from the catalog reply, and the first
                    // comma-separated item is selected, e.g. "CH1_S11_1,S11" selects CH1_S11_1.
                    buff = buff.Replace("\\", String.Empty);
                    buff = buff.Replace("\"", String.Empty);
                    return this.instr.Write("CALCulate:PARameter:SELect " + buff.Split(',')[0]);
            }
            return ErrorCode;
        }
    }
}
