namespace NordicWindmill{internal sealed class ConfigurationManagerAttributes{public bool? ShowRangeAsPercent;}}
