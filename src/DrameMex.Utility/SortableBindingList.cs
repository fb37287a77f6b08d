/*
 * Adds sorting to BindingList so a bound grid can sort by a column. ApplySortCore reorders the
 * items by one property's value and rebuilds the list with change events off, then raises a single
 * Reset. It also records the sort state that the overridden Core properties report to the grid.
 * RemoveSortCore clears only that state, so the items keep their sorted order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DrameMex.Utility
{
    /// <summary>
    /// A binding list that a grid can sort by a column's property.
    /// </summary>
    public class SortableBindingList<T> : BindingList<T>
    {
        private bool _isSorted;
        private PropertyDescriptor _sortProperty;

        public SortableBindingList()
        {
        }

        /// <summary>
        /// Copies the list, so later changes to the caller's list and to this one are not shared.
        /// </summary>
        public SortableBindingList(IList<T> list)
            : base(list.ToList())
        {
        }

        public ListSortDirection SortDirection { get; private set; }

        protected override bool IsSortedCore => _isSorted;

        protected override ListSortDirection SortDirectionCore => SortDirection;

        protected override PropertyDescriptor SortPropertyCore => _sortProperty;

        protected override bool SupportsSortingCore => true;

        public void Sort(string propertyName, ListSortDirection direction)
        {
            // An unknown property name gives a null descriptor, and the sort fails when it reads
            // values through it.
            ApplySortCore(TypeDescriptor.GetProperties(typeof(T))[propertyName], direction);
        }

        protected override void ApplySortCore(PropertyDescriptor property, ListSortDirection direction)
        {
            // OrderBy is stable, so items with equal values keep their order. The default comparer
            // needs the property's values to be comparable.
            var items = direction == ListSortDirection.Ascending
                ? Items.OrderBy(item => property.GetValue(item)).ToList()
                : Items.OrderByDescending(item => property.GetValue(item)).ToList();

            var raiseListChangedEvents = RaiseListChangedEvents;
            // With events off, each Clear and Add below raises nothing. The saved setting is
            // restored afterwards rather than forced to true.
            RaiseListChangedEvents = false;
            ClearItems();
            foreach (var item in items)
            {
                Add(item);
            }

            RaiseListChangedEvents = raiseListChangedEvents;
            _sortProperty = property;
            SortDirection = direction;
            _isSorted = true;
            // A single Reset makes the grid reread the whole list.
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        protected override void RemoveSortCore()
        {
            _isSorted = false;
            _sortProperty = null;
        }
    }
}
