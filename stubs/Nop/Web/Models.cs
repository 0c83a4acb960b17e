// Stands in for the nopCommerce host: model bases and the grid (DataTables-style) helpers.
using Nop.Core;

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public int Id { get; set; }
    }

    /// <summary>What a grid posts: draw counter, first row and page length (DataTables' draw/start/length).</summary>
    public record BaseSearchModel : BaseNopModel
    {
        public const int DefaultGridPageSize = 15;

        public string Draw { get; set; }

        public int Start { get; set; }

        public int Length { get; set; } = DefaultGridPageSize;

        public string AvailablePageSizes { get; set; }

        public int Page => Length > 0 ? Start / Length + 1 : 1;

        public int PageSize => Length > 0 ? Length : DefaultGridPageSize;

        /// <summary>
        /// Fixed at 15 rows and a fixed list of sizes here, where nopCommerce reads both from the
        /// admin area settings.
        /// </summary>
        public void SetGridPageSize()
        {
            Length = DefaultGridPageSize;
            AvailablePageSizes = "15, 30, 50, 100";
        }
    }

    /// <summary>What a grid reads back: rows, totals and the echoed draw counter.</summary>
    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }

        public string Draw { get; set; }

        public int RecordsFiltered { get; set; }

        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    using Nop.Web.Framework.Models;

    public static class ModelExtensions
    {
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            ArgumentNullException.ThrowIfNull(listModel);

            listModel.Data = await (dataFillFunction?.Invoke() ?? AsyncEnumerable.Empty<TModel>()).ToListAsync();
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;

            return listModel;
        }

        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
            Func<TSource, Task<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}
