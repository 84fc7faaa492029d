namespace evdeNex
{
    //二端口矢量網絡分析儀
    public enum NaModel { PNA }
}
