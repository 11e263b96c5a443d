namespace GALLANIX.Common.Types.Constants
{
    /// <summary>
    /// These are session key names; changing a value orphans any data already stored under the old
    /// key.
    /// </summary>
    public class WebSessionConstants
    {
        //This property is for page handlers (PageHelper static class).
        // The PageHelper static class should not be used directly. I wanted to simplify page redirection based on first-time entry.
        public static string FirstVisitedPageSession = "FirstVisitedPageSession";
        public static string FirstVisitedPageEver = "FirstVisitedPageEver";
    }
}
