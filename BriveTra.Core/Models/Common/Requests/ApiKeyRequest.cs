/*
 * Pairs an API key, which defaults to empty, with an optional account id.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Common.Requests
{
    public class ApiKeyRequest
    {
        public AccountId? AccountId { get; set; }
        public string ApiKey { get; set; } = string.Empty;
    }
}
