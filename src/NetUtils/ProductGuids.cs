/*
 * Fixed identifiers for the agent products; RemoteInformation appends them to the uninstall and
 * installer-products base keys to decide which agent generation is installed.
 */
namespace Deployment.NetUtils
{
    internal class ProductGuids
    {
        internal const string LanguardPSCAgent = @"{B80297F3-25E4-4F86-9F8B-A0A2034B1796}";
        internal const string EndPointSecurity3Agent = @"{276C87FF-092A-4F30-9F2B-745F45582664}";

        internal const string EndPointSecurity3SpecialKey = @"{A68819B7-5359-40e8-A8FF-6A3DB9C46C0C}";
        internal const string EndPointSecurity4Agent = @"{927D8F90-AC7D-495B-B696-702BDAD8ED7C}";

        /// <summary>
        /// Checked under the installer products key, and only for logging.
        /// </summary>
        internal const string EndPointSecurity3AgentProductId = "FF78C672A29003F4F9B247F554856246";
        internal const string EndPointSecurity4AgentProductId = "09F8D729D7CAB5946B6907B2AD8DDEC7";
    }
}
