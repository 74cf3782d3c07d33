namespace Sld4Configurator
{
    using System.ComponentModel;
    using System.Windows.Controls;

    /// <summary>
    /// Gives the sort description for a list's column header. The header's Tag names the property
    /// to sort by, and a second click on the same header turns the direction round.
    /// </summary>
    public class ColumnSorting
    {
        /// <summary>
        /// The header of the last sort.
        /// </summary>
        private GridViewColumnHeader lastHeader;

        /// <summary>
        /// The direction of the last sort.
        /// </summary>
        private ListSortDirection lastDirection;

        /// <summary>
        /// Gives the sort description for the header that was clicked.
        /// </summary>
        /// <param name="sender">The GridViewColumnHeader; its Tag names the property.</param>
        /// <param name="secondarySortActive">True for a sort the program sets itself: it always uses the given direction.</param>
        /// <param name="secondarySortDirection">The direction of such a sort, and of the first click on a header.</param>
        /// <returns>The sort description.</returns>
        public SortDescription Sort(object sender, bool secondarySortActive = false, ListSortDirection secondarySortDirection = ListSortDirection.Ascending)
        {
            var header = (GridViewColumnHeader)sender;
            var direction = secondarySortDirection;
            if (!secondarySortActive && header == this.lastHeader)
            {
                direction = this.lastDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }

            this.lastHeader = header;
            this.lastDirection = direction;
            return new SortDescription((string)header.Tag, direction);
        }
    }
}
