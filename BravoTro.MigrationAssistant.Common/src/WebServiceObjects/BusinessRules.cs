using System.Collections.Generic;

using GALLANIX.Common.Types;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// What the source address book says that mail rules depend on: the aliases of each address
    /// and the members of each distribution group.
    /// </summary>
    public class BusinessRules
    {
        /// <summary>
        /// Alias and the SMTP address it stands for.
        /// </summary>
        public List<Association<string, string>> AliasList { get; private set; }

        /// <summary>
        /// Distribution group's SMTP address and a member's SMTP address.
        /// </summary>
        public List<Association<string, string>> MembershipList { get; private set; }

        public BusinessRules()
        {
            AliasList = new List<Association<string, string>>();
            MembershipList = new List<Association<string, string>>();
        }

        public void AddAlias(string alias, string smtpAddress)
        {
            AliasList.Add(new Association<string, string>(alias, smtpAddress));
        }

        public void AddMembership(string distributionGroup, string member)
        {
            MembershipList.Add(new Association<string, string>(distributionGroup, member));
        }
    }
}
