/*
 * Puts an XLicense.Lic holding the saltKey setting into application state under AppVarName_License
 * at start.
 */
using System;
using System.Configuration;

public class Global : System.Web.HttpApplication
{
	protected void Application_Start(object sender, EventArgs e)
	{
		Application["AppVarName_License"] = new XLicense.Lic { saltKey = ConfigurationManager.AppSettings["saltKey"] };
	}
}
