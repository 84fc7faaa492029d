using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace evdeNex
{
    public class evdeNex
    {
        int resourceManager;
        public int viError;
        int session;

        public int visaError { get { return viError; } }

        //係設備嘅連接字符串
        private string ConnectionString;

        //初始化
        public evdeNex(string add)
        {
            resourceManager = 0;
            session = 0;
            viError = 0;
            ConnectionString = add;
        }

        //開啟
        //打開Visa 回話 
        public int Open()
        {
            // The result of viOpenDefaultRM is overwritten by viOpen, so only the session open
            // status is returned; a failed resource manager open shows up as a viOpen error.
            viError = visa32.viOpenDefaultRM(out resourceManager);
            // The last-but-one argument is the VISA open timeout; zero here means no wait for a
            // locked resource.
            viError = visa32.viOpen(resourceManager, ConnectionString, 0, 0, out session);
            return viError;
        }

        //開啟
        //打開Visa 回話 
        public int Open(int tmo)
        {
            viError = visa32.viOpenDefaultRM(out resourceManager);
            // tmo is passed as the VISA open timeout, so a locked resource can be waited on for
            // that long before failing.
            viError = visa32.viOpen(resourceManager, ConnectionString, 0, tmo, out session);
            return viError;
        }

        //關閉Visa回話
        public int Close()
        {
            // The session is closed before the resource manager; only the resource manager close
            // status is returned.
            viError = visa32.viClose(session);
            viError = visa32.viClose(resourceManager);
            return viError;
        }

        //發送命令
        public int Write(string command)
        {
            // A newline terminator is appended so the instrument sees the end of the command.
            command += "\n";
            // The command is passed as the format string, so any '%' in it is read as a conversion
            // by viPrintf.
            viError = visa32.viPrintf(session, command);
            return viError;
        }

        //讀取返回值
        public int Read(out string readback)
        {
            //specify the length of our receive buffer
            StringBuilder rdstring = new StringBuilder(1000);
            //Read a value from instrument
            viError = visa32.viScanf(session, "%1000t", rdstring);
            // At most 1000 characters are read, so a longer reply is left in the buffer for the
            // next read.
            readback = rdstring.ToString();
            return viError;
        }
        public int Read(string command, out string readback)
        {
            // Only the read status is returned; a failed write is overwritten by the read result.
            viError = Write(command);
            viError = Read(out readback);
            return viError;
        }

        //讀取原生 Float 數據
        public int GetPnaTrace32(out decimal[] array)
        {
            // array stays null whenever a read fails before the data block is reached.
            array = null;
            //Creat a 1byte containor to read the scale of length 
            byte[] fb = new byte[1];
            //define the initial length of the read containor to be 1 just for
            //scanf it only make sense that the containor length is equal to
            //or overwhelm the length of requst
            int l1 = 1;
            //scan the '#' notice the return value is the length of the data be 
            //read
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            // Each step returns on a negative VISA status, so the stream can be left partly
            // consumed.
            if (viError < 0) return viError;
            //scan the following bytes saved into buffer the return value is
            //scale of the following byte
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            if (viError < 0) return viError;
            // BitConverter.ToString of one byte gives two hex digits, so an ASCII digit byte 0x34
            // gives "34", and 34 - 30 = 4 digits of length follow.
            int scalebyte = Convert.ToInt32(BitConverter.ToString(fb)) - 30;
            //scan the bytes of the data's length to get the length of the following 
            //message
            fb = new byte[scalebyte];
            int length = scalebyte; 
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            if (viError < 0) return viError;
            string s1 = string.Empty;
            for (int i = 0; i < scalebyte; i++)
            {
                // Each length byte is an ASCII digit; its hex text is "3d", so the second
                // character is the digit itself. For example "0804" gives 804.
                s1 += BitConverter.ToString(fb, i, 1).Substring(1, 1);
            }
            int contentbyte = Convert.ToInt32(s1);
            //we are gonna read a 4bytes length decimal type data a unit so the expected result
            //is an array with elements' number = contentbyte/4
            int expectArrLength = contentbyte / 4;
            // create aBte array to containn the read data and a Decimal
            // array with the right elements number 
            fb = new byte[contentbyte];
            // Each 4-byte group becomes one value; a remainder below 4 bytes is ignored, so 804
            // bytes give 201 values.
            array = new decimal[expectArrLength];
            //scan the bytes for raw data and reassemble it into 4bytes units  
            //and then convert it to 4bytes float  and then save it in the 
            //Decimal array. 
            viError = visa32.viScanf(session, "%#y", ref contentbyte, fb);
            if (viError < 0) return viError;
            for (int i = 0; i < expectArrLength; i++)
            {
                // BitConverter.ToSingle uses the machine byte order, so the instrument must send
                // floats in that order.
                array[i] = Convert.ToDecimal(BitConverter.ToSingle(fb, i * 4));
            }
            //Trushed the last 2 bytes used for indicating the end.
            fb = new byte[2];
            length = 2;
            // The two trailing terminator bytes are drained so the next read starts on fresh data.
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            return viError;
        }
        //讀取n9080a圖像數據
        public int GetPnaFile(out byte[] buffer)
        {
            buffer = null;
            //Creat a 1byte containor to read the scale of length 
            byte[] fb = new byte[1];
            //define the initial length of the read containor to be 1 just for
            //scanf it only make sense that the containor length is equal to
            //or overwhelm the length of requst
            int l1 = 1;
            //scan the '#' notice the return value is the length of the data be 
            //read
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            if (viError < 0) return viError;
            //scan the following bytes saved into buffer the return value is
            //scale of the following byte
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            if (viError < 0) return viError;
            // Same digit-count decode as the trace reader: an ASCII '6' (0x36) gives 36 - 30 = 6.
            int scalebyte = Convert.ToInt32(BitConverter.ToString(fb)) - 30;
            //scan the bytes of the data's length to get the length of the following 
            //message
            fb = new byte[scalebyte];
            int length = scalebyte;
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            if (viError < 0) return viError;
            string s1 = string.Empty;
            for (int i = 0; i < scalebyte; i++)
            {
                s1 += BitConverter.ToString(fb, i, 1).Substring(1, 1);
            }
            int contentbyte = Convert.ToInt32(s1);
            //we are gonna read a contentbyte length Bmp file 
            buffer = new byte[contentbyte];
            //scan the bytes for raw data
            viError = visa32.viScanf(session, "%#y", ref contentbyte, buffer);
            if (viError < 0) return viError;
            //Trushed the last 2 bytes used for indicating the end.
            fb = new byte[2];
            length = 2;
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            return viError;
        }
        /// <summary>
        /// Returns the stored memory trace as floats; VISA statuses stay only in viError, since no
        /// step stops on failure.
        /// </summary>
        public Collection<float> GetPnaMeMFloat()
        {
            // Byte order is swapped and the format is set to 32-bit real before the query, so the
            // reply is a binary block of little-endian floats.
            Write("form:bord swap");
            Write("format:data REAL,32");
            Write("CALCulate:DATA? SMEM");

            //Creat a 1byte containor to read the scale of length 
            byte[] fb = new byte[1];
            //define the initial length of the read containor to be 1 just for
            //scanf it only make sense that the containor length is equal to
            //or overwhelm the length of requst
            int l1 = 1;
            //scan the '#' notice the return value is the length of the data be 
            //read
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            //scan the following bytes saved into buffer the return value is
            //scale of the following byte
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            int scalebyte = Convert.ToInt32(BitConverter.ToString(fb)) - 30;
            //scan the bytes of the data's length to get the length of the following 
            //message
            fb = new byte[scalebyte];
            int length = scalebyte;

            viError = visa32.viScanf(session, "%#y", ref length, fb);

            string s1 = string.Empty;
            for (int i = 0; i < scalebyte; i++)
            {
                s1 += BitConverter.ToString(fb, i, 1).Substring(1, 1);
            }
            int contentbyte = Convert.ToInt32(s1);
            //we are gonna read a 4bytes length ( C)float type data a unit so the expected result
            //is an array with elements' number = contentbyte/4
            int expectArrLength = contentbyte / 4;
            // create aBte array to containn the read data and a float
            // collection
            fb = new byte[contentbyte];
            Collection<float> array = new Collection<float>();
            //scan the bytes for raw data and reassemble it into 4bytes units  
            //and then convert it to 4bytes float  and then save it in the 
            //collection. 
            viError = visa32.viScanf(session, "%#y", ref contentbyte, fb);
            for (int i = 0; i < expectArrLength; i++)
            {
                array.Add(BitConverter.ToSingle(fb, i * 4));
            }
            //Trushed the last 2 bytes used for indicating the end.
            fb = new byte[2];
            length = 2;
            viError = visa32.viScanf(session, "%#y", ref length, fb);

            
            return array;
        }

        /// <summary>
        /// Reads one channel's data as interleaved real and imaginary floats, using the two header
        /// bytes and then a two-byte length.
        /// </summary>
        public float[] GetVnaRaw(int chan)
        {
            Write("CHAN" + chan.ToString());
            Write("FORM5");
            Write("OUTPDATF");

            byte[] fb = new byte[2];
            int length = 2;
            //讀取掉前面兩個字節
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            byte[] fb2 = new byte[2];
            int length2 = 2;
            viError = visa32.viScanf(session, "%#y", ref length2, fb2);
            // The byte count is taken in machine byte order from the two header bytes, so it
            // cannot be above 65535.
            int byteCount = BitConverter.ToUInt16(fb2, 0);
            // Each point takes 8 bytes, a real and an imaginary float, so 1608 bytes give 201
            // points and 402 floats.
            int points = byteCount / 8;// real value take 4byte while image value also take 4chars
            byte[] bb2 = new byte[byteCount];
            float[] sdata = new float[points * 2];
            viError = visa32.viScanf(session, "%#y", ref byteCount, bb2);

            for (int i = 0; i < points * 2; i++)
                sdata[i] = BitConverter.ToSingle(bb2, i * 4);
            return sdata;
        }

        /// <summary>
        /// Reads channels 1 to 4 into one table: columns 0-1 hold channel 1's real and imaginary
        /// parts, 2-3 channel 2, and so on.
        /// </summary>
        public float[,] GetVnaRaw2()
        {
            Write("CHAN1");
            Write("FORM5");
            Write("OUTPDATF");

            byte[] fb = new byte[2];
            int length = 2;
            //讀取掉前面兩個字節
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            byte[] fb2 = new byte[2];
            int length2 = 2;
            viError = visa32.viScanf(session, "%#y", ref length2, fb2);
            int byteCount = BitConverter.ToUInt16(fb2, 0);

            int points = byteCount / 8;// real value take 4byte while image value also take 4chars

            // The point count comes from channel 1 only; the later channels are assumed to have
            // the same size.
            float[,] sdata = new float[points, 8];

            byte[] bb2 = new byte[byteCount];
            // bb2 is sized from channel 1 and reused, so a longer later channel overruns it.
            viError = visa32.viScanf(session, "%#y", ref byteCount, bb2);

            for (int i = 0; i < points; i++)
            {
                sdata[i, 0] = BitConverter.ToSingle(bb2, i * 8);
                sdata[i, 1] = BitConverter.ToSingle(bb2, i * 8 + 4);
            }

            Write("CHAN2");
            Write("FORM5");
            Write("OUTPDATF");
            // length and length2 still hold 2 from the first read, so the header reads are the
            // same as for channel 1.
            fb = new byte[2];
            //讀取掉前面兩個字節
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            fb2 = new byte[2];
            viError = visa32.viScanf(session, "%#y", ref length2, fb2);
            byteCount = BitConverter.ToUInt16(fb2, 0);
            viError = visa32.viScanf(session, "%#y", ref byteCount, bb2);

            for (int i = 0; i < points; i++)
            {
                sdata[i, 2] = BitConverter.ToSingle(bb2, i * 8);
                sdata[i, 3] = BitConverter.ToSingle(bb2, i * 8 + 4);
            }

            Write("CHAN3");
            Write("FORM5");
            Write("OUTPDATF");
            fb = new byte[2];
            //讀取掉前面兩個字節
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            fb2 = new byte[2];
            viError = visa32.viScanf(session, "%#y", ref length2, fb2);
            byteCount = BitConverter.ToUInt16(fb2, 0);
            viError = visa32.viScanf(session, "%#y", ref byteCount, bb2);

            for (int i = 0; i < points; i++)
            {
                sdata[i, 4] = BitConverter.ToSingle(bb2, i * 8);
                sdata[i, 5] = BitConverter.ToSingle(bb2, i * 8 + 4);
            }

            Write("CHAN4");
            Write("FORM5");
            Write("OUTPDATF");
            fb = new byte[2];
            //讀取掉前面兩個字節
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            fb2 = new byte[2];
            viError = visa32.viScanf(session, "%#y", ref length2, fb2);
            byteCount = BitConverter.ToUInt16(fb2, 0);
            viError = visa32.viScanf(session, "%#y", ref byteCount, bb2);

            for (int i = 0; i < points; i++)
            {
                sdata[i, 6] = BitConverter.ToSingle(bb2, i * 8);
                sdata[i, 7] = BitConverter.ToSingle(bb2, i * 8 + 4);
            }
            return sdata;
        }

        /// <summary>
        /// Fills columns iSaa, iSab, iSba and iSbb and the column after each one from channels 1 to
        /// 4 in that order; data must have at least 'points' rows and column index + 1 in range.
        /// </summary>
        public float[,] GetVnaRaw2(float[,] data, int iSaa,int iSab,int iSba, int iSbb)
        {
            // A null table is returned without any instrument I/O.
            if (data == null)
                return data;

            Write("CHAN1");
            Write("FORM5");
            Write("OUTPDATF");

            byte[] fb = new byte[2];
            int length = 2;
            //讀取掉前面兩個字節
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            byte[] fb2 = new byte[2];
            int length2 = 2;
            viError = visa32.viScanf(session, "%#y", ref length2, fb2);
            int byteCount = BitConverter.ToUInt16(fb2, 0);

            int points = byteCount / 8;// real value take 4byte while image value also take 4chars

            byte[] bb2 = new byte[byteCount];
            viError = visa32.viScanf(session, "%#y", ref byteCount, bb2);
            for (int i = 0; i < points; i++)
            {
                data[i, iSaa] = BitConverter.ToSingle(bb2, i * 8);
                data[i, iSaa + 1] = BitConverter.ToSingle(bb2, i * 8 + 4);
            }

            Write("CHAN2");
            Write("FORM5");
            Write("OUTPDATF");
            fb = new byte[2];
            //讀取掉前面兩個字節
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            fb2 = new byte[2];
            viError = visa32.viScanf(session, "%#y", ref length2, fb2);
            byteCount = BitConverter.ToUInt16(fb2, 0);
            viError = visa32.viScanf(session, "%#y", ref byteCount, bb2);

            for (int i = 0; i < points; i++)
            {
                data[i, iSab] = BitConverter.ToSingle(bb2, i * 8);
                data[i, iSab + 1] = BitConverter.ToSingle(bb2, i * 8 + 4);
            }

            Write("CHAN3");
            Write("FORM5");
            Write("OUTPDATF");
            fb = new byte[2];
            //讀取掉前面兩個字節
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            fb2 = new byte[2];
            viError = visa32.viScanf(session, "%#y", ref length2, fb2);
            byteCount = BitConverter.ToUInt16(fb2, 0);
            viError = visa32.viScanf(session, "%#y", ref byteCount, bb2);

            for (int i = 0; i < points; i++)
            {
                data[i, iSba] = BitConverter.ToSingle(bb2, i * 8);
                data[i, iSba + 1] = BitConverter.ToSingle(bb2, i * 8 + 4);
            }

            Write("CHAN4");
            Write("FORM5");
            Write("OUTPDATF");
            fb = new byte[2];
            //讀取掉前面兩個字節
            viError = visa32.viScanf(session, "%#y", ref length, fb);
            fb2 = new byte[2];
            viError = visa32.viScanf(session, "%#y", ref length2, fb2);
            byteCount = BitConverter.ToUInt16(fb2, 0);
            viError = visa32.viScanf(session, "%#y", ref byteCount, bb2);

            for (int i = 0; i < points; i++)
            {
                data[i, iSbb] = BitConverter.ToSingle(bb2, i * 8);
                data[i, iSbb + 1] = BitConverter.ToSingle(bb2, i * 8 + 4);
            }
            return data;
        }

        //讀取原生 Float 數據
        public int GetEsaTrace32(out decimal[] array)
        {
            array = null;
            //Creat a 2byte containor to read the scale of length 
            byte[] fb = new byte[2];
            //define the initial length of the read containor to be 1 just for
            //scanf it only make sense that the containor length is equal to
            //or overwhelm the length of requst
            int l1 = 1;
            //scan the '#' notice the return value is the length of the data be 
            //read
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            if (viError < 0) return viError;
            //scan the following bytes saved into buffer the return value is
            //scale of the following byte
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            if (viError < 0) return viError;
            // BitConverter.ToChar reads both bytes of fb; the second byte is still zero from
            // allocation, so this is the ASCII digit itself.
            char fb1 = BitConverter.ToChar(fb, 0);
            // The digit after '#' is the number of length digits that follow.
            int scalebyte = Convert.ToInt16(fb1.ToString());
            //scan the bytes of the data's length to get the length of the following 
            //message
            byte[] digit = new byte[2];
            int length = 1;
            int l2 = 0;
            for (int i = 0; i < scalebyte; i++)
            {
                viError = visa32.viScanf(session, "%#y", ref length, digit);
                if (viError < 0) return viError;

                //transfer char type to int type
                char fb2 = BitConverter.ToChar(digit, 0);
                // Length digits are read one at a time and weighted by powers of ten, so "1604"
                // gives 1*1000 + 6*100 + 0*10 + 4 = 1604.
                l2 = l2 + Convert.ToInt16(fb2.ToString()) * (int)Math.Pow(10, scalebyte - 1 - i);
            }
            byte[] array1 = new byte[l2];
            //we are gonna read a 4bytes length (float type) data a unit so the expected result
            //is an array with elements' number = contentbyte/4
            int expectArrLength = l2 / 4;
            // create a Decimal
            // array with the right elements number 
            array = new decimal[expectArrLength];
            //scan the bytes for raw data and reassemble it into 4bytes units  
            //and then convert it to 4bytes float  and then save it in the 
            //Decimal array. 
            viError = visa32.viScanf(session, "%#y", ref l2, array1);
            if (viError < 0) return viError;
            for (int i = 0; i < expectArrLength; i++)
            {
                array[i] = (decimal)BitConverter.ToSingle(array1, i * 4);
            }
            //Trushed the last bytes used for indicating the end.
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            return viError;
        }

        //讀取原生 Float 數據
        //頻率值for ESA的顯示光標數據
        public int GetEsaTrace32(out decimal[] array,decimal offset)
        {
            array = null;
            //Creat a 2byte containor to read the scale of length 
            byte[] fb = new byte[2];
            //define the initial length of the read containor to be 1 just for
            //scanf it only make sense that the containor length is equal to
            //or overwhelm the length of requst
            int l1 = 1;
            //scan the '#' notice the return value is the length of the data be 
            //read
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            if (viError < 0) return viError;
            //scan the following bytes saved into buffer the return value is
            //scale of the following byte
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            if (viError < 0) return viError;
            char fb1 = BitConverter.ToChar(fb, 0);
            int scalebyte = Convert.ToInt16(fb1.ToString());
            //scan the bytes of the data's length to get the length of the following 
            //message
            byte[] digit = new byte[2];
            int length = 1;
            int l2 = 0;
            for (int i = 0; i < scalebyte; i++)
            {
                viError = visa32.viScanf(session, "%#y", ref length, digit);
                if (viError < 0) return viError;

                //transfer char type to int type
                char fb2 = BitConverter.ToChar(digit, 0);
                l2 = l2 + Convert.ToInt16(fb2.ToString()) * (int)Math.Pow(10, scalebyte - 1 - i);
            }
            byte[] array1 = new byte[l2];
            //we are gonna read a 4bytes length (float type) data a unit so the expected result
            //is an array with elements' number = contentbyte/4
            int expectArrLength = l2 / 4;
            // create a Decimal
            // array with the right elements number 
            array = new decimal[expectArrLength];
            //scan the bytes for raw data and reassemble it into 4bytes units  
            //and then convert it to 4bytes float  and then save it in the 
            //Decimal array. 
            viError = visa32.viScanf(session, "%#y", ref l2, array1);
            if (viError < 0) return viError;
            for (int i = 0; i < expectArrLength; i++)
            {
                // offset is added to every value after the float is converted to decimal.
                array[i] = ((decimal)BitConverter.ToSingle(array1, i * 4))+offset;
            }
            //Trushed the last bytes used for indicating the end.
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            return viError;
        }

        //讀取原生 double 數據
        public double[] GetTraceDouble(int vi)
        {
            //Creat a 2byte containor to read the scale of length 
            byte[] fb = new byte[2];
            //define the initial length of the read containor to be 1 just for
            //scanf it only make sense that the containor length is equal to
            //or overwhelm the length of requst
            int l1 = 1;
            //scan the '#' notice the return value is the length of the data be 
            //read
            viError = visa32.viScanf(vi, "%#y", ref l1, fb);
            //scan the following bytes saved into buffer the return value is
            //scale of the following byte
            viError = visa32.viScanf(vi, "%#y", ref l1, fb);
            char fb1 = BitConverter.ToChar(fb, 0);
            int scalebyte = Convert.ToInt16(fb1.ToString());
            //scan the bytes of the data's length to get the length of the following 
            //message
            fb = new byte[2];
            int length = 1;
            int l2 = 0;

            for (int i = 0; i < scalebyte; i++)
            {
                viError = visa32.viScanf(vi, "%#y", ref length, fb);

                //transfer char type to int type
                char fb2 = BitConverter.ToChar(fb, 0);
                l2 = l2 + Convert.ToInt16(fb2.ToString()) * (int)Math.Pow(10, scalebyte - 1 - i);
            }
            byte[] array1 = new byte[l2];
            //we are gonna read a 8bytes length (double type) data a unit so the expected result
            //is an array with elements' number = contentbyte/8
            int expectArrLength = l2 / 8;
            // create aBte array to containn the read data and a double
            // array with the right elements number 
            double[] array = new double[expectArrLength];
            //scan the bytes for raw data and reassemble it into 8bytes units  
            //and then convert it to 8bytes float  and then save it in the 
            //double array. 
            viError = visa32.viScanf(vi, "%#y", ref l2, array1);
            for (int i = 0; i < expectArrLength; i++)
            {
                array[i] = BitConverter.ToDouble(array1, i * 8);
            }
            return array;
        }
        public double[] GetTraceDouble()
        {
            return GetTraceDouble(session);
        }

        //寫文件
        public int WriteFile(string cmd, byte[] buffer)
        {
            //creat a new byte[]buffer contains cmd
            int bytenumber = buffer.Length;
            // Builds a definite-length block header: 1234 bytes gives "#41234", four digits then
            // the count.
            string scmd = "#" + bytenumber.ToString().Length.ToString()
                + bytenumber.ToString();
            // cmd is joined directly to the header, so it must hold its own separator before the
            // block.
            viError = visa32.viPrintf(session, cmd+scmd);
            if (viError < 0) return viError;
            // "%*y" sends exactly bytenumber bytes of buffer as binary.
            viError = visa32.viPrintf(session, "%*y", bytenumber, buffer);
            if (viError < 0) return viError;
            viError = visa32.viPrintf(session, "\n");
            return viError;
        }

        //讀取圖像
        public int GetImageStream(out System.IO.Stream stream)
        {
            stream = null;
            //Creat a 2byte containor to read the scale of length 
            byte[] fb = new byte[2];
            //define the initial length of the read containor to be 1 just for
            //scanf it only make sense that the containor length is equal to
            //or overwhelm the length of requst
            int l1 = 1;
            //scan the '#' notice the return value is the length of the data be 
            //read
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            if (viError < 0) return viError;
            //scan the following bytes saved into buffer the return value is
            //scale of the following byte
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            if (viError < 0) return viError;
            char fb1 = BitConverter.ToChar(fb, 0);
            int scalebyte = Convert.ToInt16(fb1.ToString());
            //scan the bytes of the data's length to get the length of the following 
            //message
            byte[] digit = new byte[2];
            int length = 1;
            int l2 = 0;
            for (int i = 0; i < scalebyte; i++)
            {
                viError = visa32.viScanf(session, "%#y", ref length, digit);
                if (viError < 0) return viError;

                //transfer char type to int type
                char fb2 = BitConverter.ToChar(digit, 0);
                l2 = l2 + Convert.ToInt16(fb2.ToString()) * (int)Math.Pow(10, scalebyte - 1 - i);
            }
            byte[] array1 = new byte[l2];
            //scan the bytes for raw image data
            viError = visa32.viScanf(session, "%#y", ref l2, array1);
            if (viError < 0) return viError;
            stream = new System.IO.MemoryStream(array1);
            
            //Trushed the last bytes used for indicating the end.
            viError = visa32.viScanf(session, "%#y", ref l1, fb);
            return viError;
        }

        //讀取原生 Float 數據
        public float[] GetSpectrumFloat(int vi, int nop, float refer,float scale)
        {
            //對這個E5063而言
            //首先要讀取掉前面的幾個字節
            float[] sdata = new float[nop];
            byte[] fb = new byte[2];
            int length = 2;
            //讀取掉前面兩個字節
            viError = visa32.viScanf(vi, "%#y", ref length, fb);
            byte[] fb2 = new byte[2];
            int length2 = 2;
            viError = visa32.viScanf(vi, "%#y", ref length2, fb2);
            // The buffer holds exactly 601 two-byte points, so nop must be at most 601.
            byte[] bb2 = new byte[1202];
            int byteCount = BitConverter.ToUInt16(fb2, 0);
            viError = visa32.viScanf(vi, "%#y", ref byteCount, bb2);
            byte[] deb = new byte[2];
            int pos = 0;
            //transfer the raw data to the actual data
            for (int i = 0; i < nop; i++)
            {
                // Each point is big-endian, so its two bytes are swapped before the conversion to
                // the machine order.
                deb[1] = bb2[i * 2];
                deb[0] = bb2[i * 2 + 1];

                pos = BitConverter.ToUInt16(deb, 0);
                sdata[i] = refer - scale * (600f - pos) / 60f;
            }
            return sdata;
        }

        public float[] GetSpectrumFloat(float refer,float scale)
        {
            return GetSpectrumFloat(session, 601,refer,scale);
        }

        
        //等待儀器返回
        public string Wait(string cmd)
        {
            cmd += "\n";
            System.Text.StringBuilder rdstring = new StringBuilder(10);
            //發送指令
            viError = visa32.viPrintf(session, cmd);
            do
            {
                //讀取儀器狀態
                viError = visa32.viScanf(session, "%t", rdstring);
            }
            while (rdstring.Length <= 0 && viError >= 0);
            return rdstring.ToString();
        }

        /// <summary>
        /// Appends "*OPC?" so the reply comes only when the command has finished; a timeout or any
        /// negative status ends the wait.
        /// </summary>
        public int Opc(string cmd)
        {
            //define the containor to recive the message
            StringBuilder rdstring = new StringBuilder(10);
            //send the cmd followed by a OPC? to identify the complish of the command
            viError = visa32.viPrintf(session, cmd + "; *OPC?\n");
            if (viError < 0) return viError;

            do
            {
                //continiousely read the feedback command until the request OPC? is finished 
                //then the vi will be Timeout and quit from the do while loop.
                viError = visa32.viScanf(session, "%t", rdstring);
                if (viError < 0) return viError;
            }
            while (rdstring.Length <= 0);
            return viError;
        }

        public int OPC_old(string cmd)
        {
            cmd += "\n";
            //define the containor to recive the message
            StringBuilder rdstring = new StringBuilder(10);
            //send the cmd followed by a OPC? to identify the complish of the command
            viError = visa32.viPrintf(session, "OPC?;" + cmd);
            if (viError < 0) return viError;

            do
            {
                //continiousely read the feedback command until the request OPC? is finished 
                //then the vi will be Timeout and quit from the do while loop.
                viError = visa32.viScanf(session, "%t", rdstring);
                if (viError < 0) return viError;
            }
            while (rdstring.Length <= 0); 
            return viError;
        }

        public int Done(string cmd)
        {
            // The command and the "Done?" query are sent in one line, split by ';'.
            cmd += ";";

            //define the containor to recive the message;
            StringBuilder rdstring = new StringBuilder(10);
            //send the cmd followed by a Done? to identify the complish of the command
            viError = visa32.viPrintf(session, cmd+" Done?\n");
            if (viError < 0) return viError;
            do
            {
                //continiousely read the feedback command until the request Done? is finished 
                //then the vi will be Timeout and quit from the do while loop.
                viError = visa32.viScanf(session, "%t", rdstring);
                if (viError < 0) return viError;
            }
            while (rdstring.Length <= 0);
            return viError;
        }
    }
}
