/*
 * Checks the shared types on their own with small, hand-built inputs: DetailedResults
 * round-tripping through its serialized bytes, second-level domain extraction, RFC 822 date
 * parsing and formatting, explicit and inferred e-mail rule collections, username conventions,
 * migration report printing and MigrationConfig cloning. None of these classes uses a fixture, the
 * registry or a service, and none joins a collection, so xUnit may run them in parallel. Each test
 * traces its expected values through the assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALLANIX.Common.Types;
using Xunit;

namespace MigrationAssistant.Tests.CommonTypes
{
    public class DetailedResultsTests
    {
        [Fact]
        public void AddUpdateAndReadBackFromSerializedForm()
        {
            var results = new DetailedResults();
            results.Add("Mail", "Completed");
            results.Add("Calendar", "3 items");
            // Add keeps the first value of an existing key, while AddOrUpdate replaces it. So Mail
            // stays "Completed", Calendar becomes "5 items", and there are three keys in all.
            results.Add("Mail", "ignored, key exists");
            results.AddOrUpdate("Calendar", "5 items");
            results.AddOrUpdate("password", "secret");

            // A copy that only has the bytes, as after crossing SOAP, rebuilds the dictionary.
            var copy = new DetailedResults { serializedDictionary = results.serializedDictionary };
            Assert.Equal(3, copy.Count);
            Assert.Equal("Completed", copy.value("Mail"));
            Assert.Equal("5 items", copy.value("Calendar"));
            // With true, the text must leave out the Mail entry and mask the password value as
            // "**".
            string text = copy.ToString(true);
            Assert.DoesNotContain("Mail", text);
            Assert.Contains("Calendar: 5 items", text);
            Assert.Contains("password: **", text);

            var merged = new DetailedResults();
            merged.Add("Contacts", "2 items");
            // Merging adds the copy's entries next to Contacts. After password is removed, the
            // keys are Calendar, Contacts and Mail.
            merged.UpdateFromProxyResults(copy);
            merged.Remove("password");
            Assert.Equal(new[] { "Calendar", "Contacts", "Mail" }, merged.Keys.OrderBy(k => k));
        }

        [Fact]
        public void BytesThatAreNotADictionaryGiveTheReason()
        {
            // Bytes that don't deserialize throw nothing; the object instead holds a "reason"
            // entry and the raw text under "undeserialized".
            var results = new DetailedResults { serializedDictionary = System.Text.Encoding.UTF8.GetBytes("not xml") };
            Assert.Equal("DetailedResults could not be deserialized", results.value("reason"));
            Assert.Equal("not xml", results.value("undeserialized"));
        }
    }

    public class DomainAndDateTests
    {
        [Theory]
        [InlineData("mail.Example.COM.", "example.com")]
        [InlineData("www.example.co.uk", "example.co.uk")]
        [InlineData("host.unknownending", "host.unknownending")]
        public void ExtractSecondLevelDomain(string host, string expected)
        {
            Assert.Equal(expected, ICANN.ExtractSecondLevelDomain(host));
        }

        [Fact]
        public void Rfc822ParseAndFormat()
        {
            // 10:00:08 at +0200 is 08:00:08 UTC. 03:00:08 EST, five hours behind UTC, is the same
            // instant, and it parses without a weekday.
            var parsed = Rfc822DateTime.Parse("Mon, 01 Jan 2001 10:00:08 +0200");
            Assert.Equal(new DateTime(2001, 1, 1, 8, 0, 8, DateTimeKind.Utc), parsed);
            Assert.Equal(DateTimeKind.Utc, parsed.Kind);
            Assert.Equal(parsed, Rfc822DateTime.Parse("01 Jan 2001 03:00:08 EST"));
            // Output is in UTC, with "Z" as the zone.
            Assert.Equal("Mon, 01 Jan 2001 08:00:08 Z", Rfc822DateTime.ToString(parsed));
        }

        [Fact]
        public void Rfc822ErrorPaths()
        {
            DateTime? result;
            Assert.False(Rfc822DateTime.TryParse("yesterday at noon", out result));
            Assert.Throws<FormatException>(() => Rfc822DateTime.Parse("yesterday at noon"));
            // An empty string throws ArgumentNullException rather than FormatException, and a
            // Local-kind time can't be formatted.
            Assert.Throws<ArgumentNullException>(() => Rfc822DateTime.Parse(""));
            Assert.Throws<ArgumentException>(() => Rfc822DateTime.ToString(new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Local)));
        }
    }

    public class RuleCollectionTests
    {
        /// <summary>
        /// Addresses get the Unknown type unless a type is given.
        /// </summary>
        static EmailAddress A(string address, EmailAddress.EmailAddressType type = EmailAddress.EmailAddressType.Unknown)
        {
            return new EmailAddress(address, type);
        }

        [Fact]
        public void ExplicitRulesAddAndReadBack()
        {
            var rules = new ExplicitRuleCollection();
            rules.AddSingle(A("ann@contoso.com", EmailAddress.EmailAddressType.Mailbox));
            rules.AddSingle(A("desk@contoso.com", EmailAddress.EmailAddressType.Shared));
            rules.AddSingle(A("pf@contoso.com", EmailAddress.EmailAddressType.PublicFolder));
            rules.AddAlias(A("annie@contoso.com", EmailAddress.EmailAddressType.Alias), A("ann@contoso.com"));
            rules.AddForward(A("ann@contoso.com", EmailAddress.EmailAddressType.Mailbox), A("ann@home.net"));
            rules.AddSingle(A("team@contoso.com", EmailAddress.EmailAddressType.DistributionList));
            // The group is matched without regard to case, so "TEAM@" adds to the group added as
            // "team@", giving two members.
            rules.AddDistributionGroupMember(A("TEAM@contoso.com"), A("ann@contoso.com"));
            rules.AddDistributionGroupMember(A("team@contoso.com"), A("bob@contoso.com"));
            rules.AddResourceRoom(A("room1@contoso.com"));

            // Count is 7: the four single addresses, the alias, the forward and the room, with
            // group members not counted. Mailboxes holds the mailbox and the shared address.
            Assert.Equal(2, rules.Mailboxes.Count);
            Assert.Equal(7, rules.Count);
            var group = rules.DistributionGroups.Single();
            Assert.Equal(new[] { "ann@contoso.com", "bob@contoso.com" }, group.AssociatedValue.Select(m => m.Address));
            string printed = rules.ToString();
            Assert.Contains("annie@contoso.com ==> ann@contoso.com", printed);
            Assert.Contains("----- RESOURCE ROOMS -----", printed);

            // The removal matches without regard to case and takes the shared address out of
            // Mailboxes.
            Assert.True(rules.RemoveSmtpAddress(A("Desk@Contoso.com")));
            Assert.Single(rules.Mailboxes);
        }

        [Fact]
        public void ExplicitRulesRejectWrongTypesAndDuplicates()
        {
            var rules = new ExplicitRuleCollection();
            Assert.True(rules.TryAddSingle(A("ann@contoso.com", EmailAddress.EmailAddressType.Mailbox)));
            // A second address differing only in case is refused with false rather than an
            // exception.
            Assert.False(rules.TryAddSingle(A("ANN@contoso.com", EmailAddress.EmailAddressType.Mailbox)));
            // A mailbox passed as a public folder throws ArgumentException, a resource-room type
            // through TryAddSingle throws NotImplementedException, and a member of a group never
            // added throws InvalidOperationException.
            Assert.Throws<ArgumentException>(() => rules.AddPublicFolder(A("x@contoso.com", EmailAddress.EmailAddressType.Mailbox)));
            Assert.Throws<NotImplementedException>(() => rules.TryAddSingle(A("room@contoso.com", EmailAddress.EmailAddressType.ResourceRoom)));
            Assert.Throws<InvalidOperationException>(() => rules.AddDistributionGroupMember(A("none@contoso.com"), A("ann@contoso.com")));
        }

        [Fact]
        public void InferredRulesClassifyAliasesForwardsAndGroups()
        {
            var found = new[] { A("ann@contoso.com", EmailAddress.EmailAddressType.Mailbox), A("pf@contoso.com", EmailAddress.EmailAddressType.PublicFolder), A("who@contoso.com") };
            // The domain is trimmed and lower-cased. The addresses given up front set the known
            // types, and the one of Unknown type is listed under Unknown.
            var rules = new InferredRuleCollection(" Contoso.COM ", found);
            // A domain address that points to a known mailbox becomes an alias, a mailbox that
            // points outside becomes a forward, and one address with two targets becomes a group.
            // The source outside the domain adds to none of the lists checked below.
            rules.AddRule("annie@contoso.com", "ann@contoso.com");
            rules.AddRule(A("ann@contoso.com"), A("ann@home.net"));
            rules.AddRule("team@contoso.com", "ann@contoso.com");
            rules.AddRule("team@contoso.com", "bob@contoso.com");
            rules.AddRule("elsewhere@other.org", "ann@contoso.com");

            Assert.Equal("contoso.com", rules.Domain);
            var alias = rules.Aliases.Single();
            Assert.Equal(EmailAddress.EmailAddressType.Alias, alias.PrimaryValue.AddressType);
            Assert.Equal(EmailAddress.EmailAddressType.Mailbox, alias.AssociatedValue.AddressType);
            Assert.Equal("ann@home.net", rules.Forwards.Single().AssociatedValue.Address);
            Assert.Equal(2, rules.DistributionGroups.Single().AssociatedValue.Count);
            Assert.Equal("who@contoso.com", rules.Unknown.Single().Address);
            Assert.Empty(rules.ResourceRooms);
        }
    }

    public class CredentialReportAndConfigTests
    {
        [Fact]
        public void UsernameConventions()
        {
            var address = new EmailAddress("ann.lee@contoso.com");
            // Local gives the part before "@", while First_Last gives null for this address.
            Assert.Equal("ann.lee", EmailCredential.FindUsername(address, EmailCredential.UsernameConvention.Local));
            Assert.Null(EmailCredential.FindUsername(address, EmailCredential.UsernameConvention.First_Last));
            // A credential built without a convention uses Email.
            Assert.Equal(EmailCredential.UsernameConvention.Email, new EmailCredential(address, "pw").Convention);
            Assert.Equal(EmailCredential.UsernameConvention.Local, EmailCredential.FindConvention("ann.lee", address));
            // A username that fits no convention for this address gives Unknown.
            Assert.Equal(EmailCredential.UsernameConvention.Unknown, EmailCredential.FindConvention("alee", address));
            // Building a credential with Last_F for this address throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new EmailCredential(address, "pw", EmailCredential.UsernameConvention.Last_F));
        }

        [Fact]
        public void MigrationReportPrints()
        {
            // All 10 source items arrived (0 at the destination before, 10 after), so
            // MovedEverything and IsValid hold and the printed difference is 10.
            var report = new MigrationReport { NEW_NumSourceItems = 10, NEW_NumSourceFolders = 2, NEW_NumFoldersSuccess = 2, NEW_NumItemsSuccess = 10, NEW_NumItemsMigrated = 10, TODATE_NumItemsMigrated = 10, NEW_NumDestinationItemsPre = 0, NEW_NumDestinationItemsPost = 10, TRACE_Migration = "trace" };
            Assert.True(report.MovedEverything);
            Assert.True(report.IsValid);
            Assert.Contains("NEW_NumDestinationItemsDiff: 10", report.PrintNumbers());
            Assert.Equal("Snapshots are empty.", report.PrintSnapshots());
            Assert.Contains("Migration Trace:", report.PrintAll());

            // One unexpected failure out of 10 items is 10%, above the 1% named in the error text,
            // so MovedEverything no longer holds.
            report.NEW_NumItemsFailUnexpected = 1;
            report.ErrorSummary = "one failed";
            Assert.False(report.MovedEverything);
            Assert.Contains("Unexpected errors exceeded 1%", report.PrintErrors());
            // With both arguments false, the printed text leaves out the numbers.
            Assert.DoesNotContain("NEW_NumSourceItems", report.PrintAll(false, false));
        }

        [Fact]
        public void MigrationConfigCloneAndReverse()
        {
            // Reversing the clone swaps its source and destination connection limits and keeps its
            // thread pool size, while the original keeps the source limit of 2 that Serial gives.
            var config = new MigrationConfig(NamedConfiguration.Serial);
            var clone = config.Clone();
            clone.ReverseDirection();
            Assert.Equal(config.SourceConnectionLimit, clone.DestinationConnectionLimit);
            Assert.Equal(config.DestinationConnectionLimit, clone.SourceConnectionLimit);
            Assert.Equal(config.ItemThreadPoolSize, clone.ItemThreadPoolSize);
            Assert.Equal(2, config.SourceConnectionLimit);
        }
    }
}
