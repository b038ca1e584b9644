/*
 * Licence-check outcome codes, and three key-licence tables whose member names DB.GetTableName
 * writes into SQL as table names.
 */
namespace AutoprovConsts
{
	public enum ErrorTypes
	{
		NoError = 0,
		OK,
		schemeIsEmpty,
		licIDisEmpty,
		licenseKeyIsEmpty,
		SchemeNotExists,
		SchemeExpired,
		LicenseKeyNotExists,
		LicenseKeySchemeInvalid,
		LicenseKeyIsDisabled,
		LicenseKeyWasReinstalled,
		AllLicensesAreTaken
	}

	public enum dbTables
	{
		ninja_keys_license_codes,
		ninja_keys_license_presale_codes,
		ninja_keys_license_computers
	}
}
