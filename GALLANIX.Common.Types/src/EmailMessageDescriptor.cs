/*
 * Lightweight reference to one email message by id, subject and optional date. Its string form is
 * just the subject, which may be null.
 */
using System;

namespace GALLANIX.Common.Types
{

    public class EmailMessageDescriptor
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public DateTime? Date { get; set; }

        public EmailMessageDescriptor() { }

        public EmailMessageDescriptor(string id, string subject, DateTime? date) 
        {
            Id = id;
            Subject = subject;
            Date = date;
        }

        public override string ToString()
        {
            return Subject;
        }
    }
   
}
