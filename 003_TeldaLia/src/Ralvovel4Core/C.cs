namespace Ralvovel4Core {
    // The columns that the handler reads.
    public static class C {
        public static readonly string[] columnsEmail = { "activityid", "subject", "ownerid", "regardingobjectid", "to", "ralvovel_readcount", "ralvovel_lastread" };
        public static readonly string[] columnsTemplate = { "title", "languagecode", "subjectpresentationxml", "presentationxml" };
    }
}
