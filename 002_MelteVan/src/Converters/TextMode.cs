namespace MelteVan.Converters
{
    /// <summary>
    /// TextMode defines what happens with the Text value 
    /// </summary>
    public enum TextMode
    {
        /// <summary>
        /// Each mode picks the pair of words used for the two states.
        /// </summary>
        HideShowMode,
        OnOffMode,
        EnableDisableMode,
        StartStopMode
    }

}
