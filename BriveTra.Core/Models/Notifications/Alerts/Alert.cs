/*
 * An account's alert, optionally tied to a symbol, with a condition, type, threshold value and
 * enabled flag. The hit time and price are nullable and hold nothing until set.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Notifications.Alerts;

public sealed class Alert
{
    public ulong Id { get; set; }

    public AccountId AccountId { get; set; }

    public SymbolId? SymbolId { get; set; }

    public EnAlertConditions Condition { get; set; }

    public EnAlertType Type { get; set; }
  
    public double Value { get; set; }

    public bool Enabled { get; set; }

    public DateTime? HitDateTime { get; set; }
    public double? HitPrice { get; set; }
}
