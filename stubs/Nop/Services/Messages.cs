// Stands in for the nopCommerce host: Nop.Services.Messages (notifications kept as JSON in TempData["nop.notifications"]
// until the next page shows them).
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Services.Logging;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public partial class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
    public bool Encode { get; set; } = true;
}

public partial interface INotificationService
{
    void Notification(NotifyType type, string message, bool encode = true);

    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);

    Task ErrorNotificationAsync(Exception exception, bool logException = true);
}

public partial class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory,
    ILogger logger) : INotificationService
{
    public const string TempDataKey = "nop.notifications";

    public virtual void Notification(NotifyType type, string message, bool encode = true)
    {
        var context = httpContextAccessor.HttpContext;
        // Without an HTTP context this stub drops the notification silently, whereas nopCommerce
        // hands the missing context straight to the TempData factory, which throws on null.
        if (context == null)
            return;

        var tempData = tempDataDictionaryFactory.GetTempData(context);
        var messages = tempData.TryGetValue(TempDataKey, out var json) && json is string text
            ? JsonSerializer.Deserialize<List<NotifyData>>(text) ?? []
            : new List<NotifyData>();
        messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
        tempData[TempDataKey] = JsonSerializer.Serialize(messages);
    }

    public virtual void SuccessNotification(string message, bool encode = true) => Notification(NotifyType.Success, message, encode);

    public virtual void WarningNotification(string message, bool encode = true) => Notification(NotifyType.Warning, message, encode);

    public virtual void ErrorNotification(string message, bool encode = true) => Notification(NotifyType.Error, message, encode);

    public virtual async Task ErrorNotificationAsync(Exception exception, bool logException = true)
    {
        if (exception == null)
            return;

        if (logException)
            await logger.ErrorAsync(exception.Message, exception);

        ErrorNotification(exception.Message);
    }
}
