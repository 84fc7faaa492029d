using System.Windows.Forms;
using evdeNex;

namespace evdeNex
{
    /// <summary>
    /// Both names are analyser models; this file uses no other members of the namespace.
    /// </summary>
    public enum SaModel { E4406,PXA}
}
