// Stands in for the nopCommerce host: Nop.Services.Security (permission records; the current user is the admin, who is
// granted every permission that exists).
using Nop.Core.Domain.Security;
using Nop.Data;

namespace Nop.Services.Security
{
    public static partial class StandardPermission
    {
        public static partial class Configuration
        {
            public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
        }
    }

    public partial class PermissionConfig(string name, string systemName, string category)
    {
        public string Name { get; } = name;
        public string SystemName { get; } = systemName;
        public string Category { get; } = category;
    }

    public partial interface IPermissionConfigManager
    {
        IList<PermissionConfig> AllConfigs { get; }
    }

    public partial interface IPermissionService
    {
        /// <returns>true when the permission exists (the admin has every permission)</returns>
        Task<bool> AuthorizeAsync(string permissionSystemName);

        Task InsertPermissionsAsync(IPermissionConfigManager permissionConfigManager);

        Task DeletePermissionAsync(string permissionSystemName);
    }

    public partial class PermissionService(IRepository<PermissionRecord> permissionRecordRepository) : IPermissionService
    {
        public virtual async Task<bool> AuthorizeAsync(string permissionSystemName) =>
            !string.IsNullOrEmpty(permissionSystemName)
            && await permissionRecordRepository.Table.FirstOrDefaultAsync(p => p.SystemName == permissionSystemName) != null;

        public virtual async Task InsertPermissionsAsync(IPermissionConfigManager permissionConfigManager)
        {
            // Only the permission records are written; nopCommerce also maps each new permission
            // to its configured customer roles, which this stub's configs do not carry.
            foreach (var config in permissionConfigManager.AllConfigs)
            {
                if (await permissionRecordRepository.Table.FirstOrDefaultAsync(p => p.SystemName == config.SystemName) != null)
                    continue;

                await permissionRecordRepository.InsertAsync(new PermissionRecord
                {
                    Name = config.Name,
                    SystemName = config.SystemName,
                    Category = config.Category
                }, false);
            }
        }

        public virtual Task DeletePermissionAsync(string permissionSystemName) =>
            permissionRecordRepository.DeleteAsync(p => p.SystemName == permissionSystemName);
    }
}

// imported by the plug-in, nothing in them is used
namespace Nop.Services { internal static class NamespacePlaceholder { } }
namespace Nop.Services.ExportImport { internal static class NamespacePlaceholder { } }
namespace Nop.Services.Media { internal static class NamespacePlaceholder { } }
namespace Nop.Services.Shipping { internal static class NamespacePlaceholder { } }
namespace Nop.Services.Shipping.Pickup { internal static class NamespacePlaceholder { } }
namespace Nop.Services.Vendors { internal static class NamespacePlaceholder { } }
