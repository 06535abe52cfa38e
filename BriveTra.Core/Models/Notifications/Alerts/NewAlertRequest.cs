/*
 * Input for a new alert. The condition and type setters throw ValidationException for values their
 * enum does not define, and the JSON converters read those enums as numbers.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Notifications.Alerts;

public class NewAlertRequest 
{
    /// <summary>
    /// When a key is missing the setter never runs, so these backing fields keep the enum's zero
    /// value without any check.
    /// </summary>
    private EnAlertConditions _condition;
    private EnAlertType _type;

    public AccountId AccountId { get; set; }
    public SymbolId? SymbolId { get; set; }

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
}
