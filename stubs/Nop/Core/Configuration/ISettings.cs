// Stands in for the nopCommerce host: Nop.Core.Configuration.ISettings.
namespace Nop.Core.Configuration;

/// <summary>A settings class; its properties (and public fields) are kept as Setting rows</summary>
public partial interface ISettings
{
}
