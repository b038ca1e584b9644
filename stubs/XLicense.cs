// Stand-in for XLicense, the maker's licence library: Lic holds the salt key that decrypts a query sent without a sessionid.
// Global.asax fills it from the saltKey setting in Web.config.
namespace XLicense
{
	public class Lic
	{
		public string saltKey;
	}
}
