namespace DorviLia.Appliance.Core.Library.Database
{
    public enum DatabasetypeEnum
    {
        DBTYPE_NOT_APPLICABLE = -1,
        /// <summary>
        /// This follows -1, so it is 0, and the value 1 names no member.
        /// </summary>
        MainApplicationDB,

        //System DBs
        Template1 = 2,
        Postgres = 3,
        Keycloak = 4,

        // Names other parts use: the application DB, and the postgres DB for admin work.
        Main = MainApplicationDB,
        Normal = MainApplicationDB,
        GraphControl = MainApplicationDB,
        Admin = Postgres
    }
}
