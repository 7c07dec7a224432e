/*
 * Holds a page size, page number and item count, and derives the page count, offset and limit from
 * them for offset-based paging.
 */
using System.Buffers.Text;
namespace DOTNET_projecty_api_2.Controllers.PAGE
{
    internal class Paginators
    {
        public Paginators(int PageSize)
        {
            // Requested sizes of 5 or less become 5, so 3 gives 5 and 100 stays 100.
            if (PageSize <= 5)
            {
                this._PageSize = 5;
            }
            else
            {
                this._PageSize = PageSize;
            }
        }
        public Paginators()
        {
            this._PageSize = 5;
        }

        /// <summary>
        /// The setter stores any value directly, without the floor of 5 applied in the constructor.
        /// </summary>
        public int PageSize { get => _PageSize; set => _PageSize = value; }
        public int PageNumber { get => _PageNumber; set => _PageNumber = value; }
        public int Lenght { get => _Lenght; set => _Lenght = value; }

        /// <summary>
        /// Ceiling division: Lenght 12 with page size 5 gives 16 / 5 = 3 pages.
        /// </summary>
        public int TotalPage => (this.Lenght + this._PageSize - 1) / this._PageSize;
        /// <summary>
        /// PageNumber is 0-based here, so page 2 with size 5 gives offset 10.
        /// </summary>
        public int Offset => this._PageSize * this._PageNumber;
        public int Limit => this._PageSize;

        public string toString => "PageSize:" + this.PageSize.ToString()
            + "Lenght:" + this.Lenght.ToString()
            + "PageNumber" + this.PageNumber.ToString()
            + "Offset:" + this.Offset.ToString()
            + "Limit:" + this.Limit.ToString();

        private int _PageSize { get; set; }
        private int _PageNumber { get; set; }
        private int _Lenght { get; set; }
    }
}
