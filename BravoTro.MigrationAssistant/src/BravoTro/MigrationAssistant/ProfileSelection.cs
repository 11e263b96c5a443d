/*
 * Keeps the Outlook profile and data-store lists for a migration, together with the selected
 * position in each, and chooses a profile and store automatically when the evidence points to one.
 * LoadProfilesAndStores is the main entry point. It calls LoadProfiles to fill the profile list,
 * then picks a profile from the saved name, from a lone profile, or from address and alias matches
 * across each profile's stores. It then calls LoadStores and runs a chain of store rules,
 * persisting each automatic choice through SaveMigrationSettings. The stores list and both indices
 * are shared mutable state. LoadStores, the matching loop, FindUniqueEmailAddressOnPC and
 * ReportMigrationSettings can each replace stores, so a store index only means something against
 * the most recently loaded list. ReportMigrationSettings sends a chosen profile and store to
 * ClientOperations after splitting off the store's " [type]" suffix and computing the store's
 * size.
 */
using static GarleRix.ClientActions;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Properties;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace BravoTro.MigrationAssistant
{
     public class ProfileSelection
     {
          /// <summary>
          /// Passed unchanged as the last argument of every ReportProfileAndStoreSelections call in
          /// this class.
          /// </summary>
          private int MaxRetriesToReportSelection = 12;

          // ===================================================================
          public List<string>	profiles = new List<string>();
          /// <summary>
          /// Replaced wholesale rather than edited by LoadStores, by the matching loop in
          /// LoadProfilesAndStores, by FindUniqueEmailAddressOnPC and by ReportMigrationSettings;
          /// storeSelectedIndex points into whichever list was assigned last.
          /// </summary>
          public List<string>	stores = new List<string>();
          /// <summary>
          /// -1 means no profile is chosen; selectedProfileName and IsProfileSelected both test for
          /// a value of zero or more before indexing profiles.
          /// </summary>
          public int				profileSelectedIndex = -1;
          /// <summary>
          /// -1 means no store is chosen; any value of zero or more must be a valid position in the
          /// current stores list, because selectedStoreName indexes it directly.
          /// </summary>
          public int				storeSelectedIndex = -1;
          /// <summary>
          /// Holds the last localized explanation produced by LoadProfilesAndStores; that method
          /// copies it to its resultText out parameter just before returning normally.
          /// </summary>
          public string			profileResultText = "";
          /// <summary>
          /// Set to true only after profiles loaded and client state existed; LoadProfilesAndStores
          /// returns this flag as its result.
          /// </summary>
          public bool profilesLoaded { get; set; }
          /// <summary>
          /// Written by ReportMigrationSettings as the store's byte size divided by 1024 and
          /// rounded; the selectedStoreSize property reads and writes this same field.
          /// </summary>
          public int? selectedStoreSizeInKB;
          /// <summary>
          /// Filled as an out argument of CalculateStoreSize in ReportMigrationSettings and then
          /// passed on in the report.
          /// </summary>
          public int? selectedStoreRulesCount;
          /// <summary>
          /// Also an out argument of CalculateStoreSize; it is reported alongside the rules count
          /// and the size.
          /// </summary>
          public int? selectedProfileAdditionalConnectionsCount;
          public bool doNotAttachAdditionalProfiles = false;
          public bool transferAutocompleteItems = true;
          public bool transferSignatureSelections = true;

          public string selectedProfileName
          {
               get
               {
                    // Returns an empty string when nothing is selected, so SaveMigrationSettings
                    // saves "" rather than failing.
                    string profileName = (profileSelectedIndex >= 0) ? profiles[profileSelectedIndex] : "";
                    return profileName;
               }

          }
          public string selectedStoreName
          {
               get
               {
                    // EWS may return the store as '' if Exchange/Outlook.
                    // Otherwise return the storeToMigrate.
                    string storeName = (storeSelectedIndex >= 0) ? stores[storeSelectedIndex] : "";
                    // "N/A" is the placeholder that LoadStores adds when a profile has no stores;
                    // it is turned into "" so the placeholder is never saved or reported as a real
                    // store name.
                    if(storeName == "N/A")
                    {
                         storeName = "";
                    }
                    return storeName;
               }
          }
          /// <summary>
          /// Another name for selectedStoreSizeInKB; the value is in kilobytes, and null means no
          /// size has been calculated yet.
          /// </summary>
          public int? selectedStoreSize
          {

               get
               {
                    return selectedStoreSizeInKB;
               }
               set
               {
                    selectedStoreSizeInKB = value;
               }
          }

          public bool HasProfiles
          {
               // True after any successful load that found at least one profile, whether or not
               // one is selected.
               get { return profiles.Count > 0; }
          }

          // ===================================================================
          ///<summary>
          ///Constructor
          ///</summary>
          public ProfileSelection()
          {
               // Profiles count as loaded only after LoadProfilesAndStores succeeds with client
               // state present.
               profilesLoaded = false;
          }

          public bool AreProfileAndStoreSettingsSaved
          {
               get
               {
                    // Asks ClientOperations each time it is read; nothing is cached in this class.
                    return ClientOperations.IsProfileAndDataFileConfigured();
               }
          }

          public bool IsProfileSelected
          {
               get { return profileSelectedIndex >= 0; }
          }

          public static string GetNameOfStoreToMigrateWithoutType(string storeToMigrate)
          {
               // Input with no " [" suffix, and null or empty input, are returned unchanged.
               string outputName = storeToMigrate;
               // LastIndexOf keeps any earlier " [" inside the name, and the > 0 test leaves a
               // name that starts with " [" untouched; for example, "Personal Folders [PST]"
               // becomes "Personal Folders".
               if (!String.IsNullOrEmpty(storeToMigrate) && storeToMigrate.LastIndexOf(" [") > 0)
               {
                    outputName = storeToMigrate.Substring(0, storeToMigrate.LastIndexOf(" ["));
               }
               return outputName;
          }

          ///<summary>
          ///Finds all the Outlook profiles in the system and populates the profile list
          ///with the profiles found.
          ///</summary>
          public bool LoadProfilesAndStores(ConfigurationSettings settings,
                                 bool returnOnlyDefaultProfileIfPresent,
                                 out string resultText,
                                 bool selectBestMatchIfNothingSelected = false
                                 )
          {
               // The whole body is guarded; an exception is logged, resultText gets the exception
               // message, and the method returns whatever profilesLoaded held at that moment.
               try
               {
                    // The out parameter is cleared first; on the normal path it is overwritten at
                    // the end with profileResultText.
                    resultText = "";
                    string sourceEmailAddress = String.Empty;
                    string destEmailAddress = String.Empty;
                    string aliases = string.Empty; // Comma separated email addresses

                    // With null settings all three addresses stay empty, which switches off the
                    // address-based profile matching and the address-based store matching below.
                    if (settings != null)
                    {
                         sourceEmailAddress = settings.SourceEmailAddress;
                         aliases = settings.Aliases;
                         destEmailAddress = settings.EmailAddress365;
                    }

                    ClientStateData clientState = ClientOperations.ClientStateDataInMemory;
                    // The profile name saved by an earlier selection, if any; it is empty when
                    // there is no client state.
                    string selectedProfile = clientState == null ? string.Empty : clientState.ProfileToMigrate;

                    // Default-only loading is dropped when a profile was saved, so the full list
                    // is loaded and the saved name can still be found in it.
                    returnOnlyDefaultProfileIfPresent = returnOnlyDefaultProfileIfPresent && String.IsNullOrEmpty(selectedProfile);
                    // Load the profiles
                    if (LoadProfiles(ref profiles, ref profileResultText, returnOnlyDefaultProfileIfPresent))
                    {
                         ClientAppLogging.Log(string.Format("Loaded '{0}' profiles in LoadProfilesAndStores (defaultIfPresent={1})", profiles.Count, returnOnlyDefaultProfileIfPresent.ToString()), TraceEventType.Verbose);

                         // Both selections are reset before choosing again, because any earlier
                         // indices point into lists that LoadProfiles and LoadStores are about to
                         // replace.
                         profileSelectedIndex = -1;
                         storeSelectedIndex = -1;
                         // Without in-memory client state nothing is selected, and the else branch
                         // reports a null-store message with profilesLoaded false.
                         if (clientState != null)
                         {
                              if (profiles.Count > 0)
                              {
                                   // There is a saved selected profile name
                                   if (!String.IsNullOrEmpty(selectedProfile))
                                   {
                                        // The saved name must match a profile exactly, including
                                        // case, because List.Contains and IndexOf use ordinal
                                        // string equality.
                                        if (profiles.Contains(selectedProfile))
                                        {
                                             // Autoselect the previously selected profile
                                             profileSelectedIndex = profiles.IndexOf(selectedProfile);
                                        }
                                        else
                                        {
                                             ClientAppLogging.Log(string.Format("The previously selected profile to migrate '{0}' cannot be found", selectedProfile), TraceEventType.Verbose);

                                             // If only one 'available' profile then autoselect it
                                             if (profiles.Count == 1)
                                             {
                                                  // A saved profile that no longer exists is replaced
                                                  // only when exactly one profile is available;
                                                  // otherwise the selection is cleared.
                                                  profileSelectedIndex = 0;
                                                  selectedProfile = profiles[0];
                                                  ClientAppLogging.Log(string.Format("The only profile found is '{0}'", selectedProfile), TraceEventType.Verbose);
                                             }
                                             else
                                             {
                                                  // The previously selected profile cannot be found
                                                  profileSelectedIndex = -1;
                                                  // Clearing the name as well as the index keeps the
                                                  // store-loading step below from running for the
                                                  // stale profile.
                                                  selectedProfile = "";
                                             }
                                        }
                                   }

                                   // If only a single profile was found, then we can select it automatically
                                   else if (profiles.Count == 1)
                                   {
                                        // Autoselect the only available profile 
                                        profileSelectedIndex = 0;
                                        // With no saved name and a single profile there is nothing
                                        // to choose between, so it is taken whether or not
                                        // auto-select was requested.
                                        selectedProfile = profiles[0];
                                        ClientAppLogging.Log(string.Format("The only profile found is '{0}'", selectedProfile), TraceEventType.Verbose);
                                   }
                                   else if (selectBestMatchIfNothingSelected)
                                   {
                                        // Receives the name of the matching store from the Find
                                        // helpers and is reused after the loop.
                                        string storeWithEmail = string.Empty;

                                        // See if there is a store that matches the email addess
                                        bool isExchange = false;
                                        // Matching across profiles needs a source address; without
                                        // one, no profile is chosen here and the user must pick.
                                        if(!String.IsNullOrEmpty(sourceEmailAddress))
                                        {
                                             ClientAppLogging.Log(string.Format("See if any of the '{0}' profiles contains source email address '{1}'", profiles.Count, sourceEmailAddress), TraceEventType.Verbose);

                                             // This counter counts profiles that matched by any of
                                             // three tests: source address, destination address or
                                             // alias. Auto-selection needs it to be exactly 1.
                                             int matchingProfileCount = 0;
                                             // The profile, store, store list and reason of the
                                             // latest match are kept so they can be restored after
                                             // the loop moves on to other profiles.
                                             int indexOfProfileThatContainedTheAddress = -1;
                                             string autoSelectStoreReason = "?";
                                             string storeThatContainedTheAddress = string.Empty;
                                             // Starts as the current list so that stores is left
                                             // unchanged when the loop finds no match.
                                             List<string> storesOfProfileThatContainedTheAddress = stores;
                                             for (int i = 0; i < profiles.Count; i++)
                                             {
                                                  // Reset for each profile because the store lookup
                                                  // reports it separately for every profile.
                                                  isExchange = false;
                                                  // Each profile is tried on its own, so one profile
                                                  // whose stores cannot be read is logged and skipped
                                                  // without ending the search; note that stores is
                                                  // overwritten on every pass.
                                                  try
                                                  {
                                                       // Find all the stores on the profile
                                                       stores = MigrationEngineProxy.GetNamesOfStoresAvailableToMigrateOnProfile(profiles[i], out string defaultStoreName, out isExchange);

                                                       // Three tests run in order and the first one that
                                                       // passes counts for this profile: source address
                                                       // first, then the destination address when it
                                                       // differs from the source, then the alias list.
                                                       if (FindStoreInProfileThatContainsEmailAddress(profiles[i], sourceEmailAddress, out storeWithEmail, stores))
                                                       {
                                                            ClientAppLogging.Log(string.Format("Profile '{0}' contains source email address '{1}'", profiles[i],sourceEmailAddress), TraceEventType.Verbose);
                                                            indexOfProfileThatContainedTheAddress = i;
                                                            ++matchingProfileCount;
                                                            autoSelectStoreReason = "source email address";
                                                       }
                                                       else if ((sourceEmailAddress != destEmailAddress) && 
                                                                FindStoreInProfileThatContainsEmailAddress(profiles[i], destEmailAddress, out storeWithEmail, stores))
                                                       {
                                                            ClientAppLogging.Log(string.Format("Profile '{0}' contains destination email address '{1}'", profiles[i], destEmailAddress), TraceEventType.Verbose);
                                                            indexOfProfileThatContainedTheAddress = i;
                                                            ++matchingProfileCount;
                                                            autoSelectStoreReason = "destination email address";
                                                       }
                                                       else if ((!String.IsNullOrEmpty(aliases)) &&
                                                                FindStoreInProfileThatMatchesAnAlias(profiles[i], aliases, out storeWithEmail, stores))
                                                       {
                                                            ClientAppLogging.Log(string.Format("Profile '{0}' matches one of the aliases in '{1}'", profiles[i], aliases), TraceEventType.Verbose);
                                                            indexOfProfileThatContainedTheAddress = i;
                                                            ++matchingProfileCount;
                                                            autoSelectStoreReason = "alias";
                                                       }
                                                       else
                                                       {
                                                            // A profile with no match skips the bookkeeping
                                                            // below and leaves the recorded match untouched.
                                                            continue;
                                                       }
                                                       // Only matching profiles reach this point, so the
                                                       // recorded store and list always belong to the
                                                       // profile at indexOfProfileThatContainedTheAddress.
                                                       storeThatContainedTheAddress = storeWithEmail;
                                                       storesOfProfileThatContainedTheAddress = stores;
                                                       // A match in an Exchange profile ends the search and
                                                       // forces the count to 1, so earlier non-Exchange
                                                       // matches do not block the choice. For example, if
                                                       // profile 0 matched (count 1) and profile 2 is
                                                       // Exchange and also matched (count 2), the count is
                                                       // reset to 1 and profile 2 is chosen.
                                                       if(isExchange)
                                                       {
                                                            // Note that this profile has been seleccted
                                                            matchingProfileCount = 1;
                                                            break;
                                                       }
                                                  }
                                                  catch (Exception exc)
                                                  {
                                                       // A failed profile leaves the match count unchanged.
                                                       ClientAppLogging.Log(string.Format("Exception in Profile '{0}'", profiles[i]), exc, TraceEventType.Error, 7575757);
                                                  }
                                             }
                                             // Zero matches, or two or more matches without an
                                             // Exchange break, leave the profile unselected here;
                                             // for example, two plain matching profiles give a
                                             // count of 2 and no automatic choice.
                                             if (matchingProfileCount == 1)
                                             {
                                                  // The matching profile's own store list is put back,
                                                  // because after the loop stores holds the list of
                                                  // the last profile scanned, which may be a different
                                                  // one.
                                                  storeWithEmail = storeThatContainedTheAddress;
                                                  stores = storesOfProfileThatContainedTheAddress;

                                                  // One profile was found that contains the email address
                                                  //... Select it for user convenience.
                                                  profileSelectedIndex = indexOfProfileThatContainedTheAddress;
                                                  // From here the store index is looked up in the
                                                  // restored list; if that store is found, the
                                                  // store-loading block below is skipped because
                                                  // storeSelectedIndex is no longer negative.
                                                  selectedProfile = profiles[indexOfProfileThatContainedTheAddress];
                                                  ClientAppLogging.Log(string.Format("Profile '{0}' store '{1}' contains {2}.",
                                                       selectedProfile, storeWithEmail, autoSelectStoreReason), TraceEventType.Verbose);

                                                  // Autoselect the store that contains the address
                                                  storeSelectedIndex = stores.IndexOf(storeWithEmail);

                                                  // Note the auto selection of the store
                                                  ClientAppLogging.Log(string.Format("Autoselect store'{0}' that contains email address", storeWithEmail), TraceEventType.Verbose);

                                                  // Persist the profile and store selections
                                                  SaveMigrationSettings();
                                                  // We've selected the profile and store
                                             }
                                        }

                                        // A profile was selected for user convenience
                                        if (profileSelectedIndex >= 0)
                                        {
                                             // Logs only when a match was found by the address
                                             // step above.
                                             ClientAppLogging.Log(string.Format("Selected profile #{0} '{1}' of {2}", profileSelectedIndex, selectedProfile, profiles.Count), TraceEventType.Verbose);
                                        }

                                   }

                                   // Did we autoselect the profile?
                                   if (profileSelectedIndex >= 0 && storeSelectedIndex < 0)
                                   {
                                        // Runs whenever a profile is known but no store is,
                                        // whether the profile came from the saved name, a lone
                                        // profile or an address match.
                                        int emailMatchedCount = 0;
                                        string profileDefaultStoreName = string.Empty;
                                        string matchedStoreName = string.Empty;

                                        // We have a selected profile, so load the stores
                                        ClientAppLogging.Log(string.Format("Load stores for selected profile #{0} '{1}' of {2}", profileSelectedIndex, selectedProfile, profiles.Count), TraceEventType.Verbose);

                                        // LoadStores replaces stores and may already set
                                        // storeSelectedIndex from the saved store name, from the
                                        // first address match, or to a placeholder. It also
                                        // returns the profile's default store name, how many
                                        // stores matched an address, and the name of the last one
                                        // that matched.
                                        if (LoadStores(selectedProfile, sourceEmailAddress, destEmailAddress, 
                                                       aliases,
                                                       out profileDefaultStoreName,
                                                       out emailMatchedCount,
                                                       out matchedStoreName))
                                        {
                                             // Loaded all the profiles (some may have loaded as message only profiles)

                                             // Auto selection of profiles and stores
                                             // **. Only one profile got returned
                                             // **. One of the stores matches the user email address
                                             // **. There is a store that does not contain the word 'archive'

                                             // See if there is only one profile and store
                                             if (profiles.Count == 1 && stores.Count == 1)
                                             {
                                                  // Set the only one we have as selected
                                                  storeSelectedIndex = 0;
                                                  // One profile with one store is the plainest case;
                                                  // that store is chosen even if LoadStores had
                                                  // already chosen the same or the placeholder entry.
                                                  string soleStore = stores[storeSelectedIndex];
                                                  // Auto-select the store
                                                  profileResultText = string.Format(Resources.ProfileSelection_A_single_Outlook_profile_and_a_single_Data_File_were_found_on_this_computer_The_selected_store_will_be_migrated);

                                                  // Each automatic choice below is saved only when
                                                  // auto-select was requested; in manual mode the
                                                  // choice is shown but not persisted.
                                                  if (selectBestMatchIfNothingSelected)
                                                  {
                                                       // DO save the profile
                                                       ClientAppLogging.Log(string.Format("Setting profile '{0}' and store '{1}' automatically because there is only one.", selectedProfile, soleStore), TraceEventType.Verbose);
                                                       SaveMigrationSettings();
                                                  }
                                             }
                                             // See if there is only one profile and store matching email and could be a store without type :()
                                             else if (profiles.Count == 1 && emailMatchedCount == 1)
                                             {
                                                  // With exactly one address match, matchedStoreName
                                                  // is that single store, so this lookup finds the
                                                  // same position LoadStores already chose.
                                                  storeSelectedIndex = stores.IndexOf(matchedStoreName);

                                                  // The name is read back only so it can be logged.
                                                  string theStore = stores[storeSelectedIndex];

                                                  // Auto-select the store
                                                  profileResultText = string.Format(Resources.ProfileSelection_A_single_Outlook_profile_with_a_Data_File_matching_the_email_address_was_found_on_this_computer_The_selected_store_will_be_migrated);

                                                  if (selectBestMatchIfNothingSelected)
                                                  {
                                                       // DO save the profile
                                                       ClientAppLogging.Log(string.Format("Setting profile '{0}' and store '{1}' automatically because it matches the email address '{2}'.", selectedProfile, theStore, sourceEmailAddress), TraceEventType.Verbose);
                                                       SaveMigrationSettings();
                                                  }
                                             }
                                             // See if there is only one profile and no stores
                                             else if (profiles.Count == 1 && stores.Count == 0)
                                             {
                                                  // No data files to migrate
                                                  profileResultText = string.Format(Resources.ProfileSelection_No_local_files_need_to_be_migrated_Email_on_the_server_will_be_migrated);

                                                  // In auto mode this still saves the profile with an
                                                  // empty store.
                                                  if (selectBestMatchIfNothingSelected)
                                                  {
                                                       // DO save the profile
                                                       ClientAppLogging.Log(string.Format("No store was found to migrate for profile '{0}'.", selectedProfile), TraceEventType.Warning);
                                                       SaveMigrationSettings();
                                                  }
                                             }
                                             else
                                             {
                                                  // See if there is a store named 'Exchange'
                                                  if (profiles.Count == 1 && storeSelectedIndex < 0 && stores.Count > 1)
                                                  {
                                                       // Only for the Exchange WebDAV and EWS source
                                                       // protocols does a store whose lowercased name
                                                       // contains "exchange" win; the first such store by
                                                       // position is taken.
                                                       if (settings != null && (settings.MigrationSourceProtocol == "ExchangeWebDav" ||
                                                            settings.MigrationSourceProtocol == "ExchangeWebServices_EWS"))
                                                       {
                                                            for (int i = 0; i < stores.Count; i++)
                                                            {
                                                                 // The name is lowercased so that any capitalization
                                                                 // of "exchange" matches.
                                                                 string store = stores[i].ToLower();

                                                                 if (store.Contains("exchange"))
                                                                 {
                                                                      // Found Exchange store
                                                                      storeSelectedIndex = i;

                                                                      // Note the auto selection of the store
                                                                      ClientAppLogging.Log(string.Format("Autoselect the first store to migrate '{0}' which is 'Exchange'", store), TraceEventType.Verbose);
                                                                      profileResultText = string.Format(Resources.ProfileSelection_An_Outlook_profile_with_a_Data_File_which_is_Exchange_found_on_this_computer_The_selected_store_will_be_migrated);

                                                                      if (selectBestMatchIfNothingSelected)
                                                                      {
                                                                           // DO save the profile
                                                                           ClientAppLogging.Log(string.Format("Setting profile '{0}' and store '{1}' automatically because it is 'Exchange'.", selectedProfile, store), TraceEventType.Verbose);
                                                                           SaveMigrationSettings();
                                                                      }
                                                                      // Ok we've found the store we want so move on
                                                                      break;
                                                                 }
                                                            }
                                                       }

                                                       // If there is only one non-Exchange store, then use it
                                                       if (storeSelectedIndex < 0)
                                                       {
                                                            // Counts stores that have neither the "[exchange]"
                                                            // type suffix nor "archive" in the name, and picks
                                                            // one only if it is the sole candidate. For example,
                                                            // with "Mail [Exchange]", "Personal [PST]" and "Old
                                                            // Archive [PST]", only index 1 qualifies and is
                                                            // chosen.
                                                            int nonExchangeCount = 0;
                                                            int nonExchangeStoreIndex = -1;
                                                            for (int i = 0; i < stores.Count; i++)
                                                            {
                                                                 string store = stores[i].ToLower();

                                                                 if (!store.Contains("[exchange]")
                                                                    && !store.Contains("archive"))
                                                                 {
                                                                      ++nonExchangeCount;
                                                                      nonExchangeStoreIndex = i;
                                                                 }
                                                            }

                                                            // If no non exchange, then try without archives
                                                            if (nonExchangeCount == 0)
                                                            {
                                                                 // If every store was excluded, archives are allowed
                                                                 // back in, and the count starts again from zero
                                                                 // because nothing was counted in the first pass.
                                                                 for (int i = 0; i < stores.Count; i++)
                                                                 {
                                                                      string store = stores[i].ToLower();

                                                                      if (!store.Contains("[exchange]"))
                                                                      {
                                                                           ++nonExchangeCount;
                                                                           nonExchangeStoreIndex = i;
                                                                      }
                                                                 }

                                                            }
                                                            // Unlike the other rules, this rule saves the choice
                                                            // whether or not auto-select was requested.
                                                            if (nonExchangeCount == 1)
                                                            {
                                                                 // Found it
                                                                 storeSelectedIndex = nonExchangeStoreIndex;

                                                                 // Note the auto selection of the store
                                                                 ClientAppLogging.Log(string.Format("Autoselect the only non-Exchange store '{0}'", stores[nonExchangeStoreIndex]), TraceEventType.Verbose);
                                                                 profileResultText = string.Format(Resources.ProfileSelection_A_single_Outlook_profile_with_a_Data_File_was_found_that_does_not_have_Archive_in_the_name_The_selected_store_will_be_migrated);

                                                                 // DO save the profile
                                                                 ClientAppLogging.Log(string.Format("Setting profile '{0}' and store '{1}' automatically because it is the only non-Exchange store.", selectedProfile, stores[nonExchangeStoreIndex]), TraceEventType.Verbose);
                                                                 SaveMigrationSettings();
                                                            }
                                                            else
                                                            {
                                                                 // Two or more candidates, or none at all, leave the
                                                                 // store unselected for the next rule to try.
                                                                 ClientAppLogging.Log(string.Format("Can't autoselect the non-Exchange store because there are {0} to choose from", nonExchangeCount), TraceEventType.Verbose);
                                                            }
                                                       }
                                                  }

                                                  // See if the store name is default for that profile
                                                  if (storeSelectedIndex < 0 && !string.IsNullOrEmpty(profileDefaultStoreName))
                                                  {
                                                       // See if there is a store for the profile that uses the default
                                                       for (int i = 0; i < stores.Count; i++)
                                                       {
                                                            // The type suffix is removed before the exact,
                                                            // case-sensitive comparison with the default store
                                                            // name; this rule runs whatever the number of
                                                            // profiles.
                                                            string store = GetNameOfStoreToMigrateWithoutType(stores[i]);

                                                            if (store.Equals(profileDefaultStoreName))
                                                            {
                                                                 storeSelectedIndex = i;

                                                                 // Note the auto selection of the store
                                                                 ClientAppLogging.Log(string.Format("Autoselect the first store to migrate '{0}' which is 'default'", store), TraceEventType.Verbose);
                                                                 // The message names the store without its type
                                                                 // suffix.
                                                                 profileResultText = string.Format(Resources.ProfileSelection_The_default_profile_the_store_which_is_named_0__will_be_migrated, store);

                                                                 if (selectBestMatchIfNothingSelected)
                                                                 {
                                                                      // DO save the profile
                                                                      ClientAppLogging.Log(string.Format("Setting profile '{0}' and store '{1}' automatically because it matches the default store name.", selectedProfile, store), TraceEventType.Verbose);
                                                                      SaveMigrationSettings();
                                                                 }

                                                                 // Ok we've found the store we want so move on
                                                                 break;
                                                            }
                                                       }
                                                  }


                                                  // See if there is a store that starts with 'mailbox' for IMAP
                                                  if (storeSelectedIndex < 0)
                                                  {
                                                       // The last rule takes the first store whose
                                                       // lowercased name starts with "mailbox", which the
                                                       // code treats as the IMAP case.
                                                       for (int i = 0; i < stores.Count; i++)
                                                       {
                                                            string store = stores[i].ToLower();

                                                            // Workaround for IMAP
                                                            if (store.StartsWith("mailbox"))
                                                            {
                                                                 storeSelectedIndex = i;

                                                                 // Note the auto selection of the store
                                                                 ClientAppLogging.Log(string.Format("Autoselect the first store to migrate '{0}' starting with 'Mailbox'", store), TraceEventType.Verbose);
                                                                 // This message is set only when a "mailbox" store is
                                                                 // chosen; otherwise the message set by an earlier
                                                                 // rule, or the one below, applies.
                                                                 profileResultText = string.Format(Resources.ProfileSelection_A_single_Outlook_profile_with_a_Data_File_starting_with_Mailbox_or_ending_with_Exchange_was_found_on_this_computer_The_selected_store_will_be_migrated);

                                                                 if (selectBestMatchIfNothingSelected)
                                                                 {
                                                                      // DO save the profile
                                                                      ClientAppLogging.Log(string.Format("Setting profile '{0}' and store '{1}' automatically because it starts with 'Mailbox'.", selectedProfile, store), TraceEventType.Verbose);
                                                                      SaveMigrationSettings();
                                                                 }

                                                                 // Only the first store starting with "mailbox" is
                                                                 // taken.
                                                                 break;
                                                            }

                                                       }
                                                  }


                                             } // else email address matched
                                             // When every rule fails, the user is asked to choose,
                                             // and this message replaces any message set earlier.
                                             if (storeSelectedIndex < 0)
                                             {
                                                  ClientAppLogging.Log(string.Format("No store out of {1} stores was selected to migrate for profile '{0}'.", selectedProfile, stores.Count), TraceEventType.Warning);
                                                  profileResultText = string.Format(Resources.ProfileSelection_You_must_choose_a_data_store_to_migrate);
                                             }
                                        }
                                   }
                              }
                              else
                              {
                                   // There are no profiles
                                   profileResultText = Resources.ProfileSelection_No_Outlook_profiles_were_found_on_this_computer;
                                   // The localized message itself is used as the format string.
                                   ClientAppLogging.Log(String.Format(profileResultText), TraceEventType.Warning);
                                   // In auto mode the empty profile and store are still saved, so
                                   // the stored state shows that nothing was found.
                                   if (selectBestMatchIfNothingSelected)	// meaning auto and NOT manual select
                                   {
                                        // DO save the profile and store
                                        SaveMigrationSettings();
                                   }
                              }
                              // Set whenever client state existed, even if no profile or store
                              // ended up selected.
                              profilesLoaded = true;
                         }
                         else
                         {
                              // No client state means no saved choice to restore and nowhere to
                              // record a new one.
                              ClientAppLogging.Log(string.Format("LoadProfiles found UserData store is null."), TraceEventType.Warning);
                              profileResultText = Resources.ProfileSelection_UserData_store_is_null;
                              profilesLoaded = false;
                         }
                    }
                    else
                    {
                         // LoadProfiles failed; in auto mode the selection is reported as "N/A"
                         // with an unknown type and no size or counts.
                         if (selectBestMatchIfNothingSelected)
                         {
                              // Final attempt to report
                              ClientOperations.ReportProfileAndStoreSelections(
                                   "N/A",
                                   "N/A",
                                   "?",
                                   null,
                                   null,
                                   null,
                                   MaxRetriesToReportSelection	// 12
                              );
                         }
                         // A failed load always returns false.
                         profilesLoaded = false;
                    }
                    // Copies the message that the chosen branch set; branches that set no message
                    // pass on the value left from an earlier call.
                    resultText = profileResultText;
               }
               catch (Exception exc)
               {
                    // Any failure inside the selection logic ends up here; selections made before
                    // the exception stay in the fields.
                    ClientAppLogging.Log(string.Format("Exception in LoadProfilesAndStores"), exc, TraceEventType.Error, 7575757);
                    resultText = "Exception loading profiles: " + exc.Message;
               }
               // Returns the flag's value as it stands when the method ends, including after an
               // exception.
               return profilesLoaded;
          }


          /// <summary>
          /// Groups a profile name, a store name and a size in kilobytes.
          /// </summary>
          private class ProfileDetails
          {
               internal string ProfileToMigrate { get; set; }
               internal string StoreToMigrate { get; set; }
               internal int SizeInKB { get; set; }
          }

          ///<summary>
          ///Loads all the Outlook profiles in the computer and populates the profile list
          ///with the profiles found.
          ///</summary>
          private bool LoadProfiles(ref List<string> profiles, ref string resultText, bool returnOnlyDefaultProfileIfPresent)
          {
               // Stays empty when Outlook is not installed, which also disables the default-only
               // path below.
               string defaultProfile = string.Empty;
               // Replaces the caller's list through ref, so a failed load leaves it empty rather
               // than holding stale names.
               profiles = new List<string>();
               List<string> ListWithProfiles = new List<string>();

               try
               {
                    // Without Outlook no lookup is made, and the method still returns true with an
                    // empty list.
                    if (OfficeHelper.IsOutlookInstalled)
                    {
                         // Load the default and the rest of the profiles
                         ListWithProfiles = MigrationEngineProxy.GetListOfProfiles(out defaultProfile, true, true);

                         if (!string.IsNullOrEmpty(defaultProfile))
                         {
                              // Whenever a default profile is reported, its name is passed to
                              // ClientOperations.SavePreviousProfileName before any filtering.
                              ClientOperations.SavePreviousProfileName(defaultProfile);
                         }
                    }
                    else
                    {
                         ClientAppLogging.Log("No profiles loaded since Office/Outlook is not installed.", TraceEventType.Warning);
                    }
               }
               catch (Exception exc)
               {
                    // A lookup failure returns false and leaves profiles empty; the caller then
                    // treats profiles as not loaded.
                    ClientAppLogging.Log(string.Format("Unable to load profiles."), exc, TraceEventType.Error, 2001002);
                    bool mayOutlookIs64Bit = OfficeHelper.Is64BitOutlook();
                    var env = System.IntPtr.Size == 8;
                    return false;
               }

               // If there is a default profile and we want to only return that 
               // case (used for initial selection?)
               if (!String.IsNullOrEmpty(defaultProfile) & returnOnlyDefaultProfileIfPresent)
               {
                    // Pretend we only found the default profile
                    profiles.Add(defaultProfile);
                    // In this branch the list holds only the default profile, even though the
                    // engine returned more.
                    ClientAppLogging.Log(string.Format("Default profile '{0}' automatically selected. Additional {1} profiles not provided", defaultProfile, profiles.Count), TraceEventType.Verbose);
               }
               else
               {
                    // List all the available
                    profiles = ListWithProfiles;
               }

               // Now write them all out to the log in case there is a support issue
               StringBuilder sb = new StringBuilder();
               // The log lists every profile the engine returned, even when only the default one
               // is kept, so the full picture is recorded.
               sb.AppendLine("Profiles available:");
               int count = 0;
               foreach (string profile in ListWithProfiles)
               {
                    ++count;

                    // Add the annotation for the default profile
                    if (profile == defaultProfile)
                         sb.AppendLine(string.Format("{0}> '{1}' [default]", count, profile));
                    else
                         sb.AppendLine(string.Format("{0}> '{1}'", count, profile));
               }
               ClientAppLogging.Log(sb.ToString(), TraceEventType.Verbose);

               // True means the lookup did not throw, not that any profile was found.
               return true;
          }

          ///<summary>
          ///Finds if the profile's stores contain the specified email address
          ///</summary>
          private bool FindStoreInProfileThatContainsEmailAddress(string sProfileName, string sEmailAddress, out string storeName, List<string> theseStores)
          {
               // The out value starts empty, so a false result always comes with an empty store
               // name.
               storeName = string.Empty;
               try
               {
                    // An empty address never matches. Otherwise the first store whose lowercased
                    // name contains the lowercased address wins, and the profile name is not used
                    // in the search.
                    if (!string.IsNullOrEmpty(sEmailAddress))
                    {
                         for (int i = 0; i < theseStores.Count; i++)
                         {
                              if (theseStores[i].ToLower().Contains(sEmailAddress.ToLower()))
                              {
                                   storeName = theseStores[i];
                                   return true;
                              }
                         }
                    }
               }
               catch (Exception exc)
               {
                    // An exception is logged and reported as no match.
                    ClientAppLogging.Log("Exception in DoesProfileContainEmailAddress:", exc, TraceEventType.Error, 2001005);
               }
               return false;
          }
          /// <summary>
          /// Works the other way round from the address search: the whole lowercased store name,
          /// type suffix included, must appear inside the lowercased alias string, which is
          /// searched as one string and not split at commas.
          /// </summary>
          private bool FindStoreInProfileThatMatchesAnAlias(string sProfileName, string sAlias, out string storeName, List<string> theseStores)
          {
               // Cleared first, so a false result comes with an empty store name.
               storeName = string.Empty;
               try
               {
                    if (!string.IsNullOrEmpty(sAlias))
                    {
                         for (int i = 0; i < theseStores.Count; i++)
                         {
                              if (sAlias.ToLower().Contains(theseStores[i].ToLower()))
                              {
                                   storeName = theseStores[i];
                                   return true;
                              }
                         }
                    }
               }
               catch (Exception exc)
               {
                    // Exceptions are logged and treated as no alias match.
                    ClientAppLogging.Log("Exception in DoesProfileNameMatchAlias:", exc, TraceEventType.Error, 2001005);
               }
               return false;
          }

          ///<summary>
          ///Selects the store in the Outlook profile
          ///</summary>
          public bool LoadStores(string sProfileToMigrate, string sSourceEmailAddress, string sDestEmailAddress, string aliases,
                                 out string defaultStoreName, out int emailMatchedCount, out string matchedStoreName)
          {
               // All three out values are set before the try block so they hold defined values
               // even when the method returns false.
               emailMatchedCount = 0;
               matchedStoreName = string.Empty;
               defaultStoreName = string.Empty;

               try
               {
                    // Replaces stores with the profile's list; the Exchange flag returned by the
                    // lookup is not used here.
                    stores = MigrationEngineProxy.GetNamesOfStoresAvailableToMigrateOnProfile(sProfileToMigrate, out defaultStoreName, out bool isExchange);
                    // Starting from no selection means every branch below either chooses a store
                    // or leaves it for the caller's rules.
                    storeSelectedIndex = -1;
                    ClientStateData clientState = ClientOperations.ClientStateDataInMemory;
                    // The store name saved by an earlier selection, or empty when there is no
                    // client state.
                    string selectedStore = clientState == null ? string.Empty : clientState.StoreToMigrate;

                    // A saved store takes precedence over address matching, so in this branch
                    // emailMatchedCount stays 0 and matchedStoreName stays empty.
                    if (!String.IsNullOrEmpty(selectedStore))
                    {
                         // Saved a previously selected store
                         if (stores.Count == 0)
                         {
                              // Saved store name does not exist
                              ClientAppLogging.Log(string.Format("The previously selected data file to migrate '{0}' no longer exists", selectedStore), TraceEventType.Warning);
                              
                              // Add an entry for N/A
                              stores.Add("N/A");
                         }
                         else
                         {
                              // Saved names containing "archive" or "onmicrosoft" (case-sensitive)
                              // are ignored and left for the caller's rules, even if that store is
                              // still present.
                              if (selectedStore.Contains("archive"))
                              {
                                   ClientAppLogging.Log(string.Format("Ignore the previously saved store to migrate '{0}' because it contains archive", selectedStore), TraceEventType.Verbose);
                              }
                              else if (selectedStore.Contains("onmicrosoft"))
                              {
                                   ClientAppLogging.Log(string.Format("Ignore the previously saved store to migrate '{0}' because it contains onmicrosoft", selectedStore), TraceEventType.Verbose);
                              }
                              else if (stores.Contains(selectedStore))
                              {
                                   // Exact match only; a saved name whose type suffix has changed
                                   // will not be found.
                                   storeSelectedIndex = stores.IndexOf(selectedStore);
                                   // Note the autouse of the previously selected store
                                   ClientAppLogging.Log(string.Format("Autoselect the previously saved store to migrate '{0}'", selectedStore), TraceEventType.Verbose);

                              }
                              else
                              {
                                   // The saved store is not in the available list of stores
                                   ClientAppLogging.Log(string.Format("The previously selected data file to migrate '{0}' cannot be found", selectedStore), TraceEventType.Warning);
                              }
                         }
                    }
                    else if (stores.Count == 0)
                    {
                         // There is no source store to migrate
                         ClientAppLogging.Log(string.Format("There is no source store to select. Autoselect N/A"), TraceEventType.Warning);
                         // The "N/A" placeholder is added and selected when there are no stores,
                         // and selectedStoreName reports it as "".
                         stores.Add("N/A");
                         // Unlike the saved-store branch above, which adds "N/A" without selecting
                         // it, this branch selects the placeholder.
                         storeSelectedIndex = 0;
                    }
                    else if (!string.IsNullOrEmpty(sSourceEmailAddress))
                    {
                         // See if we can find a match to use the email address
                         for (int i = 0; i < stores.Count; i++)
                         {
                              // A store matches if its lowercased name starts with the source
                              // address, with the destination address, or with any alias. Only the
                              // first match is selected, but every match is counted and
                              // matchedStoreName ends as the last one. For example, if stores 0
                              // and 2 match, the index is 0, the count is 2 and the name is store
                              // 2's.
                              if (stores[i].ToLower().StartsWith(sSourceEmailAddress.ToLower()) ||
                                   stores[i].ToLower().StartsWith(sDestEmailAddress.ToLower()) ||
                                   StoreNameContainsAnAlias(aliases, stores[i]))
                              {
                                   if (emailMatchedCount == 0)
                                   {
                                        storeSelectedIndex = i;
                                        ClientAppLogging.Log(string.Format("Autoselect the first store to migrate '{0}' based on the email address match", stores[i]), TraceEventType.Verbose);
                                   }
                                   else
                                   {
                                        ClientAppLogging.Log(string.Format("Skipping another store to migrate '{0}' based on the email address match", stores[i]), TraceEventType.Verbose);
                                   }
                                   emailMatchedCount += 1;
                                   matchedStoreName = stores[i];
                              }
                              else
                              {
                                   ClientAppLogging.Log(string.Format("The store '{0}' does not match source or dest email addresses '{1}' '{2}' or aliases '{3}'.",
                                        stores[i], sSourceEmailAddress, sDestEmailAddress, aliases), TraceEventType.Warning);
                              }
                         } // for
                    }
                    else
                    {
                         ClientAppLogging.Log(string.Format("There is no previously selected data file."), TraceEventType.Verbose);
                    }
                    // Returns true whenever the store lookup succeeded, even if no store was
                    // chosen.
                    return true;
               }
               catch (Exception exc)
               {
                    // Returns false after an exception, and stores may already hold the new list
                    // by then.
                    ClientAppLogging.Log("Exception in LoadStores:", exc, TraceEventType.Error, 2001003);
               }
               return false;
          }

          bool StoreNameContainsAnAlias(string aliases, string storeName)
          {
               // An empty or null alias list never matches.
               if (String.IsNullOrEmpty(aliases)) return false;

               // Aliases are comma-separated; each one is trimmed and compared case-insensitively
               // as a prefix of the store name.
               var addresses = aliases.Split(',');
               foreach(var address in addresses)
               {
                    if (storeName.ToLower().StartsWith(address.ToLower().Trim())) return true;
               }
               return false;
          }


          /// <summary>
          /// Succeeds only when exactly one profile exists and exactly one of its stores has an "@"
          /// after its second character; emailAddress then receives that whole store name,
          /// including any type suffix. This reloads profiles through LoadProfiles without
          /// resetting either selected index.
          /// </summary>
          public bool FindUniqueEmailAddressOnPC(ref string emailAddress, bool refreshStores = true)
          {
               // Cleared up front so that every false return leaves it empty.
               emailAddress = "";
               try
               {
                    // The full profile list is loaded, not just the default, so a computer with
                    // several profiles fails this check.
                    if (LoadProfiles(ref profiles, ref profileResultText, false) && profiles.Count == 1)
                    {
                         int count = 0;
                         // With refreshStores false, the stores list already in memory is scanned,
                         // whichever profile it came from.
                         if (refreshStores)
                         {
                              // Load the stores in the profile
                              stores = MigrationEngineProxy.GetNamesOfStoresAvailableToMigrateOnProfile(profiles[0], out string defaultStoreName, out bool isExchange);
                         }

                         foreach (string store in stores)
                         {
                              // IndexOf greater than 1 means "@" must sit at index 2 or later; a
                              // store name such as "a@x" is not counted.
                              if (store.IndexOf("@") > 1)
                              {
                                   ++count;

                                   emailAddress = store;
                              }
                         }
                         // For example, two stores containing "@" give a count of 2, so the
                         // address is cleared and false is returned.
                         if (count == 1)
                         {

                              return true;
                         }
                         emailAddress = "";
                    }
               }
               catch (Exception exc)
               {
                    ClientAppLogging.Log("Exception in FindUniqueEmailAddressOnPC", exc, TraceEventType.Error, 2001001);
               }
               return false;
          }

          ///<summary>
          ///Saves the selected profile and store.
          ///</summary>
          public void SaveMigrationSettings()
          {
               // The profile count is captured before the try block and sent as a string alongside
               // the names.
               string profilesFoundCount = profiles.Count.ToString();
               try
               {
                    // Saves the names through the selectedProfileName and selectedStoreName
                    // properties, so an unselected index or the "N/A" store placeholder is saved
                    // as "".
                    ClientOperations.SaveProfileAndStoreToMigrate(selectedProfileName, selectedStoreName, profilesFoundCount);
               }
               catch (Exception exc)
               {
                    ClientAppLogging.Log("Exception in SaveMigrationSettings while saving user details", exc, TraceEventType.Error, 2001002);
               }
          }

          /// <summary>
          /// Chooses what to report from the two names. An empty profile reports "" plus a note
          /// listing all profiles and their stores. "N/A" and an empty or "N/A" store each report
          /// fixed values. Any other store is split into name and type, sized, and reported with
          /// its counts.
          /// </summary>
          public void ReportMigrationSettings(string profileName, string storeNameWithType, bool refreshStores = true)
          {
               if (string.IsNullOrEmpty(profileName))
               {
                    ClientAppLogging.Log(string.Format("There is no profile selected."), TraceEventType.Information);
                    // The type field carries the number of profiles available, for example "3
                    // Available".
                    ClientOperations.ReportProfileAndStoreSelections("", "", $"{profiles.Count} Available",null,null,null,MaxRetriesToReportSelection);
                    // Log the profiles
                    StringBuilder sb = new StringBuilder();
                    // With refreshStores true, each profile's stores are loaded into the shared
                    // stores list in turn, so stores ends up holding the last profile's list. With
                    // false, the same current list is printed under every profile and no
                    // "(default)" mark can appear.
                    foreach (string profile in profiles)
                    {
                         sb.AppendLine(profile);
                         // A profile whose stores cannot be read is still listed by name; its
                         // error is swallowed and the loop continues.
                         try
                         {
                              string profileDefaultStoreName = string.Empty;
                              if (refreshStores)
                              {
                                   // Load the stores in the profile
                                   stores = MigrationEngineProxy.GetNamesOfStoresAvailableToMigrateOnProfile(profile, out profileDefaultStoreName, out bool isExchange);
                              }
                              foreach (string store in stores)
                              {
                                   // The default mark needs the full store name to equal the
                                   // default name exactly.
                                   if (store == profileDefaultStoreName)
                                   {
                                        sb.AppendLine(" - " + store + " (default)");
                                   }
                                   else
                                   {
                                        sb.AppendLine(" - " + store);
                                   }
                              }
                              // A blank line separates one profile's block from the next.
                              sb.AppendLine();
                         }
                         catch (Exception)
                         {
                         }
                    }
                    // The note is sent once, after all profiles are listed.
                    ClientOperations.SendNoteOnIssueReport("Profiles and stores available for selection", sb.ToString());
               }
               else if (profileName == "N/A")
               {
                    ClientAppLogging.Log(string.Format("There is no profile to select."), TraceEventType.Information);
                    // A profile named "N/A" means there was nothing to choose, so every field is
                    // reported as "N/A".
                    ClientOperations.ReportProfileAndStoreSelections("N/A", "N/A", "N/A", null, null, null, MaxRetriesToReportSelection);
               }
               else if (string.IsNullOrEmpty(storeNameWithType))
               {
                    // Profile is not empty and store is empty
                    ClientAppLogging.Log(string.Format("There is a profile, but no store selected."), TraceEventType.Information);
                    // A profile without a store is reported with an empty store name and type and
                    // no size.
                    ClientOperations.ReportProfileAndStoreSelections(profileName, "", "", null, null, null, MaxRetriesToReportSelection);
               }
               else if (storeNameWithType == "N/A")
               {
                    // Profile is with N/A store
                    ClientAppLogging.Log(string.Format("There is a profile, but no store to select."), TraceEventType.Information);
                    // The store placeholder is reported as "N/A" for both name and type.
                    ClientOperations.ReportProfileAndStoreSelections(profileName, "N/A", "N/A", null, null, null, MaxRetriesToReportSelection);
               }
               else
               {
                    // The store name often has a type at the end. Remove that.
                    string storeNameWithoutType = storeNameWithType;
                    // Stays "?" when the name has no " [" suffix.
                    string storeType = "?";
                    try
                    {
                         // For example, in "Personal Folders [PST]" the suffix starts at offset
                         // 16, so the name is "Personal Folders" and the type runs from offset 18
                         // up to the "]" at offset 21, giving "PST".
                         int typeStartingOffset = storeNameWithType.LastIndexOf(" [");
                         if (typeStartingOffset > 0)
                         {
                              // The name is trimmed before the type is read, so if reading the
                              // type throws, the trimmed name is still used with type "?".
                              storeNameWithoutType = storeNameWithType.Substring(0, typeStartingOffset);
                              int typeValueStartingFrom = typeStartingOffset + 2;
                              storeType = storeNameWithType.Substring(typeValueStartingFrom, storeNameWithType.LastIndexOf(@"]") - typeValueStartingFrom);
                         }
                    }
                    catch (Exception)
                    {
                         // Ignore any exception
                    }

                    // Calculate the store (or at least the mailbox) size
                    try
                    {
                         // The size is calculated only for a real store name; the type-stripped
                         // name is what gets passed to the engine.
                         if (!string.IsNullOrEmpty(storeNameWithoutType) && storeNameWithoutType != "N/A")
                         {
                              double bytes = MigrationEngineProxy.CalculateStoreSize(profileName, storeNameWithoutType,
                                   out selectedStoreRulesCount,
                                   out selectedProfileAdditionalConnectionsCount);

                              // Bytes are converted to kilobytes with Math.Round, which rounds
                              // halves to the even number; for example, 2560 bytes gives 2.5 and
                              // then 2.
                              selectedStoreSizeInKB = (int)Math.Round(bytes / 1024);
                         }
                    }
                    catch (Exception exc)
                    {
                         // On failure the size and count fields keep whatever values they held
                         // before, and those values are what gets reported below.
                         ClientAppLogging.Log(string.Format("Exception calculating store size for profile '{0}' and store '{1}'.", profileName, storeNameWithoutType), exc, TraceEventType.Error);
                    }

                    ClientAppLogging.Log(string.Format("Selection: profile '{0}' and store '{1}'.", profileName, storeNameWithoutType), TraceEventType.Verbose);
                    // The report uses the stripped name, the parsed type, and the size and count
                    // fields as they stand after the calculation.
                    ClientOperations.ReportProfileAndStoreSelections(profileName, storeNameWithoutType, storeType,
                                                                     selectedStoreSizeInKB,
                                                                     selectedStoreRulesCount,
                                                                     selectedProfileAdditionalConnectionsCount,
                                                                     MaxRetriesToReportSelection);
               }
          }
     }
}
