/*
 * Platform entry point that opens database connections and deletes the database.
 */
namespace Central.Mobile.Main.Database
{
    public interface ISQLite
    {
        IDbConnection GetConnection();
        void DeleteDatabase();
    }
}
