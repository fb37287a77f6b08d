using System;

namespace DrameMex.Wcf.Common
{
    /// <summary>
    /// A user of the MADLink.NET client, as its local database keeps the user at logon.
    /// </summary>
    public class UserAccount
    {
        public DateTime? LastLogonDate { get; set; }

        public string LoginEmailAddress { get; set; }

        public string PasswordHash { get; set; }

        public int? UserId { get; set; }

        public string UserItemGroup { get; set; }

        public override string ToString()
        {
            return $"{LoginEmailAddress} ({UserId})";
        }
    }
}
