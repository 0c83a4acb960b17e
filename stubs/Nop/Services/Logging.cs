// Stands in for the nopCommerce host: Nop.Services.Logging (the host log, kept as Log rows).
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

public partial interface ILogger
{
    Task InformationAsync(string message, Exception exception = null, Customer customer = null);

    Task WarningAsync(string message, Exception exception = null, Customer customer = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);

    Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
}

public partial class DefaultLogger(IRepository<Log> logRepository) : ILogger
{
    public virtual Task InformationAsync(string message, Exception exception = null, Customer customer = null) =>
        InsertLogAsync(LogLevel.Information, message, exception?.ToString() ?? string.Empty, customer);

    public virtual Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
        InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);

    public virtual Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
        InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);

    public virtual async Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
    {
        // No IP address, page URL or referrer is set here, while nopCommerce fills them from the
        // current request.
        var log = new Log
        {
            LogLevelId = (int)logLevel,
            ShortMessage = CommonHelper.EnsureMaximumLength(shortMessage, 4000),
            FullMessage = fullMessage,
            CustomerId = customer?.Id,
            CreatedOnUtc = DateTime.UtcNow
        };
        await logRepository.InsertAsync(log, false);
        return log;
    }
}
