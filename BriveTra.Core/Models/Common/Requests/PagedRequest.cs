/*
 * Paging and sorting options whose setters throw ValidationException for out-of-range values. The
 * fields start at 1 and 50, so an instance always holds a page number of at least 1 and a page
 * size of at least 1.
 */
using BriveTra.Core.Exceptions;

namespace BriveTra.Core.Models.Common.Requests;

public class PagedRequest
{
    private int _pageNumber = 1;
    private int _pageSize = 50;

    public int PageNumber
    {
        get => _pageNumber;
        set
        {
            if (value < 1)
                throw new ValidationException("PageNumber must be greater than or equal to 1.");

            _pageNumber = value;
        }
    }

    public int PageSize
    {
        get => _pageSize;
        set
        {
            if (value <= 0)
                throw new ValidationException("PageSize must be greater than 0.");

            _pageSize = value;
        }
    }

    public string? SortBy { get; set; }
    public bool SortDescending { get; set; }

    /// <summary>
    /// Rows to skip before the page. Defaults give (1-1)*50 = 0, and page 3 with size 50 gives
    /// (3-1)*50 = 100.
    /// </summary>
    public int Skip => (PageNumber - 1) * PageSize;
}
