/*
 * Both constants hold the same value, and every contract here uses them. Changing either one
 * changes the XML names sent to the service.
 */
namespace Zalvizo.DswsApi
{
	static class NamespaceConstants
	{
		public const string ServiceV1 = "http://dsws.zalvizo.com/client/V1/";
		public const string DataContractV1 = "http://dsws.zalvizo.com/client/V1/";
	}
}
