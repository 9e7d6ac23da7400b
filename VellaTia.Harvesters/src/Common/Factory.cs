namespace VellaTia.Common
{
    /// <summary>
    /// Base of the factories of T; HarvesterFactory is the one factory there is.
    /// </summary>
    public class Factory<T>
    {
    }
}
