/*
 * Integration tests over HTTP. Each test makes rows under a new GUID, so tests and repeated runs
 * never share a key. Each then calls contacts.aspx or yoda.aspx and checks the answer text and the
 * slot rows left behind. Key, Slots and Validate set up the rows and read back the results.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using MySqlConnector;
using NinjaTools;
using Xunit;

// Calls the site that ./start.sh serves, with rows of its own in the site's database.
public class PagesTests
{
	const string Site = "http://127.0.0.1:8080/";
	const string SaltKey = "7f3c2a9e41d84b06a5e1c8d2f09b6e73"; // src/Web.config's saltKey
	const string DeviceLicense = @"\Response\Validation\ValidateStatus=1";
	const string DemoMode = @"\Response\Validation\ValidateStatus=0";
	/// <summary>
	/// Cookies are off, so no session carries over from one request to the next.
	/// </summary>
	static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseCookies = false });

	static object Sql(string sql, params object[] args)
	{
		using (var connection = new MySqlConnection("Server=localhost;Database=autoprov;User ID=autoprov;Password=autoprov"))
		{
			connection.Open();
			var cmd = new MySqlCommand(sql, connection);
			foreach (object arg in args)
				cmd.Parameters.Add(new MySqlParameter { Value = arg });
			// ExecuteScalar returns the first column of the first row, e.g. LAST_INSERT_ID() after
			// an insert, or null when there is none.
			return cmd.ExecuteScalar();
		}
	}

	// a new scheme with an active key of the same name, holding these slots ("" is a free one)
	static string Key(object validUntil, params string[] slots)
	{
		string key = Guid.NewGuid().ToString("N");
		// A null validUntil stores no end date, while a past date makes a scheme that has already
		// expired.
		Sql("INSERT INTO xwcg_schemes VALUES (?, 'test', ?)", key, validUntil);
		Sql("INSERT INTO ninja_keys_license_codes (license_key, scheme_guid) VALUES (?, ?)", key, key);
		foreach (string slot in slots)
			Sql("INSERT INTO ninja_keys_license_computers (license_key, licid) VALUES (?, ?)", key, slot);
		return key;
	}

	static string Slots(string key)
	{
		return (string)Sql("SELECT GROUP_CONCAT(licid ORDER BY id) FROM ninja_keys_license_computers WHERE license_key = ?", key);
	}

	static string Query(string key, string licid)
	{
		return "aid=" + key + ";tagstr=" + key + ";licid=" + licid;
	}

	// yoda.apr as text: the query is encrypted with the sessionid, which encrypts the answer, or else with the salt key
	static string Validate(string query, string sessionId = null)
	{
		var ninja = new NinjaComToolsClass();
		string url = Site + "yoda.aspx?str=" + Uri.EscapeDataString(ninja.EncryptString(query, sessionId ?? SaltKey));
		string apr = Http.GetStringAsync(sessionId == null ? url : url + "&sessionid=" + sessionId).Result;
		return sessionId == null ? apr : ninja.DecryptString(apr, sessionId);
	}

	[Fact]
	public void Contacts_GroupDownloadsAsXml()
	{
		object group = Sql("INSERT INTO contact_groups (name) VALUES ('Sales'); SELECT LAST_INSERT_ID()");
		Sql("INSERT INTO contacts (group_id, name, number) VALUES (?, 'Ann', '111'), (?, 'Bob', '222')", group, group);
		HttpResponseMessage response = Http.GetAsync(Site + "contacts.aspx?id=" + group).Result;
		Assert.Equal("contacts.xml", response.Content.Headers.ContentDisposition.FileName);
		XDocument xml = XDocument.Parse(response.Content.ReadAsStringAsync().Result);
		Assert.Equal(new[] { "Ann 111", "Bob 222" }, xml.Descendants("contact").Select(c => c.Element("name").Value + " " + c.Element("number").Value));
	}

	[Fact]
	public void Contacts_WithoutIdAnswersEmptyPage()
	{
		HttpResponseMessage response = Http.GetAsync(Site + "contacts.aspx").Result;
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		// No Content-Disposition header means no file was sent.
		Assert.Null(response.Content.Headers.ContentDisposition);
	}

	[Fact]
	public void Yoda_PhoneHoldingASlotGetsDeviceLicense()
	{
		string key = Key(null, "PC1-a");
		string apr = Validate(Query(key, "PC1-a"), "session1");
		Assert.Contains(@"\Response\Validation\ComputerID=PC1-a", apr);
		Assert.Contains(DeviceLicense, apr);
	}

	[Fact]
	public void Yoda_NewPhoneTakesFreeSlotUntilKeyIsFull()
	{
		string key = Key(null, "PC1-a", "");
		Assert.Contains(DeviceLicense, Validate(Query(key, "PC2-a")));
		// The third phone finds no free slot left and gets demo mode, and the slots stay as the
		// second phone left them.
		Assert.Contains(DemoMode, Validate(Query(key, "PC3-a")));
		Assert.Equal("PC1-a,PC2-a", Slots(key));
	}

	[Fact]
	public void Yoda_UnknownKeyAndExpiredSchemeGetDemoMode()
	{
		string key = Key(null, "PC1-a");
		Assert.Contains(DemoMode, Validate("aid=unknown;tagstr=" + key + ";licid=PC1-a"));
		string expired = Key("2020-01-01", "PC1-a");
		Assert.Contains(DemoMode, Validate(Query(expired, "PC1-a")));
		// twenty phones at once, each logging FORCE-DEMO to App_Data/autoprov.log
		Assert.All(Enumerable.Range(0, 100).AsParallel().WithDegreeOfParallelism(20).Select(i => Validate(Query(expired, "PC" + i))),
			apr => Assert.Contains(DemoMode, apr));
	}

	[Fact]
	public void Yoda_NewComputerIdTakesOverPreviousSlot()
	{
		string key = Key(null, "PC1-old");
		// prevlicid names the slot to hand over: PC1-old's slot passes to PC2-new, so no free slot
		// is needed.
		Assert.Contains(DeviceLicense, Validate(Query(key, "PC2-new") + ";prevlicid=PC1-old"));
		Assert.Equal("PC2-new", Slots(key));
	}

	[Fact]
	public void Yoda_EmptyQueryAnswers401()
	{
		// A request with no str parameter at all gives 401.
		Assert.Equal(HttpStatusCode.Unauthorized, Http.GetAsync(Site + "yoda.aspx").Result.StatusCode);
	}
}
