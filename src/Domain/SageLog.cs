/*
 * Log row for the Sage export, tied to a store and optionally to an order and SKU; the enum-typed
 * properties wrap the stored integers.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Nop.Core;

namespace MelveVo.Plugin.Misc.SageAccounting.Domain;

/// <summary>
/// Represents one entry of the Sage export log
/// </summary>
public class SageLog : BaseEntity
{
    public int StoreId { get; set; }

    public int LogTypeId { get; set; }

    public int LogLevelId { get; set; }

    public int OrderId { get; set; }

    public string Sku { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Not mapped, so only LogTypeId is stored; any integer casts back, even one with no named
    /// member.
    /// </summary>
    [NotMapped]
    public SageLogType LogType
    {
        get => (SageLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    [NotMapped]
    public SageLogLevel LogLevel
    {
        get => (SageLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
