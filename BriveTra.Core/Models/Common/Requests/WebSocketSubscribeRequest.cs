/*
 * Subscription request whose only field, the account id, is read and written under the JSON key
 * "accountID".
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Common.Requests;

public sealed class WebSocketSubscribeRequest
{
    [JsonPropertyName("accountID")]
    public AccountId AccountId { get; set; }
}
