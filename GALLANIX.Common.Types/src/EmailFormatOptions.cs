using System.ComponentModel;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Description holds the address pattern string; code reading formats must use the attribute,
    /// not the member name. Zero keeps the source address unchanged.
    /// </summary>
    public enum EmailFormatOptions
    {
        // NOTE: Use of the DescriptionAttribute below to hold the email address format string [e.g. "first.last"] was chosen to 
        //         support possible United States Postal Service style address formatting and character set encoding. 
        //       Migrating internationalization related changes done in the master development branch.
        //

        [Description("source")]
        Keep_Source = 0, //Sources
        [Description("first.last")]
        FirstName_dot_LastName = 1, //Targets
        [Description("f.last")]
        FirstInitial_dot_LastName = 2, //Targets
        [Description("first.l")]
        FirstName_dot_LastInitial = 3, //Targets
        [Description("last.first")]
        LastName_dot_FirstName = 4, //Targets
        [Description("firstlast")]
        FirstNameLastName = 5, //Targets
        [Description("flast")]
        FirstInitialLastName = 6, //Sources, Targets
        [Description("firstl")]
        FirstNameLastInitial = 7,
    }
}
