/*
 * Input for changing an existing alert by id. It uses the same checked condition and type as a new
 * alert and adds the enabled flag.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Notifications;

public sealed class UpdateAlertRequest
{
    /// <summary>
    /// If JSON omits a key, its setter is skipped and the backing field keeps the enum's zero value
    /// unchecked.
    /// </summary>
    private EnAlertConditions _condition;
    private EnAlertType _type;

    public ulong Id { get; set; }
    public AccountId AccountId { get; set; }

    public SymbolId? SymbolId { get; set; }

    /// <summary>
    /// A number with no matching enum member throws while the JSON is read, so it never reaches the
    /// stored alert.
    /// </summary>
    [JsonConverter(typeof(JsonNumberEnumConverter<EnAlertConditions>))]
    public EnAlertConditions Condition
    {
        get => _condition;
        set
        {
            if (!Enum.IsDefined(value))
                throw new ValidationException("Invalid alert condition.");

            _condition = value;
        }
    }

    [JsonConverter(typeof(JsonNumberEnumConverter<EnAlertType>))]
    public EnAlertType Type
    {
        get => _type;
        set
        {
            if (!Enum.IsDefined(value))
                throw new ValidationException("Invalid alert type.");

            _type = value;
        }
    }

    public double Value { get; set; }
    public bool Enabled { get; set; }
}
