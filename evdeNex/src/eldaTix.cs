/*
 * Wraps one evdeNex VISA session behind virtual methods that derived instrument classes can
 * override. Each method forwards to instr and returns its VISA status, which ErrorCode also
 * exposes. The constructors build instr from ConnectionString and then call Initilize. Open builds
 * a fresh instr before opening, so Open must come before any Write or Read.
 */
namespace evdeNex
{
    public class eldaTix
    {
        /// <summary>
        /// Every Open replaces this, so a reference taken earlier is not the opened session.
        /// </summary>
        public evdeNex instr;
        protected int id;

        public int ErrorCode
        {
            get { return instr.viError; }
            set { instr.viError = value; }
        }
        /// <summary>
        /// For lan "0" and ip "host" this gives "TCPIP0::host::inst0::INSTR".
        /// </summary>
        public static string VxiStringBuilder(string lan, string ip)
        {
            return "TCPIP0::" + ip + "::inst" + lan + "::INSTR";
        }

        public string ConnectionString = "GPIB0::0::INSTR";

        public eldaTix()
        {
            instr = new evdeNex(ConnectionString);
            // Initilize is virtual, so an override runs before the derived constructor body.
            Initilize();
        }

        public eldaTix(string connectionString)
        {
            ConnectionString = connectionString;
            instr = new evdeNex(ConnectionString);
            Initilize();
        }
        public virtual void Initilize() { }
        public virtual void Dispose() { }

        public virtual int Open()
        {
            instr = new evdeNex(ConnectionString);
            return instr.Open();
        }
        public virtual int Open(int tmo)
        {
            instr = new evdeNex(ConnectionString);
            return instr.Open(tmo);
        }

        public virtual int Close()
        {
            return instr.Close();
        }

        public virtual int IDN(out string readings)
        {
            return instr.Read("*idn?",out readings);
        }

        public virtual int Rest()
        {
            return instr.Write("*RST");
        }
        public virtual int Write(string cmd)
        {
            return instr.Write(cmd);
        }

        public virtual int Read(out string readings)
        {
            return instr.Read(out readings);
        }
        public virtual int Read(string cmd,out string readings)
        {
            return instr.Read(cmd,out readings);
        }
        /// <summary>
        /// Returns only the status; the reply text is read and dropped.
        /// </summary>
        public virtual int ESR()
        {
            instr.Write("*ESR?");
            string reply = string.Empty;
            // Reads are repeated until a non-empty reply arrives; a negative status, such as a
            // timeout, ends the wait and is returned.
            while (reply.Length < 1 && ErrorCode >= 0)
            {
                instr.Read(out reply);
            }
            return ErrorCode;
        }

    }
}
