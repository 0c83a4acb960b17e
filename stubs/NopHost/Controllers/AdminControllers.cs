// Stands in for the nopCommerce host's admin pages: plug-in list, orders, schedule tasks, system warnings, store scope.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace NopHost.Controllers;

public class PluginController(IPluginService pluginService, INotificationService notificationService) : BaseAdminController
{
    public async Task<IActionResult> List()
    {
        var rows = new List<(PluginDescriptor Descriptor, string ConfigurationUrl)>();
        foreach (var descriptor in await pluginService.GetPluginDescriptorsAsync<IPlugin>())
            rows.Add((descriptor, descriptor.Installed
                ? descriptor.Instance(HttpContext.RequestServices).GetConfigurationPageUrl() : null));

        return View(rows);
    }

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        await pluginService.InstallPluginAsync(systemName);
        notificationService.SuccessNotification($"Plug-in {systemName} installed");
        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        await pluginService.UninstallPluginAsync(systemName);
        notificationService.SuccessNotification($"Plug-in {systemName} uninstalled");
        return RedirectToAction(nameof(List));
    }
}

public record OrderListModel(IList<Order> Orders, IList<Customer> Customers, IList<Product> Products,
    IList<ProductAttributeCombination> Combinations, IList<Currency> Currencies, IList<string> PaymentMethods);

public record OrderDetailsModel(Order Order, IList<OrderItem> Items, IList<OrderNote> Notes);

public class OrderController(OrderProcessing orderProcessing, IRepository<Order> orderRepository,
    IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository,
    IRepository<Customer> customerRepository, IRepository<Product> productRepository,
    IRepository<ProductAttributeCombination> combinationRepository, IRepository<Currency> currencyRepository,
    INotificationService notificationService) : BaseAdminController
{
    public IActionResult List() => View(new OrderListModel(
        orderRepository.Table.Where(order => !order.Deleted).OrderByDescending(order => order.Id).ToList(),
        customerRepository.Table.ToList(), productRepository.Table.ToList(), combinationRepository.Table.ToList(),
        currencyRepository.Table.ToList(), DemoShop.PaymentMethods.Select(method => method.SystemName).ToList()));

    public async Task<IActionResult> Edit(int id)
    {
        var order = await orderRepository.GetByIdAsync(id);
        if (order == null)
            return RedirectToAction(nameof(List));

        return View(new OrderDetailsModel(order,
            orderItemRepository.Table.Where(item => item.OrderId == id).ToList(),
            orderNoteRepository.Table.Where(note => note.OrderId == id).OrderBy(note => note.Id).ToList()));
    }

    [HttpPost]
    public async Task<IActionResult> Create(PlaceOrderRequest request)
    {
        var order = await orderProcessing.PlaceOrderAsync(request);
        notificationService.SuccessNotification($"Order {order.CustomOrderNumber} placed");
        return RedirectToAction(nameof(Edit), new { id = order.Id });
    }

    [HttpPost]
    public Task<IActionResult> MarkAsPaid(int id) => ChangeAsync(id, orderProcessing.MarkAsPaidAsync);

    [HttpPost]
    public Task<IActionResult> Refund(int id, decimal? amount) =>
        ChangeAsync(id, order => orderProcessing.RefundAsync(order, amount));

    [HttpPost]
    public Task<IActionResult> Cancel(int id) => ChangeAsync(id, orderProcessing.CancelAsync);

    private async Task<IActionResult> ChangeAsync(int id, Func<Order, Task<string>> change)
    {
        var order = await orderRepository.GetByIdAsync(id);
        if (order == null)
            return RedirectToAction(nameof(List));

        var error = await change(order);
        if (error == null)
            notificationService.SuccessNotification("The order has been updated");
        else
            notificationService.ErrorNotification(error);

        return RedirectToAction(nameof(Edit), new { id });
    }
}

public class ScheduleTaskController(IScheduleTaskService scheduleTaskService, IScheduleTaskRunner taskRunner,
    INotificationService notificationService) : BaseAdminController
{
    public async Task<IActionResult> List() => View(await scheduleTaskService.GetAllTasksAsync());

    [HttpPost]
    public async Task<IActionResult> RunNow(int id)
    {
        var task = await scheduleTaskService.GetTaskByIdAsync(id);
        if (task == null)
            return RedirectToAction(nameof(List));

        try
        {
            await taskRunner.ExecuteAsync(task, forceRun: true, throwException: true);
            notificationService.SuccessNotification($"Task {task.Name} has been run");
        }
        catch (Exception exception)
        {
            await notificationService.ErrorNotificationAsync(exception);
        }

        return RedirectToAction(nameof(List));
    }
}

public class CommonController(IEventPublisher eventPublisher, IGenericAttributeService genericAttributeService,
    IWorkContext workContext) : BaseAdminController
{
    public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

    public async Task<IActionResult> Warnings()
    {
        // The list starts empty, so only warnings added by event consumers are shown; nopCommerce
        // first fills it with its own system checks.
        var warnings = new List<SystemWarningModel>();
        await eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        return View(warnings);
    }

    [HttpPost]
    public async Task<IActionResult> SetStoreScope(int storeId, string returnUrl)
    {
        // Any id is saved, with no check that such a store exists, and a missing or non-local
        // return URL leads to the order list; nopCommerce's store-scope action saves only an
        // existing store or 0 and falls back to the admin home page.
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), StoreScopeAttribute, storeId);
        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : RedirectToAction("List", "Order");
    }
}
