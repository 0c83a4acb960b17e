using Nop.Core;

namespace MelveVo.Plugin.Misc.SageAccounting.Domain;

/// <summary>
/// Represents a named runtime value of the plug-in kept per store
/// </summary>
public class SageAccountingState : BaseEntity
{
    public int StoreId { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
