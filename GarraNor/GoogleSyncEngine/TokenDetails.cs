/*
 * Holds a single access_token value, named in the snake-case form of an OAuth token response.
 */
namespace GoogleSyncEngine
{
    public class TokenDetails
    {
        public string access_token { get; set; }
    }
}
