// Stands in for the nopCommerce host: Nop.Core.Domain.Localization, .Logging, .ScheduleTasks, .Security and the
// namespaces the plug-in imports without using a type from them.
namespace Nop.Core.Domain.Localization
{
    public partial class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40,
        Fatal = 50
    }

    public partial class Log : BaseEntity
    {
        /// <summary>
        /// nopCommerce's Log also stores a ReferrerUrl; this one has no referrer column.
        /// </summary>
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public string IpAddress { get; set; }
        public int? CustomerId { get; set; }
        public string PageUrl { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public partial class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Security
{
    public partial class PermissionRecord : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public string Category { get; set; }
    }
}

// imported by the plug-in, nothing in them is used
namespace Nop.Core.Domain.Messages { internal static class NamespacePlaceholder { } }
namespace Nop.Core.Domain.Shipping { internal static class NamespacePlaceholder { } }
namespace Nop.Core.Events { internal static class NamespacePlaceholder { } }
