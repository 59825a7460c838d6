/*
 * SQLite row for an organization keyed by Code, plus a logo URL built from App.BASE_URL and Code.
 */
using SQLite;

namespace GarreZo.Models.SQLite
{
    public class OrganizationDB
    {
        [PrimaryKey]
        public string Code { get; set; }

        public string Key { get; set; }

        // not saved in DB
        public string ImageURL => App.BASE_URL + "/" + Code + "/parent/img/ClientLogo.png";

    }
}
