namespace VellaTia.Contracts
{
    public enum UnifiedLedmSource
    {
        Usb,
        Web
    }
}
