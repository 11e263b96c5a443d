using System;
using BravoTro.MigrationAssistant.Helpers;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.ClientFramework;
#if !OutlookAnywhereOnly
using Redemption;
#endif

namespace MigrationEngine
{
    /// <summary>
    /// Uses the Redemption library to move items.
    /// </summary>
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Appends the list of profiles.
        /// </summary>
        /// <param name="profiles">The profiles.</param>
        /// <param name="sb">The sb.</param>
        /// <param name="includeSettings">if set to <c>true</c> [include settings].</param>
        /// <param name="profileNameToVerify">The profile name to verify.</param>
        /// <param name="serverValueToVerify">The server value to verify.</param>
        /// <returns>Boolean</returns>
        public bool AppendListOfProfiles(ProfMan.Profiles profiles, StringBuilder sb, bool includeSettings = false, string profileNameToVerify = null, string serverValueToVerify = null)
        {
            bool hadProfileNameToVerify = !string.IsNullOrEmpty(profileNameToVerify);
            bool hadServerValueToVerify = !string.IsNullOrEmpty(serverValueToVerify);
            bool profileSettingsAre_OK = !hadProfileNameToVerify; //failure only if had non-empty profile name to check always, we will set it to OK if we find it

            try
            {
                int count = profiles.Count;
                if (count == 0)
                {
                    sb.AppendLine(@"There are currently no profiles for this windows user id " + ClientOperations.CurrentWindowsUserName + @".");
                    return profileSettingsAre_OK;
                }

                sb.AppendLine(@"Current " + count + @" profiles on this windows user id " + ClientOperations.CurrentWindowsUserName + @" are:");

                for (int i = 1/*N.B. Outlook uses 1 based indexes*/; i <= count; ++i)
                {
                    ProfMan.Profile profile = null;
                    try
                    {
                        profile = profiles[i];
                        string name = profile.Name;
                        if ((hadProfileNameToVerify))
                        {
                            if (name == profileNameToVerify)
                            {
                                profileSettingsAre_OK = true; //found the profile we were looking for
                            }
                        }

                        string specialNote = SafeGetDefault(profile) ? " (default)" : "";

                        sb.AppendLine($"PROFILE: '{name}'{specialNote}");

                        if (includeSettings)
                        {
                            string serverValue = "unable to get";

                            ProfMan.ProfSect globalSettings = profile.GlobalProfSect;

                            if (hadServerValueToVerify && name == profileNameToVerify)
                            {
                                try
                                {
                                    serverValue = globalSettings[0x662A001F] as string;
                                    if (string.Compare(serverValue, serverValueToVerify, /*ignoreCase:*/ true) != 0)
                                    {
                                        profileSettingsAre_OK = false;
                                    }
                                }
                                catch (Exception ex5)
                                {
                                    serverValue = ex5.Message;
                                    profileSettingsAre_OK = false;
                                }

                                sb.AppendLine(@"GlobalProfSect INTERNET_CONTENT_ID: " + serverValue);
                            }

                            try
                            {
                                sb.AppendLine($"PR_PROFILE_CONFIG_FLAGS:{globalSettings[0x66010003]}");
                                sb.AppendLine($"PR_PROFILE_AUTH_PACKAGE:{globalSettings[ 0x66190003 ]}");
                                sb.AppendLine($"PR_PROFILE_CONNECT_FLAGS:{globalSettings[ 0x66040003 ]}");
                            } catch(Exception)
                            {
                                sb.AppendLine(@"Can't get properties");
                            }

                            try
                            {
                                ProfMan.Services services = profile.Services;
                                if (services == null)
                                {
                                    sb.AppendLine(@"No services collection found" + serverValue);
                                }
                                else
                                {
                                    int num = services.Count;
                                    if (num == 0)
                                    {
                                        sb.AppendLine(@"No services found" + serverValue);
                                    }
                                    else
                                    {
                                        bool serverIsConnectionPoint = false;
                                        if (!string.IsNullOrEmpty(serverValue))
                                        {
                                            serverIsConnectionPoint = ClientAutodiscover.ServerIsConnectionPoint(serverValue);
                                        }

                                        for (int j = 1; j <= num; j++)
                                        {
                                            try
                                            {
                                                ProfMan.Service service = services[j];
                                                sb.AppendLine(GetPropertyListOnProviders(service, serverIsConnectionPoint));
                                            }
                                            catch (Exception ex1)
                                            {
                                                sb.AppendLine($"Exception in GetListOfAllProfiles fetching service {j}: {ex1.Message}");
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex2)
                            {
                                sb.AppendLine(@"Exception in GetListOfAllProfiles fetching service properties: " + ex2.Message);
                            }
                        }
                    }
                    catch (Exception ex4)
                    {
                        sb.AppendLine($"Exception in GetListOfAllProfiles looking at profile {i}: {ex4.Message}");
                    }
                    SafeReleaseComObject(profile);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception Getting List of All ProfMan.Profiles", ex, TraceEventType.Error, 7575757);
                sb.AppendLine(@"ListProfiles Failed with exception: " + ex.ToString());
                profileSettingsAre_OK = false;
            }

            return profileSettingsAre_OK;
        }
    }
}
