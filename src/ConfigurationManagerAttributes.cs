namespace ForsakenPowerDuration
{
    /// <summary>
    /// Handed as a tag with each setting; a configuration manager reads these fields by name.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? IsAdvanced;
        public bool? ShowRangeAsPercent;
    }
}
