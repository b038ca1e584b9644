/*
 * Shared helpers for the licence service. DB gives MySQL access with positional parameters and
 * opens a new connection for each call. The other helpers assign a phone's computer ID to a slot
 * of a licence key, fill a path=value template and optionally encrypt it, export a contact group
 * as XML, and append to one log file. GetPhoneStatus works on a JugglerKey from GetJugglerKey and
 * updates both the database row and the key's PhoneIDs, so the same object stays current
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using AutoprovConsts;
using AutoprovLibs.v1;
using MySqlConnector;
using NinjaTools;

namespace HelpersAutoprov
{
	public static class Enums
	{
		public enum RegUnregReason
		{
			undefined = 0,
			EmptySchemeGUID,
			EmptyLicID,
			EmptyLicenseKey,
			SchemeNotExists,
			SchemeExpired,
			LicenseKeyNotExists,
			LicenseKeySchemeInvalid,
			LicenseKeyIsDisabled,
			LicenseKeyWasReinstalled,
			AllLicensesAreTaken,
			licenseOk
		}

		public enum ResponseValidateStatus
		{
			DemoMode,
			DeviceLicense
		}

		public enum PhoneStatus
		{
			Unregistered,
			HasDeviceLicense,
			LicIdUsedLeft,
			NoEmptyLicenseFound
		}
	}

	public static class DB
	{
		public static string GetTableName(dbTables table)
		{
			return table.ToString();
		}

		// runs sql with its ? placeholders filled by args in order
		private static MySqlCommand Command(string sql, object[] args)
		{
			var cmd = new MySqlCommand(sql, new MySqlConnection(ConfigurationManager.ConnectionStrings["autoprov"].ConnectionString));
			foreach (object arg in args)
				cmd.Parameters.Add(new MySqlParameter { Value = arg });
			return cmd;
		}

		public static DataTable Table(string tableName, string sql, params object[] args)
		{
			var table = new DataTable(tableName);
			// Fill opens the closed connection itself and closes it again when done.
			new MySqlDataAdapter(Command(sql, args)).Fill(table);
			return table;
		}

		public static void Exec(string sql, params object[] args)
		{
			using (MySqlCommand cmd = Command(sql, args))
			using (cmd.Connection)
			{
				cmd.Connection.Open();
				cmd.ExecuteNonQuery();
			}
		}
	}

	public static class LICID
	{
		// licidLeft: the device part of the computer ID, the text before its first '-'
		public static void ParseLICID(ref string licid, ref string licidLeft)
		{
			// Example: PC1-a gives PC1, and an ID with no '-' is its own left part.
			int dash = licid.IndexOf('-');
			licidLeft = dash < 0 ? licid : licid.Substring(0, dash);
		}

		/// <summary>
		/// Checks run in this order. A phone already in a slot keeps it. Else a prevLicid that
		/// holds a slot passes that slot to licid, even when register is false. Else the phone is
		/// refused when another slot has the same left part or the key is full. Only with register
		/// set is a free slot taken.
		/// </summary>
		public static Enums.PhoneStatus GetPhoneStatus(ref KeysLicense.Autoprovisioning.JugglerKey juggler, string licid, string licidLeft, string prevLicid, bool register)
		{
			if (juggler.PhoneIDs.Contains(licid))
				return Enums.PhoneStatus.HasDeviceLicense;

			string slot = prevLicid;
			if (prevLicid == "" || !juggler.PhoneIDs.Contains(prevLicid))
			{
				// Example: with PC1-a holding a slot, PC1-b gets LicIdUsedLeft, not a second slot.
				if (juggler.PhoneIDs.Exists(id => { string left = ""; ParseLICID(ref id, ref left); return left == licidLeft; }))
					return Enums.PhoneStatus.LicIdUsedLeft;
				if (!juggler.PhoneIDs.Contains(""))
					return Enums.PhoneStatus.NoEmptyLicenseFound;
				if (!register)
					return Enums.PhoneStatus.Unregistered;
				slot = "";
			}

			DB.Exec("UPDATE " + DB.GetTableName(dbTables.ninja_keys_license_computers) + " SET licid = ? WHERE license_key = ? AND licid = ? LIMIT 1",
				licid, juggler.LicenseKey, slot);
			juggler.PhoneIDs[juggler.PhoneIDs.IndexOf(slot)] = licid;
			return Enums.PhoneStatus.HasDeviceLicense;
		}
	}

	public static class PhoneParams
	{
		public class AprParam
		{
			public string Path;
			public string Value;

			public AprParam(string path, string value)
			{
				Path = path;
				Value = value;
			}
		}

		public static string SerializeAprParams(List<AprParam> aprParams)
		{
			// Example: paths A and B with values 1 and 2 give A=1, CRLF, B=2, the form
			// GenerateKeyBuffer splits on.
			return string.Join("\r\n", aprParams.Select(p => p.Path + "=" + p.Value));
		}
	}

	public static class HelpersNinjaTools
	{
		// the template's lines (path=value) with each param's line set, encrypted with salt when there is one
		public static byte[] GenerateKeyBuffer(ref string err, ref int errOut, string templatePath, string aprParams, string salt)
		{
			List<string> lines;
			// A template that cannot be read gives an empty buffer and errOut 1.
			try
			{
				lines = File.ReadAllLines(templatePath).ToList();
			}
			catch (Exception ex)
			{
				err = ex.Message;
				errOut = 1;
				return new byte[0];
			}

			foreach (string param in aprParams.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				// The path keeps its '=', so param A=1 replaces a line A=0 but not a line AB=0. A
				// path not found is appended.
				string path = param.Substring(0, param.IndexOf('=') + 1);
				int i = lines.FindIndex(l => l.StartsWith(path, StringComparison.Ordinal));
				if (i < 0)
					lines.Add(param);
				else
					lines[i] = param;
			}

			string text = string.Join("\r\n", lines);
			// An empty salt leaves the text plain; either way the result is its UTF-8 bytes.
			if (salt != "")
				text = new NinjaComToolsClass().EncryptString(text, salt);
			return Encoding.UTF8.GetBytes(text);
		}
	}

	public static class Contacts
	{
		public static class Export
		{
			public static byte[] XML(DataSet ds, string groupsTable, string contactsTable)
			{
				// Rows[0] needs at least one group row. Each contact row becomes a contact element
				// with one child per column, e.g. name Ann and number 111.
				var doc = new XDocument(new XElement("contacts",
					new XElement("group", new XAttribute("name", ds.Tables[groupsTable].Rows[0]["name"]),
						ds.Tables[contactsTable].Rows.Cast<DataRow>().Select(row => new XElement("contact",
							row.Table.Columns.Cast<DataColumn>().Select(c => new XElement(c.ColumnName, row[c])))))));
				var ms = new MemoryStream();
				doc.Save(ms);
				return ms.ToArray();
			}
		}
	}

	public static class Log
	{
		public static void WriteLog(string source, string message)
		{
			Append(source + "\t" + message);
		}

		public static void LicenseValidation(string licid, string licenseKey, string schemeGUID, Enums.RegUnregReason reason)
		{
			Append("LicenseValidation\tLICID: " + licid + "\tLicenseKey: " + licenseKey + "\tScheme: " + schemeGUID + "\t" + reason);
		}

		public static void LicenseCheckYoda(string text)
		{
			Append(text);
		}

		/// <summary>
		/// One lock serves all log methods, since concurrent requests append to the same file.
		/// </summary>
		private static readonly object fileLock = new object();

		private static void Append(string text)
		{
			// AppendAllText creates the file on first write; each line is the local time, a tab
			// and the text.
			lock (fileLock)
				File.AppendAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "autoprov.log"),
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + text + Environment.NewLine);
		}
	}
}
