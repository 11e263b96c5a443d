/*
 * Plain data holders for five kinds of item: contact, appointment, note, task and email. Each has
 * only auto-properties and no behaviour, and all five share Body, Recipient and EntryId.
 */
using System;
using System.Security.Cryptography;
using MigrationEngine.Domain;
using ProfMan;

namespace MigrationEngine.Domain
{
    /// <summary>
    /// FullName is stored apart from FirstName and LastName, and nothing here keeps the three
    /// consistent.
    /// </summary>
    public class ContactInfo
    {
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CompanyName { get; set; }
        public string Address { get; set; }
        public string PhoneNumber { get; set; }
        public string Body { get; set; }
        public string Recipient { get; set; }
        /// <summary>
        /// EntryId is a bare string with no format check, like the EntryId on each of the other
        /// four classes.
        /// </summary>
        public string EntryId { get; set; }
    }

    public class AppointmentInfo
    {
        public string Subject { get; set; }
        /// <summary>
        /// Nothing here requires End to fall after Start.
        /// </summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Body { get; set; }
        public string Recipient { get; set; }
        public string EntryId { get; set; }
    }

    public class NoteInfo
    {
        public string Subject { get; set; }
        /// <summary>
        /// DueDate is a struct, so an unset value reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime DueDate { get; set; }
        public string Body { get; set; }
        public string Recipient { get; set; }
        public string EntryId { get; set; }
    }

    public class TaskInfo
    {
        public string Subject { get; set; }
        public DateTime DueDate { get; set; }
        public string Body { get; set; }
        public string Recipient { get; set; }
        public string EntryId { get; set; }
    }

    public class EmailInfo
    {
        public string Body { get; set; }
        public string Recipient { get; set; }
        public string EntryId { get; set; }
    }
}
