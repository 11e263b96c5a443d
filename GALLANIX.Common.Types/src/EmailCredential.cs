/*
 * Network credential tied to an email address, whose username is either given directly or derived
 * from the address by a naming convention. Every constructor ends in the three-argument one, which
 * recomputes Convention from the final username. The stored convention therefore describes the
 * username actually used, not the one requested.
 */
using System;
using System.Net;

namespace GALLANIX.Common.Types
{
    public class EmailCredential : NetworkCredential
    {
        public EmailAddress Address { get; protected set;}

        public enum UsernameConvention { Unknown, Email, Local, First_Last, F_Last, FLast, First, Last_F, LastF, Last, Last_First }
        public UsernameConvention Convention{ get; protected set; }


        public EmailCredential(EmailAddress address, string password, UsernameConvention convention)
            : this(address, FindUsername(address, convention), password)
        {
        }

        /// <summary>
        /// The full address becomes the username, so Convention comes out as Email.
        /// </summary>
        public EmailCredential(EmailAddress address, string password) 
            : this(address, address.Address, password)
        { // unknown domain
        }

        public EmailCredential(EmailAddress address, string username, string password) : base(username, password)
        {
            Address = address;
            Convention = FindConvention(username, address);
        }

        // Utility method to lookup a username given the address and convention
        #region Username Lookup and Reverse Lookup
        public static string FindUsername(EmailAddress address, UsernameConvention convention)
        {
            // Only Email and Local produce a username. Every other convention returns null, which
            // the first constructor passes on, so FindConvention throws ArgumentNullException for
            // it.
            switch (convention)
            {
                case UsernameConvention.Email: return address.Address;
                case UsernameConvention.Local: return address.Local;
            }
            return null;
        }

        public static UsernameConvention FindConvention(string username, EmailAddress address)
        {
            if (String.IsNullOrEmpty(username)) throw new ArgumentNullException("username");
            if (address == null) throw new ArgumentNullException("address");


            // Email is tested first, so a username equal to both the full address and the local
            // part counts as Email.
            if (username == address.Address) return UsernameConvention.Email;
            else if (username == address.Local) return UsernameConvention.Local;
            else return UsernameConvention.Unknown;
        }
        #endregion
    }
}
