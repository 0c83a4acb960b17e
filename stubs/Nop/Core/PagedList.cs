// Stands in for the nopCommerce host: Nop.Core paged lists and the async IQueryable extensions (System.Linq).

using Nop.Core;

namespace Nop.Core
{
    public partial interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int TotalPages { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
    }

    public partial class PagedList<T> : List<T>, IPagedList<T>
    {
        /// <param name="source">the items of this page only</param>
        /// <param name="totalCount">the number of items on all pages</param>
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            TotalPages = TotalCount / pageSize + (TotalCount % pageSize > 0 ? 1 : 0);
            PageSize = pageSize;
            PageIndex = pageIndex;
            AddRange(totalCount != null ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public PagedList(IQueryable<T> source, int pageIndex, int pageSize)
            : this(source.Skip(pageIndex * Math.Max(pageSize, 1)).Take(Math.Max(pageSize, 1)).ToList(), pageIndex, pageSize, source.Count())
        {
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages { get; }
        public bool HasPreviousPage => PageIndex > 0;
        public bool HasNextPage => PageIndex + 1 < TotalPages;
    }
}

namespace System.Linq
{
    public static partial class AsyncIQueryableExtensions
    {
        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source,
            Linq.Expressions.Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source) : LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate);

        public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source,
            Linq.Expressions.Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqToDB.Async.AsyncExtensions.CountAsync(source) : LinqToDB.Async.AsyncExtensions.CountAsync(source, predicate);

        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) =>
            LinqToDB.Async.AsyncExtensions.ToListAsync(source);

        /// <summary>
        /// Unlike nopCommerce's version, this has no getOnlyTotalCount parameter and does not turn
        /// a null source into an empty page; here the page query is skipped when the count is 0.
        /// </summary>
        public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
        {
            pageSize = Math.Max(pageSize, 1);
            var count = await LinqToDB.Async.AsyncExtensions.CountAsync(source);
            var data = count == 0 ? new List<T>()
                : await LinqToDB.Async.AsyncExtensions.ToListAsync(source.Skip(pageIndex * pageSize).Take(pageSize));

            return new PagedList<T>(data, pageIndex, pageSize, count);
        }
    }
}
