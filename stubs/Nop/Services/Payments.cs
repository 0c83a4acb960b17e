// Stands in for the nopCommerce host: Nop.Services.Payments (payment method plug-ins; the host registers the shop's
// payment methods with AddNopPaymentMethod).
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

public partial interface IPaymentMethod : IPlugin
{
}

/// <summary>A payment method of the shop, known by its system name and friendly name</summary>
public partial class PaymentMethod : BasePlugin, IPaymentMethod
{
    public PaymentMethod(string systemName, string friendlyName, int displayOrder = 0)
    {
        PluginDescriptor = new PluginDescriptor
        {
            Group = "Payment methods",
            SystemName = systemName,
            FriendlyName = friendlyName,
            DisplayOrder = displayOrder,
            Installed = true,
            PluginType = GetType()
        };
    }
}

public partial interface IPaymentPluginManager
{
    Task<IList<IPaymentMethod>> LoadAllPluginsAsync();

    Task<IList<IPaymentMethod>> LoadActivePluginsAsync();

    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
}

/// <summary>The payment methods registered in DI; every registered method is installed and active</summary>
public partial class PaymentPluginManager(IEnumerable<IPaymentMethod> paymentMethods) : IPaymentPluginManager
{
    public virtual Task<IList<IPaymentMethod>> LoadAllPluginsAsync() =>
        Task.FromResult<IList<IPaymentMethod>>(paymentMethods
            .OrderBy(p => p.PluginDescriptor.DisplayOrder).ThenBy(p => p.PluginDescriptor.FriendlyName).ToList());

    public virtual async Task<IList<IPaymentMethod>> LoadActivePluginsAsync() =>
        (await LoadAllPluginsAsync()).Where(p => p.PluginDescriptor.Installed).ToList();

    public virtual async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) =>
        string.IsNullOrEmpty(systemName) ? null
            : (await LoadAllPluginsAsync()).FirstOrDefault(p =>
                p.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));
}
