// Stands in for the maker's framework, which can't be had here: only the members this library calls.

namespace GALREVAN.Framework.Common
{
    public class PaginationRequest
    {
        /// <summary>
        /// Counts from 1.
        /// </summary>
        public int PageNumber { get; set; } = 1;

        public int PageSize { get; set; } = 10;
    }

    public class Pagination<T>
    {
        public IList<T> Items { get; set; }

        /// <summary>
        /// Every match, not only those on this page.
        /// </summary>
        public long Total { get; set; }
    }
}

namespace GALREVAN.Framework.Constants
{
    public static class Constants
    {
        public static class UserConstants
        {
            public static readonly Guid InternalSystemUserId = new Guid("00000000-0000-0000-0000-000000000001");
        }
    }
}
