namespace GALLANIX.Common.Types {


    /// <summary>
    /// Spaced in steps of ten to leave room for inserts; NA is 999.
    /// </summary>
    public enum MigrationObjectType : int
    {
        Messages = 0,
        Contacts = 10,
        Appointments = 20,	//Calendar items including recurring items and meetings.
        Tasks = 30,
        Notes = 40,
        JournalEntries = 50,
        Categories = 60,
        Groups = 70,

        NA = 999,
    }
}
