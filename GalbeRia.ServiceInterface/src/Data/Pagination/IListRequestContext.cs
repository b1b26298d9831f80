namespace Solterix.Data.Pagination;

using ServiceStack.OrmLite;

/// <summary>
/// Paging of a list request: Page counts from 1; RowsPerPage 0 (or less) means all rows.
/// </summary>
public interface IListRequestContext
{
    int Page { get; }
    int RowsPerPage { get; }
}

public static class ListRequestContextExtensions
{
    /// <summary>
    /// Limits the query to the context's page; without a context the query stays whole.
    /// </summary>
    public static SqlExpression<T> Paging<T>(this SqlExpression<T> query, IListRequestContext requestContext)
    {
        if (requestContext == null || requestContext.RowsPerPage <= 0)
        {
            return query;
        }

        return query.Limit((requestContext.Page - 1) * requestContext.RowsPerPage, requestContext.RowsPerPage);
    }
}
