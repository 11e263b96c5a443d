/*
 * Checks, before a migration, that the destination mail profile can be found, signed in to and is
 * configured to match the migration settings. ValidateDestinationProfileCanBeOpened creates a
 * Redemption session with the configured credentials and logs on to the named profile. Timeout and
 * call-failure errors get one delayed retry. It then opens the default store, and in a finally
 * block logs off and releases the session once it exists. ValidateDestinationProfileIsCorrect
 * passes a profile to ValidateProfileMatchesConfigurationSettings, which compares the profile's
 * services, providers, server and SMTP address with the settings, with different checks depending
 * on the Outlook version. FindProfileByName looks up a profile by case-insensitive name, and every
 * check reports failure text through its reason parameter.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Redemption;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace MigrationEngine
{
	public partial class RedemptionEngine
	{
		#region pre-migration testing

          /// <summary>
          /// Validates that a profile can be signed in to
          /// </summary>
          public bool ValidateDestinationProfileCanBeOpened(ConfigurationSettings configurationSettings, ref string reason)
          {
               // passed becomes true only after a Logon call returns, and reason starts as "OK"
               // and is overwritten on the failure paths.
               bool passed = false;
               reason = "OK";
               try
               {
                    // The session is declared outside the inner try so the finally block can log
                    // off and release it even when logon or the store check throws.
                    RDOSession sessionNew = null;

                    try
                    {
                        string loginUserName = configurationSettings.UserName365;
                        string loginPassword = configurationSettings.Password365;
                        string profileNameNew = configurationSettings.ProfileName;

                        sessionNew = RedemptionLoader.new_RDOSession();

                        ////Add credentials for the different known domains owned by the mailbox owner.
                        sessionNew.Credentials.Add("*.onmicrosoft.com", loginUserName, loginPassword, Type.Missing, Type.Missing);
                        // The same user name and password are registered for both wildcard host
                        // patterns, so either pattern is covered; the trailing arguments are
                        // passed as Type.Missing, which omits those optional COM parameters.
                        sessionNew.Credentials.Add("*.outlook.com", loginUserName, loginPassword, Type.Missing, Type.Missing);
                        
                        // Only the logon is wrapped here, so its exception can be classified and
                        // possibly retried before the store check runs.
                        try
                        {
                            //// Set MAPITimeoutShort to false before the first Logon.
                            sessionNew.MAPITimeoutShort = false;

                            ClientAppLogging.Log("Signing in to new profile '" + profileNameNew + "' during pre-migration.", TraceEventType.Verbose, 0);

                            // Only the profile name is supplied; the other optional logon
                            // arguments are omitted through Type.Missing.
                            sessionNew.Logon(profileNameNew, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                            passed = true;
                        }
                        catch (Exception ex)
                          {
                              // Matching runs against ex.ToString(), which includes the message,
                              // inner exceptions and stack text, so the code is found anywhere in
                              // that text. The branches are tested in order, and the first match
                              // wins. MAPI_E_FAILONEPROVIDER gets no retry.
                              if (ex.ToString().Contains("MAPI_E_FAILONEPROVIDER"))
                              {
                                  ClientAppLogging.Log("Exception encountered on new profile 'MAPI_E_FAILONEPROVIDER' indicates a problem with the profile. It is possible that the mailbox is not licensed or something has gone wrong in profile configuration.", ex, TraceEventType.Error, 2100345);
                                  reason = "Could not access new profile store. " + ex.Message;
                              }
                              else if (ex.ToString().Contains("MAPI_E_TIMEOUT"))
                              {
                                  ClientAppLogging.Log("Timeout exception while signing in to new Outlook profile during pre-migration.", TraceEventType.Error, 2100345);

                                  // Waits five seconds, then retries once on the same session; a
                                  // second failure is final and leaves passed false.
                                  Thread.Sleep(5000);

                                  //// Attempt again
                                  try
                                  {
                                      ClientAppLogging.Log("Signing in to new profile after initial timeout during pre-migration.", TraceEventType.Error, 2100346);
                                      sessionNew.Logon(profileNameNew, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                                      passed = true;
                                  }
                                  catch(Exception e2)
                                    {
                                         ClientAppLogging.Log("Error while signing into new Outlook profile during pre-migration.", e2, TraceEventType.Error, 2100347);
                                      // reason is built from the message of the first logon
                                      // exception, while the retry's exception e2 is only logged.
                                      reason = "Could not log into new profile. " + ex.Message;
                                  }
                              }
                              else if (ex.ToString().Contains("MAPI_E_CALL_FAILED"))
                              {
                                  ClientAppLogging.Log("MAPI_E_CALL_FAILED exception while signing in to new Outlook profile during pre-migration.", TraceEventType.Error, 2100345);

                                  // Same single five-second delayed retry as the timeout branch,
                                  // this time for MAPI_E_CALL_FAILED.
                                  Thread.Sleep(5000);

                                  //// Attempt again
                                  try
                                  {
                                       ClientAppLogging.Log("Signing in to new profile after initial MAPI_E_CALL_FAILED during pre-migration.", TraceEventType.Error, 2100346);
                                      sessionNew.Logon(profileNameNew, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                                      passed = true;
                                  }
                                  catch(Exception e2)
                                  {
                                      ClientAppLogging.Log("Error while signing into new Outlook profile during pre-migration.", e2, TraceEventType.Error, 2100347);
                                       reason = "Could not log into new profile. " + ex.Message;
                                  }
                              }
                              else
                              {
                                  ClientAppLogging.Log("Error while signing in to new Outlook profile during pre-migration.", ex, TraceEventType.Error, 2100348);
                                  // Any other logon error is logged with its own event id and has
                                  // no retry.
                                  reason = "Migration pre-migration failed due to exception while signing in to new profile. " + ex.Message;
                              }
                          }

                        // The store check runs only after a successful logon, so it confirms that
                        // the default store itself can be opened, not just the profile.
                        if (passed)
                          {
                            try
                            {
                                  ClientAppLogging.Log("Pre-check migration destination profile \"" + profileNameNew + "\"", TraceEventType.Information, 0);

                                  // The as-cast yields null when the default store is not an
                                  // Exchange mailbox store; nothing is logged then and passed
                                  // stays true.
                                  RDOExchangeMailboxStore mailboxStore = sessionNew.Stores.DefaultStore as RDOExchangeMailboxStore;
                                if (mailboxStore != null)
                                {
                                    ClientAppLogging.Log("Pre-check migration destination store \"" + mailboxStore.Name + "\"", TraceEventType.Information, 0);
                                    SafeReleaseComObject(mailboxStore);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Unlike the logon handler, this classification looks only at
                                // ex.Message. "(.ost)" matches errors that mention an Outlook Data
                                // File.
                                if (ex.Message.Contains("MAPI_E_FAILONEPROVIDER"))
                                {
                                    ClientAppLogging.Log("Exception encountered on new profile 'MAPI_E_FAILONEPROVIDER' indicates a problem with the profile. It is possible that the mailbox is not licensed or something has gone wrong in profile configuration.", ex, TraceEventType.Error, 2100345);
                                    reason = "Could not access new profile store. " + ex.Message;
                                }
                                else if (ex.Message.Contains("(.ost)"))
                                {
                                    ClientAppLogging.Log("Exception encountered on new profile 'not an Outlook Data File (.ost)' indicates a problem with the profile. It is possible that the mailbox is not licensed or something has gone wrong in profile configuration.", ex, TraceEventType.Error, 2100345);
                                    reason = "Could not access new profile store. " + ex.Message;
                                }
                                // Any exception from the store check fails the validation, whether
                                // or not one of the message patterns matched.
                                passed = false;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                          // With an inner exception, the outer message goes into the log text and
                          // the inner exception is logged. Either way, reason receives the full
                          // e.ToString().
                          if (e.InnerException != null)
                          {
                              ClientAppLogging.Log("Exception while attempting check to new profile during premigration. " + e.Message, e.InnerException, TraceEventType.Error, 2100398);
                          }
                          else
                          {
                              ClientAppLogging.Log("Exception while attempting to verify new profile during pre-migration.", e, TraceEventType.Error, 2100399);
                          }
                        reason = string.Format("Exception while attempting to verify pre-migration new profile. Exception: {0}", e.ToString());
                        passed = false;
                    }
                    finally
                    {
                        // sessionNew is still null when new_RDOSession threw, so there is nothing
                        // to log off. The helper's return value is assigned back to the variable.
                        if (sessionNew != null)
                        {
                            sessionNew = SafeLogOffAndReleaseSession(sessionNew, "ValidateDestinationProfileCanBeOpened");
                        }
                    }
               }
               catch(Exception e)
               {
                    // Catches anything that escapes the inner handlers, including exceptions
                    // raised by the cleanup in the finally block.
                    reason = string.Format("Exception during pre-migration {0}", e.ToString());
                    passed = false;
               }

               return passed;
          }



          /// <summary>
          /// Validates that a profile is set up correctly
          /// </summary>
          public bool ValidateDestinationProfileIsCorrect(ProfMan.Profile destinationProfile, ConfigurationSettings settings, ref string reason)
          {
               bool result = false;
               // A null profile returns false without touching reason, so the caller sees whatever
               // reason held before the call.
               if (destinationProfile != null)
               {
                    result = ValidateProfileMatchesConfigurationSettings(settings, ref reason,  destinationProfile);
               }

               return result;
          }

          /// <summary>
          /// Find a profile based upon its name
          /// </summary>
          private static ProfMan.Profile FindProfileByName(ProfMan.Profiles profiles, string profileName, out string reason)
          {
               try
               {
                    int count = profiles.Count;
                    // Sets the default reason for when no match is found. For example, three
                    // profiles with no match give "Profile named 'X' was not found among 3
                    // profiles."
                    reason = string.Format("Profile named '{0}' was not found among {1} profiles.", profileName, count);
                    if (count > 0)
                    {
                        ClientAppLogging.Log("Find destination profile for Office 365 named '" + profileName +  "'", TraceEventType.Verbose, 0);

                        // The collection is indexed from 1 to count inclusive.
                        for (int i = 1; i <= count; i++)
                        {
                            try
                            {
                                ProfMan.Profile currentProfile = profiles[i];
                                string name = currentProfile.Name;
                                // Names are compared with current-culture case-insensitive rules,
                                // and the first matching profile is returned at once.
                                if (!string.IsNullOrEmpty(name) && name.Equals(profileName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    reason = string.Format("Found profile '{0}'", profileName);
                                    ClientAppLogging.Log(reason, TraceEventType.Information, 0);
                                    return currentProfile;
                                }
                            }
                            catch(Exception ex)
                            {
                                // A profile that throws is logged and skipped. Its exception text
                                // stays in reason unless a later profile matches.
                                reason = string.Format("Exception searching for profile '{0}' on profile item '{1}'", profileName, i);
                                ClientAppLogging.Log(reason, ex, TraceEventType.Error, 7575757);
                            }
                        }
                    }
                    else
                    {
                        reason = "No profiles";
                    }
               }
               catch(Exception e)
               {
                    reason = string.Format("Exception searching for profile '{0}'", profileName);
                    ClientAppLogging.Log(reason, e, TraceEventType.Error, 7575757);
               }

               // null is returned for no match, an empty collection or an exception, and reason
               // tells these apart.
               return null;
          }

        /// <summary>
		/// Validate that the current profile is pointed at the provided server with an SMTP of the provided email address
		/// </summary>
		/// <param name="settings">Configuration Settings containing the email and server to verify</param>
		/// <param name="reason">Reason that if the method returns false indicates the reason</param>
		/// <param name="currentProfile">The Redemption profile object to check</param>
		private static bool ValidateProfileMatchesConfigurationSettings(ConfigurationSettings settings, ref string reason, ProfMan.Profile currentProfile)
		{
		    try
		    {
		        // With no services, reason is set and logged, then control falls through to the
		        // final return false.
		        if (currentProfile.Services.Count == 0)
		        {
		            reason = String.Format("Existing profile '{0}' has no service configured", currentProfile.Name);
		            ClientAppLogging.Log(reason, TraceEventType.Information, 0);
		        }
		        else
		        {
                    // Only when the Outlook version string reported through Redemption does not
                    // start with "16" is the global profile section's server value compared with
                    // the settings.
                    if (!GetOutlookVersionThroughRedemption().StartsWith("16"))
			        {
			            // The property is read by its numeric tag; the as-cast gives null when it
			            // is absent or not a string.
			            string server = currentProfile.GlobalProfSect[1714028575] as string;
			            // The comparison ignores case. A null server compares unequal to a
			            // non-null ServerURL, so the check fails.
			            if (string.Compare(server, settings.ServerURL, true)!= 0)
			            {
			                reason = String.Format("Existing profile '{0}' globalProfSect has server value: '{1}' . Expected: '{2}'", currentProfile.Name, server, settings.ServerURL);
			                ClientAppLogging.Log(reason, TraceEventType.Information, 0);
			                return false;
		                }
			            else
			            {
                            ClientAppLogging.Log(string.Format("Validated existing profile '{0}' global server url", currentProfile.Name), TraceEventType.Information, 0);
                        }
			        }

			        // The profile must contain a service named MSEMS; the lookup is done by
			        // FindServiceByName.
			        ProfMan.Service service = FindServiceByName(currentProfile, "MSEMS");
			        if (service == null)
			        {   
						reason = String.Format("Existing profile '{0}' is not configured with MSEMS", currentProfile.Name);
                        ClientAppLogging.Log(reason, TraceEventType.Information, 0);
						return false;
			        }

			        // Fewer than three providers fails the check. For example, two providers
			        // produce "has only 2 providers configured".
			        if (service.Providers.Count < 3)
			        {
			            reason = String.Format("Existing profile '{0}' has only {1} providers configured", currentProfile.Name, service.Providers.Count);
                        ClientAppLogging.Log(reason, TraceEventType.Information, 0);
			            return false;
                    }

                    // For versions not starting with "16", passing the server, service and
                    // provider-count checks is enough. The SMTP address check below runs only for
                    // version 16.
                    if (!GetOutlookVersionThroughRedemption().StartsWith("16"))
                    {
                        reason = String.Format("Existing profile '{0}' is configured with MSEMS", currentProfile.Name);
                        ClientAppLogging.Log(reason, TraceEventType.Information, 0);
                        return true;
                    }

                    // The provider is looked up by resource type 0, which the trailing comment
                    // labels as the default provider.
                    ProfMan.Provider provider = FindProviderByResourceType(service, 0); //Default
                    if (provider != null)
                    {
                        try
                        {
                            // If the property is missing, the as-cast yields null and Replace
                            // throws a NullReferenceException, which the catch turns into a pass.
                            // Replace strips every case-sensitive "SMTP:", so "SMTP:" followed by
                            // an address leaves the address alone.
                            string provider0Email = (provider.ProfSect[(int)AdditionalMAPIEnums.PR_PROFILE_USER_SMTP_EMAIL_ADDRESS] as string).Replace("SMTP:", "");
                            // The stripped address is compared with EmailAddress365 ignoring case;
                            // a lowercase "smtp:" prefix would remain and make the comparison
                            // fail.
                            if (string.Compare(provider0Email, settings.EmailAddress365, true) != 0)
                            {
                                reason = String.Format("Existing profile '{0}' provider0 has server value: '{1}' . Expected: '{2}'", currentProfile.Name, provider0Email, settings.EmailAddress365);
                                ClientAppLogging.Log(reason, TraceEventType.Information, 0);
                                return false;
                            }

                            ClientAppLogging.Log(string.Format("Validated existing profile '{0}'", currentProfile.Name), TraceEventType.Information, 0);
                            return true;
                        }
                        catch(Exception eNoEmail)
                        {
                            // Any failure reading or stripping the address is logged as an error
                            // but treated as a match.
                            ClientAppLogging.Log("Exception reading PR_PROFILE_USER_SMTP_EMAIL_ADDRESS. Assume it matches.", eNoEmail, TraceEventType.Error, 0);
                            return true;
                        }
                    }

					// Reached only for version 16 when no provider of resource type 0 exists; this
					// is logged as a warning rather than information.
					reason = String.Format("Existing profile '{0}' has no provider0", currentProfile.Name);
                    ClientAppLogging.Log(reason, TraceEventType.Warning, 0);				
					return false;
			    }
		    }
		    catch(Exception e)
		    {
				// The exception message is added to reason, and the full exception is logged with
				// its own event id.
				reason = String.Format("Exception validating existing profile '{0}' : {1}", currentProfile.Name, e.Message);
                ClientAppLogging.Log(reason, e, TraceEventType.Error, 2000474);
		    }

		    // Reached after the no-services case or after an exception; every other path returns
		    // earlier.
		    return false;
		}

        #endregion
    }
}
