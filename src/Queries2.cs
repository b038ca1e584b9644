/*
 * Fixed queries through DB: a contact group with its contacts, one scheme row, inserts into
 * xwcg_log and ninja_license_log, and an update of a phone's slot details. Each call uses its own
 * connection, with no transaction across calls.
 */
using System.Data;
using AutoprovConsts;
using HelpersAutoprov;

namespace Queries2
{
	public static class Contacts
	{
		// the group's row and its contacts, null when there is no such group
		public static DataSet GetContacts(string groupId, string groupsTable, string contactsTable)
		{
			var ds = new DataSet();
			// The DataTable is named groupsTable, which is how the export finds it again in the
			// DataSet.
			ds.Tables.Add(DB.Table(groupsTable, "SELECT id, name FROM contact_groups WHERE id = ?", groupId));
			if (ds.Tables[groupsTable].Rows.Count == 0)
				return null;
			// Only name and number are selected, so the XML export has exactly those two elements
			// per contact.
			ds.Tables.Add(DB.Table(contactsTable, "SELECT name, number FROM contacts WHERE group_id = ? ORDER BY id", groupId));
			return ds;
		}
	}

	public static class XWCG
	{
		public static DataTable getScheme(string schemeGUID)
		{
			return DB.Table("xwcg_schemes", "SELECT guid, description, valid_until FROM xwcg_schemes WHERE guid = ?", schemeGUID);
		}

		public static void addLog(string schemeGUID, string param2, string licid, string lcid, string licenseKey, string versionId,
			string windowsUser, string localIp, string param9, string user, string param11, string param12, string param13, string param14,
			ErrorTypes errorType, string aprParams)
		{
			// Values fill the table's columns by position after the NULL id and the NOW() time, so
			// the argument order must match the column order.
			DB.Exec("INSERT INTO xwcg_log VALUES (NULL, NOW(), ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
				schemeGUID, param2, licid, lcid, licenseKey, versionId, windowsUser, localIp, param9, user, param11, param12, param13, param14,
				errorType.ToString(), aprParams);
		}
	}

	public static class NinjaLicensing
	{
		public static void AddLicenseLog(string licenseKey, string licid, string versionId, Enums.PhoneStatus phoneStatus, Enums.RegUnregReason reason)
		{
			DB.Exec("INSERT INTO ninja_license_log VALUES (NULL, NOW(), ?, ?, ?, ?, ?)",
				licenseKey, licid, versionId, phoneStatus.ToString(), reason.ToString());
		}

		// the phone's software version, local IP and Windows user, on its slot of the key
		public static void UpdateSoftwareVersion(string licenseKey, string licid, string versionId, string localIp, string windowsUser)
		{
			DB.Exec("UPDATE " + DB.GetTableName(dbTables.ninja_keys_license_computers) + " SET version_id = ?, local_ip = ?, windows_user = ? WHERE license_key = ? AND licid = ?",
				versionId, localIp, windowsUser, licenseKey, licid);
		}
	}
}
