using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

public class ServiceTests
{
    /// <summary>
    /// Reaches the service's protected rules; never constructed
    /// </summary>
    private class Rules : SageAccountingService
    {
        private Rules() : base(null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!) { }

        public static bool Fail(SageOrderSync record, int maxAttempts, bool retryable) =>
            RegisterFailedAttempt(record, new SageAccountingSettings { MaxUploadAttempts = maxAttempts }, "error", retryable);

        public static string Blocker(Order order, ExportTrigger trigger, UploadSource source) =>
            GetExportBlocker(order, new SageAccountingSettings { ExportTrigger = trigger }, source);

        public static Dictionary<string, string> Parse(string text) => ParseRedemptionIds(text);

        public static string Format(Dictionary<string, string> ids) => FormatRedemptionIds(ids);
    }

    [Fact]
    public void FailedAttemptsAreRetriedAfterGrowingDelaysThenGivenUp()
    {
        var record = new SageOrderSync();
        var start = DateTime.UtcNow;

        Assert.False(Rules.Fail(record, 3, true));
        Assert.InRange(record.NextAttemptOnUtc!.Value - start, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(6));
        Assert.False(Rules.Fail(record, 3, true));
        Assert.InRange(record.NextAttemptOnUtc!.Value - start, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(16));
        Assert.True(Rules.Fail(record, 3, true));
        Assert.Null(record.NextAttemptOnUtc);
        Assert.Equal(3, record.Attempts);
        Assert.Equal("error", record.LastError);

        var many = new SageOrderSync { Attempts = 20 };
        Assert.False(Rules.Fail(many, 50, true));
        Assert.InRange(many.NextAttemptOnUtc!.Value - start, TimeSpan.FromHours(24), TimeSpan.FromHours(24.1));

        var rejected = new SageOrderSync();
        Assert.True(Rules.Fail(rejected, 5, false));
        Assert.Null(rejected.NextAttemptOnUtc);
    }

    [Fact]
    public void ExportBlockerFollowsTheOrderAndTheTrigger()
    {
        Order Make(PaymentStatus payment, OrderStatus status = OrderStatus.Pending, bool deleted = false) => new()
        {
            CustomOrderNumber = "7", PaymentStatus = payment, OrderStatus = status, Deleted = deleted
        };

        Assert.NotNull(Rules.Blocker(null!, ExportTrigger.OrderPaid, UploadSource.Scheduled));
        Assert.NotNull(Rules.Blocker(Make(PaymentStatus.Paid, deleted: true), ExportTrigger.OrderPaid, UploadSource.Scheduled));
        Assert.Contains("cancelled", Rules.Blocker(Make(PaymentStatus.Paid, OrderStatus.Cancelled), ExportTrigger.OrderPaid, UploadSource.Manual));
        Assert.Null(Rules.Blocker(Make(PaymentStatus.Paid), ExportTrigger.OrderPaid, UploadSource.Scheduled));
        Assert.Null(Rules.Blocker(Make(PaymentStatus.PartiallyRefunded), ExportTrigger.OrderPaid, UploadSource.Scheduled));
        Assert.Contains("refunded", Rules.Blocker(Make(PaymentStatus.Refunded), ExportTrigger.OrderPlaced, UploadSource.Manual));
        Assert.Contains("voided", Rules.Blocker(Make(PaymentStatus.Voided), ExportTrigger.OrderPlaced, UploadSource.Manual));
        Assert.Null(Rules.Blocker(Make(PaymentStatus.Pending), ExportTrigger.OrderPlaced, UploadSource.Scheduled));
        Assert.Null(Rules.Blocker(Make(PaymentStatus.Pending), ExportTrigger.OrderPaid, UploadSource.Manual));
        Assert.Null(Rules.Blocker(Make(PaymentStatus.Authorized), ExportTrigger.OrderPaid, UploadSource.Bulk));
        Assert.Contains("not paid", Rules.Blocker(Make(PaymentStatus.Pending), ExportTrigger.OrderPaid, UploadSource.Scheduled));
    }

    [Fact]
    public void RedemptionIdsSurviveTheTextRoundTrip()
    {
        var ids = Rules.Parse(" Nop.GiftCardUsage.4 = PAY-1 ;nop.rewardpointshistory.9=skipped;;broken;=x");

        Assert.Equal(2, ids.Count);
        Assert.Equal("PAY-1", ids["nop.giftcardusage.4"]);
        Assert.Equal(ids, Rules.Parse(Rules.Format(ids)));
        Assert.Null(Rules.Format(new Dictionary<string, string>()));
    }
}
