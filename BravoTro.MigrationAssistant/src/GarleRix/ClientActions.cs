using GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;


namespace GarleRix
{
	/// <summary>
	/// What MainPage and ProfileSelection ask of the engine: profile set-up, and a static
	/// MigrationEngineProxy that hands each call on to the program's one
	/// GarleRix.MigrationEngineProxy (App creates it), which sends it to the 64-bit helper or
	/// to the engine in this process.
	/// </summary>
	public static class ClientActions
	{
		/// <summary>
		/// Creates the new Office 365 profile from the saved settings, as the helper's CreateProfile
		/// action does. On failure error holds the reason.
		/// </summary>
		public static bool SetupProfile(ClientMigrationData migData, ref string error)
		{
			ConfigurationSettings cs = migData.MigrationSettings.ConfigurationSettings;
			return MigrationEngineProxy.Instance.CreateProfile(cs.ProfileName, cs.UserName365, cs.Password365, cs.EmailAddress365,
				cs.ServerURL, cs.ProxyServer, ClientAutodiscover.ServerIsConnectionPoint(cs.ServerURL), cs.CacheModeOff,
				cs.SourceProfileName, out error);
		}

		public static class MigrationEngineProxy
		{
			public static global::GarleRix.MigrationEngineProxy Instance { get; set; }

			public static event EventHandler OnUpdate
			{
				add { Instance.OnUpdate += value; }
				remove { Instance.OnUpdate -= value; }
			}

			public static event EventHandler OnMilestone
			{
				add { Instance.OnMilestone += value; }
				remove { Instance.OnMilestone -= value; }
			}

			public static event EventHandler OnMigrationComplete
			{
				add { Instance.OnMigrationComplete += value; }
				remove { Instance.OnMigrationComplete -= value; }
			}

			public static string GetOutlookVersionViaRedemption()
			{
				return Instance.GetOutlookVersionViaRedemption();
			}

			public static List<string> GetListOfProfiles(out string defaultProfile, bool skipBravoTroProfiles = true, bool useProfMan = true)
			{
				return Instance.GetListOfProfiles(out defaultProfile, skipBravoTroProfiles, useProfMan);
			}

			public static List<string> GetNamesOfStoresAvailableToMigrateOnProfile(string storesForProfileName, out string strDefaultStoreName, out bool isCurrentProfileInOutlook)
			{
				return Instance.GetNamesOfStoresAvailableToMigrateOnProfile(storesForProfileName, out strDefaultStoreName, out isCurrentProfileInOutlook);
			}

			public static double CalculateStoreSize(string profile, string storeName, out int? rulesCount, out int? additionalConnectionsCount)
			{
				return Instance.CalculateStoreSize(profile, storeName, out rulesCount, out additionalConnectionsCount);
			}

			public static bool MakeProfileDefaultByName(string newDefaultProfileName, ref string reason, ref bool wasAlreadyDefault)
			{
				return Instance.MakeProfileDefaultByName(newDefaultProfileName, ref reason, ref wasAlreadyDefault);
			}

			public static DetailedResults PerformMigrationScopes(DetailedResults detailedResults)
			{
				return Instance.PerformMigrationScopes(detailedResults);
			}

			public static Guid SendMessageToMAPIHelper(string action, string data, object result = null)
			{
				return Instance.SendMessageToMAPIHelper(action, data, result);
			}
		}
	}
}
