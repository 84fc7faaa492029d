namespace evdeNex
{
    /// <summary>
    /// Spectrum analyser models; viSA chooses its command set by them.
    /// </summary>
    public enum SaModel { E4406,PXA}
}
