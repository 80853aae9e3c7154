namespace API
{
    /// <summary>
    /// Производитель устройства
    /// </summary>
    public enum Vendor
    {
        Dahua,
        HikVision,
        Sunell
    }
}
