/*
 * Holds the fields of an OAuth authorization-code exchange, named in the snake-case form of the
 * wire fields.
 */
namespace GoogleSyncEngine
{
    public class CodeDetails
    {
        public string code { get; set; }

        public string client_id { get; set; }

        public string client_secret { get; set; }

        public string redirect_uri { get; set; }
    }
}
