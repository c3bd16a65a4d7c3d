namespace RALNEVEX.RestAPI
{
    /// <summary>
    /// Marks a reply of the care server's REST API (CRACResponse.aResponse and its kinds).
    /// </summary>
    public interface iResponse
    {
    }
}
