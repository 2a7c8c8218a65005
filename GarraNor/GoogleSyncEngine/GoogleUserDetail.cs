/*
 * Holds details about an access token and its user. Every value, even expires_in and
 * verified_email, is kept as an unconverted string.
 */
namespace GoogleSyncEngine
{

    public class GoogleUserDetail
    {
        public string issued_to { get; set; }
        public string audience { get; set; }
        public string user_id { get; set; }
        public string scope { get; set; }
        public string expires_in { get; set; }
        public string email { get; set; }
        public string verified_email { get; set; }
        public string access_type { get; set; }
    }
}
