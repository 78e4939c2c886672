using System;
using System.Net.Mail;

namespace RALVOVELEmailProvider
{
    // A collection of SecureMailAddress objects.
    internal class SecureMailAddressCollection : System.Collections.ObjectModel.Collection<SecureMailAddress>
    {
        #region Public Methods

        // Adds MailAddress objects to the collection.
        public new void Add(SecureMailAddress item)
        {
            // Null items and items whose text form is empty are silently dropped instead of
            // throwing.
            if (item != null && !String.IsNullOrEmpty(item.ToString()))
            {
                base.Add(item);
            }
        }
        #endregion
    }
}
