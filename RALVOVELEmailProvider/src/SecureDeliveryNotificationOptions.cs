using System;

namespace RALVOVELEmailProvider
{
    /// <summary>
    /// Specifies delivery notification options to use when transmitting a message.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This enumeration is defined to specify the delivery notification options for the properties or
    /// parameters that take these values. 
    /// </para>
    /// </remarks>
    [Flags]
    public enum SecureDeliveryNotificationOptions
    {
        /// <summary>
        /// No delivery notification.
        /// </summary>
        None = 0,
        /// <summary>
        /// Notification if the transfer succeeds.
        /// </summary>
        OnSuccess = 1,
        /// <summary>
        /// Notification if the transfer fails.
        /// </summary>
        OnFailure = 2,
        /// <summary>
        /// Notification if the transfer is delayed.
        /// </summary>
        Delay = 4,
        /// <summary>
        /// No notification ever.
        /// </summary>
        Never = 134217728
    }
}
