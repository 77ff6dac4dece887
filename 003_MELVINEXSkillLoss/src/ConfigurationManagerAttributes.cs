namespace MELVINEX.SkillLoss
{
    /// <summary>
    /// Settings that a configuration manager reads from a ConfigDescription's tags: admin-only
    /// entries and the text converters of a custom value type.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public System.Func<object, string> ObjToStr;
        public System.Func<string, object> StrToObj;
    }
}
