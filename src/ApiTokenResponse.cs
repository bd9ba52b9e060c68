/*
 * Token endpoint reply that setToken reads, with field names matching the JSON keys.
 */
namespace Melnelin.Local.Client
{
    public class ApiTokenResponse
    {
        public string access_token;
        public string token_type;
        public string error;
        public string error_description;
        public long expires_in;
    }
}
