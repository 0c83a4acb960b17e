// Stands in for the nopCommerce host: placeholder until the stand-in library is written.
namespace Nop.Core;

internal static class Placeholder { }
