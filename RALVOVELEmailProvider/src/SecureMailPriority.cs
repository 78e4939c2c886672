namespace RALVOVELEmailProvider
{
    #region SecureMailPriority enum

    // Specifies the priority of an email message.
    public enum SecureMailPriority
    {
        // Specifies that the email has normal priority.
        Normal = 0,

        // Specifies that the email has low priority.
        Low = 1,

        // Specifies that the email has high priority.
        High = 2
    }
    #endregion
}
