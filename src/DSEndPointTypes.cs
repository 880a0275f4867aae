/*
 * Ways a client configuration can be built: default, SOAP, or REST with XML or JSON.
 */
namespace Zalvizo.DswsApi
{
    /// <summary>
    /// This enum holds possible values for instantiating a zalvizo web service client configuration service type 
    /// </summary>
	public enum DSEndPointTypes
	{
		Default,
		Soap,
		RestXml,
		RestJson	
	}
}
