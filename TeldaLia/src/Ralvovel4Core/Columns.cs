/*
 * Fixed column lists for reading an email activity and a template. The arrays are shared by every
 * caller, so their elements must not be changed.
 */
namespace Ralvovel4Core {
    // The columns that the handler reads.
    public static class Columns {
        public static readonly string[] Email = { "activityid", "subject", "ownerid", "regardingobjectid", "to", "ralvovel_readcount", "ralvovel_lastread" };
        public static readonly string[] Template = { "title", "languagecode", "subjectpresentationxml", "presentationxml" };
    }
}
