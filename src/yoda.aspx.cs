/*
 * Answers a device's licence validation request with a generated .apr key file. The nested
 * QueryString class decrypts the str query parameter into semicolon-separated name=value pairs.
 * Page_Init checks that the scheme, computer id and licence key are present, then looks up the
 * scheme and the licence key. It reduces the outcome to a ValidateStatus, an error type and a log
 * reason, which become serialized APR parameters that GenerateAPR fills into a template. Logs are
 * written after the buffer is built, and the file is sent unless the query string is empty.
 */
using System;
using System.Collections.Generic;
using HelpersAutoprov;
using AutoprovConsts;
using HelpersObnorelPublic;
using Microsoft.VisualBasic;
using System.Web;
using NinjaTools;

public partial class yoda : System.Web.UI.Page
{
	public enum errorMessage
	{
		invalidLicence = 0,
		dbNotAccessible
	}

	/// <summary>
	/// Parses everything in its constructor, so it must be created during a request where
	/// HttpContext.Current and the licence application variable are available.
	/// </summary>
	private class QueryString
	{
		/// <summary>
		/// The member names double as the lowercase keys looked up in the decrypted query, so
		/// renaming a member changes which key is read.
		/// </summary>
		private enum qsParamName
		{
			aid = 0, //LicenseKey (Scheme GUID - [aid=AliD])
			licid, //ComputerID
			prevlicid, //Previous LicID - computer id replace
			lcid, //LocaleID
			tagstr, //SchemeGUID
			vid, //SchemeVersion
			winuser, //Windows Username
			localip, //Local IP address
			user //UserName
		}

		/// <summary>
		/// True only when the client sent sessionid; GenerateAPR then embeds SaltKey into the
		/// returned file.
		/// </summary>
		public bool SetSaltKeyInResponse;
		public string SaltKey;
		public int LangCode;
		public string LICID;
		public string LICID_Left;
		public string PreviousLicID;
		public string LicenseKey;
		public string SchemeGUID;
		public string VersionID;
		public string WindowsUser;
		public string LocalIP;
		public string User;

		public string QueryDec;
		private string[] strParams;

		/// <summary>
		/// Scans every pair and keeps the last one whose lowercased key matches, returning an empty
		/// string when none does. Only the text between the first and second equals sign is taken,
		/// so "user=a=b" yields "a".
		/// </summary>
		private string GetQsParamValue(qsParamName qsParam)
		{
			string ret = "";

			foreach (var p in strParams)
			{
				// Entries without an equals sign, such as the empty item after a trailing
				// semicolon, are skipped.
				if (p != "" & p.IndexOf("=") > -1)
				{
					var tmp = Strings.Split(p, "=");
					if (tmp.Length > 1)
					{
						if (tmp[0].ToLower() == qsParam.ToString())
						{
							ret = tmp[1];
						}
					}
				}
			}

			return ret;
		}

		public QueryString()
		{
			XLicense.Lic lic = (XLicense.Lic)HttpContext.Current.Application["AppVarName_License"];

			var request = HttpContext.Current.Request;
			string sessid = request.QueryString["sessionid"];
			if (!string.IsNullOrEmpty(sessid))
			{
				SetSaltKeyInResponse = true;
				SaltKey = sessid;
			}
			else
			{
				// Without a sessionid, the salt comes from the licence object stored in
				// application state.
				SaltKey = lic.saltKey;
			}
			string str = request.QueryString["str"];

			str = HttpUtility.UrlDecode(str, System.Text.Encoding.UTF8);
			// URL decoding turns each plus into a space. Replacing every space from position 1
			// onward restores the plus signs the encrypted text needs.
			str = Strings.Replace(str, " ", "+", 1);

			NinjaComTools n = new NinjaComToolsClass();
			
			// The same SaltKey chosen above decrypts the query, so a client sending sessionid must
			// have encrypted str with that value.
			QueryDec = n.DecryptString(str, SaltKey);
			strParams = Strings.Split(QueryDec, ";");

			// A missing or non-numeric lcid falls back to _defaultLCID.
			if (!int.TryParse(GetQsParamValue(qsParamName.lcid), out LangCode))
			{
				LangCode = _defaultLCID;
			}
			LICID = GetQsParamValue(qsParamName.licid);
			PreviousLicID = GetQsParamValue(qsParamName.prevlicid);
			LicenseKey = GetQsParamValue(qsParamName.aid);
			VersionID = GetQsParamValue(qsParamName.vid);
			SchemeGUID = GetQsParamValue(qsParamName.tagstr);
			WindowsUser = GetQsParamValue(qsParamName.winuser);
			LocalIP = GetQsParamValue(qsParamName.localip);
			User = GetQsParamValue(qsParamName.user);

			// !!! workarround - NinjaPhone interprets "VersionID" in different way ...
			if ((!string.IsNullOrEmpty(VersionID)) && (VersionID.Length > 20))
				VersionID = VersionID.Substring(0, 20);

			// LocalIP and WindowsUser are cut to 20 and 40 characters; shorter or empty values
			// pass unchanged.
			if ((!string.IsNullOrEmpty(LocalIP)) && (LocalIP.Length > 20))
				LocalIP = LocalIP.Substring(0, 20);

			if ((!string.IsNullOrEmpty(WindowsUser)) && (WindowsUser.Length > 40))
				WindowsUser = WindowsUser.Substring(0, 40);

			// Runs last because it takes LICID by reference and may rewrite it while filling
			// LICID_Left. The key lookup later passes both values.
			HelpersAutoprov.LICID.ParseLICID(ref LICID, ref LICID_Left);
		}
	}

	private const int _defaultLCID = 1033; //English
	/// <summary>
	/// A licence key equal to this value gets an immediate DeviceLicense answer, with no scheme or
	/// key lookup and no logging.
	/// </summary>
	private const string _dummyLicense = "00000000000000000000";
	/// <summary>
	/// Only the scheme with this GUID receives the licence creation date in its response.
	/// </summary>
	private const string _customizingId = "b45c9d00c8b7478083eb4c58fb73e6bf";
	/// <summary>
	/// Passed to the KeysLicense constructor when the key is checked.
	/// </summary>
	private const string _minimalSql = "3800400887653800";

	public yoda()
	{
		this.Init += new EventHandler(Page_Init);
	}

	protected void Page_Init(object sender, EventArgs e)
	{
		// Added before any branch, so the header is present even on the 401 reply.
		Response.Headers.Add("melvarex_provisioning", "valid");

		// Request.Url.Query is empty only when there is no query string at all.
		if (string.IsNullOrEmpty(Request.Url.Query))
		{
			Response401();
			return;
		}

		var qs = new QueryString();

		AutoprovConsts.ErrorTypes errorRespTypeDemo = AutoprovConsts.ErrorTypes.NoError;
		HelpersAutoprov.Enums.RegUnregReason logReason = HelpersAutoprov.Enums.RegUnregReason.undefined;

		// Only the first missing field is recorded; the checks run in the order scheme, computer
		// id, licence key, then the dummy key.
		if (qs.SchemeGUID == "")
		{
			errorRespTypeDemo = AutoprovConsts.ErrorTypes.schemeIsEmpty;
			logReason = HelpersAutoprov.Enums.RegUnregReason.EmptySchemeGUID;
		}
		else if (qs.LICID == "")
		{
			errorRespTypeDemo = AutoprovConsts.ErrorTypes.licIDisEmpty;
			logReason = HelpersAutoprov.Enums.RegUnregReason.EmptyLicID;
		}
		else if (qs.LicenseKey == "")
		{
			errorRespTypeDemo = AutoprovConsts.ErrorTypes.licenseKeyIsEmpty;
			logReason = HelpersAutoprov.Enums.RegUnregReason.EmptyLicenseKey;
		}
		else if (qs.LicenseKey == _dummyLicense)
		{
			ResponseValidateStatusOK(qs.SetSaltKeyInResponse, qs.SaltKey, qs.LICID);
			return;
		}

		#region DeviceLicense ################################################
		string schemeDescription = "";
		string jugglerLicenseKey = "";

		HelpersAutoprov.Enums.ResponseValidateStatus validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DeviceLicense; 
		// The year-1899 value marks createdAt as unset; CreatedAt is only sent once a licence date
		// with a later year replaces it.
		DateTime createdAt = new DateTime(1899, 12, 31);

		#region Scheme --------
		// Each stage runs only while errorRespTypeDemo is still NoError, so the first failure
		// skips later lookups and keeps its own reason.
		if (errorRespTypeDemo == ErrorTypes.NoError)
		{
			var scheme = new AutoprovLibs.v2.Structures.DB.Scheme(Queries2.XWCG.getScheme(qs.SchemeGUID));
			schemeDescription = scheme.Description;
			if (scheme.GUID == "")
			{
				validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DemoMode;
				errorRespTypeDemo = ErrorTypes.SchemeNotExists;
				logReason = Enums.RegUnregReason.SchemeNotExists;
			}
			else if (scheme.validUntil.Year > 1899 & DateTime.Compare(scheme.validUntil, DateAndTime.Today) < 0)
			{
				validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DemoMode;
				errorRespTypeDemo = ErrorTypes.SchemeExpired;
				logReason = Enums.RegUnregReason.SchemeExpired;
			}
		}
		#endregion --------

		#region License --------
		if (errorRespTypeDemo == ErrorTypes.NoError)
		{
			string tableKeysLicenseCodes = HelpersAutoprov.DB.GetTableName(dbTables.ninja_keys_license_codes);
			string tableKeysLicensePresaleCodes = HelpersAutoprov.DB.GetTableName(dbTables.ninja_keys_license_presale_codes);
			string tableLicenseComputers = HelpersAutoprov.DB.GetTableName(dbTables.ninja_keys_license_computers);

			var kl = new AutoprovLibs.v1.KeysLicense(0, _minimalSql, tableKeysLicenseCodes, tableKeysLicensePresaleCodes, tableLicenseComputers);
			HelpersAutoprov.Enums.PhoneStatus phoneStatus;
			var al = new AutoprovLibs.v1.KeysLicense.Autoprovisioning();
			// An empty LicenseKey in the result means no key was found. The returned key is kept
			// in jugglerLicenseKey for the licence log below.
			AutoprovLibs.v1.KeysLicense.Autoprovisioning.JugglerKey juggler = al.GetJugglerKey(qs.LicenseKey, qs.SchemeGUID, "", qs.LICID, qs.LICID_Left, qs.PreviousLicID);

			jugglerLicenseKey = juggler.LicenseKey;

			if (juggler.LicenseKey == "")
			{
				validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DemoMode;
				errorRespTypeDemo = ErrorTypes.LicenseKeyNotExists;
				logReason = Enums.RegUnregReason.LicenseKeyNotExists;
			}
			else if (juggler.SchemeGUID != qs.SchemeGUID)
			{
				// The found key must belong to the scheme the device asked for.
				validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DemoMode;
				errorRespTypeDemo = ErrorTypes.LicenseKeySchemeInvalid;
				logReason = Enums.RegUnregReason.LicenseKeySchemeInvalid;
			}
			else if (!juggler.IsActive)
			{
				validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DemoMode;
				errorRespTypeDemo = ErrorTypes.LicenseKeyIsDisabled;
				logReason = Enums.RegUnregReason.LicenseKeyIsDisabled;
			}
			else
			{
				if (juggler.PhoneIDs.Count == 0)
				{
					validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DemoMode;
					errorRespTypeDemo = ErrorTypes.OK;
										   // phone count = 0 | Workspace is not detected as demo
					logReason = Enums.RegUnregReason.licenseOk;
				}
				else
				{
					// juggler is passed by reference, so LicenseDate is read after the call may
					// have changed it. Only HasDeviceLicense keeps the DeviceLicense status; every
					// other result gives DemoMode.
					phoneStatus = HelpersAutoprov.LICID.GetPhoneStatus(ref juggler, qs.LICID, qs.LICID_Left, qs.PreviousLicID, true);
					switch (phoneStatus)
					{
						case HelpersAutoprov.Enums.PhoneStatus.HasDeviceLicense:
							createdAt = juggler.LicenseDate;
							validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DeviceLicense;
							break;
						case HelpersAutoprov.Enums.PhoneStatus.LicIdUsedLeft:
							validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DemoMode;
							errorRespTypeDemo = ErrorTypes.LicenseKeyWasReinstalled;
							logReason = Enums.RegUnregReason.LicenseKeyWasReinstalled;
							break;
						case HelpersAutoprov.Enums.PhoneStatus.NoEmptyLicenseFound:
							validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DemoMode;
							errorRespTypeDemo = ErrorTypes.AllLicensesAreTaken;
							logReason = Enums.RegUnregReason.AllLicensesAreTaken;
							break;
						default:
							validateStatus = HelpersAutoprov.Enums.ResponseValidateStatus.DemoMode;
							errorRespTypeDemo = ErrorTypes.OK;
							logReason = Enums.RegUnregReason.licenseOk;
							break;
					}
				}
			}
		}
		#endregion --------
		#endregion DeviceLicense ################################################

		// Both branches send ComputerID and the numeric ValidateStatus. The customizing scheme may
		// also get CreatedAt, whose time part uses hyphens instead of colons.
		var aprParams = new List<HelpersAutoprov.PhoneParams.AprParam>();

		if (qs.SchemeGUID == _customizingId)
		{
			aprParams.Add(new HelpersAutoprov.PhoneParams.AprParam(
				"\\Response\\Validation\\ComputerID",
				qs.LICID));

			aprParams.Add(new HelpersAutoprov.PhoneParams.AprParam(
				"\\Response\\Validation\\ValidateStatus",
				((int)validateStatus).ToString()));

			if (createdAt.Year > 1899)
			{
				aprParams.Add(new HelpersAutoprov.PhoneParams.AprParam(
					"\\License\\CreatedAt",
					Strings.Format(createdAt, "yyyy-MM-ddTHH-mm-ss")));
			}
		}
		else
		{
			aprParams.Add(new HelpersAutoprov.PhoneParams.AprParam(
				"\\Response\\Validation\\ComputerID",
				qs.LICID));

			aprParams.Add(new HelpersAutoprov.PhoneParams.AprParam(
				"\\Response\\Validation\\ValidateStatus",
				((int)validateStatus).ToString()));
		}

		// Logs only when a licence key was found and a reason was set. For example, a device
		// holding its own licence leaves logReason undefined and writes no licence log.
		if (!string.IsNullOrEmpty(jugglerLicenseKey) & logReason > Enums.RegUnregReason.undefined)
		{
			Queries2.NinjaLicensing.AddLicenseLog(jugglerLicenseKey, qs.LICID, qs.VersionID,
				HelpersAutoprov.Enums.PhoneStatus.Unregistered, logReason);

			if (AutoprovLibs.v2.Config.GetConfig(false).LogLicenseValidation)
			{
				HelpersAutoprov.Log.LicenseValidation(qs.LICID, qs.LicenseKey, qs.SchemeGUID, logReason);
			}
		}

		// Any error type ordered after NoError is written to the check log together with the
		// decrypted query and the scheme description.
		if (errorRespTypeDemo > ErrorTypes.NoError)
		{
			var sb = new System.Text.StringBuilder();
			sb.AppendLine("");
			sb.AppendLine("yoda.aspx.vb > Page_Init() >>> FORCE-DEMO");
			sb.AppendLine(Request.Url.ToString());
			sb.AppendLine("\tQuery:\t" + qs.QueryDec);
			sb.AppendLine("\tError:\t" + Enum.GetName(typeof(ErrorTypes), errorRespTypeDemo));
			sb.AppendLine("\tLicenseKey:\t" + qs.LicenseKey);
			sb.AppendLine("\tLICID:\t" + qs.LICID);
			sb.AppendLine("\tScheme:\t" + qs.SchemeGUID + "\t" + schemeDescription);
			HelpersAutoprov.Log.LicenseCheckYoda(sb.ToString());
		}

		// The serialized string is built once and reused for the APR buffer and for the scheme log
		// below.
		string strAprParams = HelpersAutoprov.PhoneParams.SerializeAprParams(aprParams);

		string err = "";
		byte[] BufK = GenerateAPR(ref err, qs.SetSaltKeyInResponse, qs.SaltKey, strAprParams);

		// Failures in the version update and in the scheme log are swallowed, so the already
		// generated file is still sent.
		if (qs.SchemeGUID != "")
		{
			try
			{
				Queries2.NinjaLicensing.UpdateSoftwareVersion(qs.LicenseKey, qs.LICID, qs.VersionID, qs.LocalIP, qs.WindowsUser);
			}
			catch
			{ }
			try
			{
				Queries2.XWCG.addLog(
					qs.SchemeGUID,
					"",
					qs.LICID, qs.LangCode.ToString(), qs.LicenseKey, qs.VersionID, qs.WindowsUser, qs.LocalIP, "", qs.User,
					"", "", "", "",
					errorRespTypeDemo,
					strAprParams);
			}
			catch
			{ }
		}

		HTTP.ResponseBYTE(BufK, "yoda.apr", HTTP.ResponseType.Download);
	}

	/// <summary>
	/// Builds the same two parameters as the normal path with a fixed DeviceLicense status, with no
	/// CreatedAt and no logging.
	/// </summary>
	private void ResponseValidateStatusOK(bool setSaltKeyInResponse, string saltKey, string licid)
	{
		var aprParams = new List<HelpersAutoprov.PhoneParams.AprParam>();

		aprParams.Add(new HelpersAutoprov.PhoneParams.AprParam(
			"\\Response\\Validation\\ComputerID", licid));

		aprParams.Add(new HelpersAutoprov.PhoneParams.AprParam(
			"\\Response\\Validation\\ValidateStatus", ((int)HelpersAutoprov.Enums.ResponseValidateStatus.DeviceLicense).ToString()));

		string strAprParams = HelpersAutoprov.PhoneParams.SerializeAprParams(aprParams);

		string err = "";
		byte[] BufK = GenerateAPR(ref err, setSaltKeyInResponse, saltKey, strAprParams);

		HTTP.ResponseBYTE(BufK, "yoda.apr", HTTP.ResponseType.Download);
	}

	/// <summary>
	/// Writes an empty HTML page with status 401; Response.End stops the rest of the page from
	/// running.
	/// </summary>
	private void Response401()
	{
		Response.StatusCode = 401;
		Response.Write("<!DOCTYPE html><html xmlns=\"http://www.w3.org/1999/xhtml\"><body></body></html>");
		Response.End();
	}

	/// <summary>
	/// Fills the App_Data validation template with the serialized parameters. The salt is embedded
	/// only when the client supplied it, otherwise an empty string is passed, and the errOut code
	/// is not read.
	/// </summary>
	private byte[] GenerateAPR(ref string err, bool setSaltKeyInResponse, string saltKey, string aprParams)
	{
		int errOut = 0;
		string pathToTemplate = Server.MapPath("~/App_Data/Validation_template.apr");

		string strTmpSalt = setSaltKeyInResponse ? saltKey : "";

		return HelpersAutoprov.HelpersNinjaTools.GenerateKeyBuffer(ref err, ref errOut, pathToTemplate, aprParams, strTmpSalt);
	}
}
