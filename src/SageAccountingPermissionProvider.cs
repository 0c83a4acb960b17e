/*
 * Declares four admin permissions under one Sage Accounting category. The plug-in inserts them on
 * install and deletes them by these system names on uninstall.
 */
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.SageAccounting;

/// <summary>
/// The plug-in's permissions
/// </summary>
public class SageAccountingPermissionProvider : IPermissionConfigManager
{
    public const string ViewSageButtons = "MelveVo.SageAccounting.ViewSageButtons";
    public const string ViewSageOrders = "MelveVo.SageAccounting.ViewSageOrders";
    public const string EditSageOrders = "MelveVo.SageAccounting.EditSageOrders";
    public const string ResyncSageOrders = "MelveVo.SageAccounting.ResyncSageOrders";

    private const string Category = "Sage Accounting";

    /// <summary>
    /// A new list is built on every read, so changes a caller makes to it are not kept.
    /// </summary>
    public IList<PermissionConfig> AllConfigs => new List<PermissionConfig>
    {
        new("Admin area. Sage Accounting. View Sage buttons", ViewSageButtons, Category),
        new("Admin area. Sage Accounting. View Sage orders", ViewSageOrders, Category),
        new("Admin area. Sage Accounting. Edit Sage orders", EditSageOrders, Category),
        new("Admin area. Sage Accounting. Resync Sage orders", ResyncSageOrders, Category),
    };
}
