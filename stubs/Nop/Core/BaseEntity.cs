// Stands in for nopCommerce's Nop.Core.BaseEntity: the base of every entity kept in the database.
namespace Nop.Core;

public abstract partial class BaseEntity
{
    public int Id { get; set; }
}
