/*
 * Reads licence keys and schemes from the database into plain objects, and reads one application
 * setting. The KeysLicense constructor stores the table names in static fields that GetJugglerKey
 * reads. So a KeysLicense must be constructed before any lookup, and the last one constructed sets
 * the tables for every caller. Scheme turns the rows of a scheme query into fields.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using HelpersAutoprov;

namespace AutoprovLibs.v1
{
	public class KeysLicense
	{
		// the tables that Autoprovisioning reads
		private static string codesTable, presaleCodesTable, computersTable;

		public KeysLicense(int id, string minimalSql, string tableKeysLicenseCodes, string tableKeysLicensePresaleCodes, string tableLicenseComputers)
		{
			codesTable = tableKeysLicenseCodes;
			presaleCodesTable = tableKeysLicensePresaleCodes;
			computersTable = tableLicenseComputers;
		}

		public class Autoprovisioning
		{
			public class JugglerKey
			{
				public string LicenseKey = "";
				public string SchemeGUID = "";
				public bool IsActive;
				public DateTime LicenseDate;
				// the computer ID in each of the key's slots, "" for a free one
				public List<string> PhoneIDs = new List<string>();
			}

			// the key from the licence codes, else from the presale codes; LicenseKey stays "" when it is in neither
			public JugglerKey GetJugglerKey(string licenseKey, string schemeGUID, string param3, string licid, string licidLeft, string prevLicid)
			{
				var juggler = new JugglerKey();
				// Codes are tried before presale codes, and break stops at the first table that
				// holds the key.
				foreach (string table in new[] { codesTable, presaleCodesTable })
				{
					DataTable keys = DB.Table(table, "SELECT * FROM " + table + " WHERE license_key = ?", licenseKey);
					if (keys.Rows.Count == 0)
						continue;
					DataRow key = keys.Rows[0];
					juggler.LicenseKey = (string)key["license_key"];
					juggler.SchemeGUID = (string)key["scheme_guid"];
					juggler.IsActive = Convert.ToBoolean(key["is_active"]);
					juggler.LicenseDate = (DateTime)key["license_date"];
					// Slots are read in id order, so PhoneIDs keeps the same order from one call
					// to the next.
					foreach (DataRow computer in DB.Table(computersTable, "SELECT licid FROM " + computersTable + " WHERE license_key = ? ORDER BY id", juggler.LicenseKey).Rows)
						juggler.PhoneIDs.Add((string)computer["licid"]);
					break;
				}
				return juggler;
			}
		}
	}
}

namespace AutoprovLibs.v2.Structures.DB
{
	public class Scheme
	{
		public string GUID = "";
		public string Description = "";
		// 1899-12-31 when the scheme has no end date
		public DateTime validUntil = new DateTime(1899, 12, 31);

		public Scheme(DataTable scheme)
		{
			// With no row, every field keeps its default, GUID "" included.
			if (scheme.Rows.Count == 0)
				return;
			DataRow row = scheme.Rows[0];
			GUID = (string)row["guid"];
			Description = (string)row["description"];
			if (row["valid_until"] != DBNull.Value)
				validUntil = (DateTime)row["valid_until"];
		}
	}
}

namespace AutoprovLibs.v2
{
	public class Config
	{
		public bool LogLicenseValidation;

		public static Config GetConfig(bool reload)
		{
			// A missing LogLicenseValidation setting comes back as a null string, which
			// Convert.ToBoolean turns into false.
			return new Config { LogLicenseValidation = Convert.ToBoolean(ConfigurationManager.AppSettings["LogLicenseValidation"]) };
		}
	}
}
