/*
 * Request holding only a client id, the single key of its lookup.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Profile;

public sealed class AccountsRequest
{
    public ClientId ClientId { get; set; }
}
