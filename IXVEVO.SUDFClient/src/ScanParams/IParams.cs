namespace IXVEVO.SUDFClient.ScanParams
{
    /// <summary>
    /// The parameters of a scan; each engine takes the kind it needs.
    /// </summary>
    public interface IParams
    {
    }
}
