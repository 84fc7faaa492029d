/*
 * Enumerations that select instrument models; SGMode and EPMModle include None.
 */
namespace evdeNex
{
    //頻率計
    public enum FcMode { _53181,_53230 }
    
    public enum SGMode
    { 
        PSG
       ,ESG
       ,MXG
       ,None
    }

    //功率計
    public enum EPMModle { EPM_A, EPM_B, None }
}
