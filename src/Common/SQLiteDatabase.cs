using GarreZo.Models.SQLite;
using SQLite;

namespace GarreZo.Common
{
    /// <summary>
    /// The saved enrollments and corporate codes, in one file at Utils.DatabasePath. Writes finish
    /// before their task is returned, so calls that are not awaited still happen in order.
    /// </summary>
    public class SQLiteDatabase
    {
        readonly SQLiteConnection database;

        public SQLiteDatabase()
        {
            database = new SQLiteConnection(Utils.DatabasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
            database.CreateTable<UserLogin>();
            database.CreateTable<OrganizationDB>();
        }

        public UserLogin GetCurrentUser() => database.Table<UserLogin>().FirstOrDefault(u => u.IsCurrentUser);

        public List<UserLogin> GetUsers() => database.Table<UserLogin>().ToList();

        public List<OrganizationDB> GetOrganizations() => database.Table<OrganizationDB>().ToList();

        /// <summary>
        /// Codes are matched ignoring case, within the organization's portal host.
        /// </summary>
        public UserLogin GetUserWithCode(string code, string baseUrl)
        {
            var lowered = code?.ToLower();
            return database.Table<UserLogin>().FirstOrDefault(u => u.CompanyCode.ToLower() == lowered && u.BASE_URL == baseUrl);
        }

        public Task ClearUserSelection()
        {
            database.Execute("UPDATE UserLogin SET IsCurrentUser = ?", false);
            return Task.CompletedTask;
        }

        public Task InsertOrUpdateUserLogin(UserLogin user)
        {
            database.InsertOrReplace(user);
            return Task.CompletedTask;
        }

        public Task DeleteUserLogin(UserLogin user)
        {
            database.Delete(user);
            return Task.CompletedTask;
        }

        public Task InsertOrUpdate(OrganizationDB organization)
        {
            database.InsertOrReplace(organization);
            return Task.CompletedTask;
        }
    }
}
