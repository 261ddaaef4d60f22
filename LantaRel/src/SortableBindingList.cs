/*
 * Lets a DataGridView sort the bound list by a column. ApplySortCore orders a copy of the items,
 * writes that order back into the same list, records the state the Core properties report, and
 * raises one Reset so every row redraws. RemoveSortCore clears that state but keeps the current
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace LantaRel
{
    /// <summary>
    /// BindingList that a DataGridView can sort by clicking a column header. Sorting reorders the
    /// items in place by the chosen property; values that are not comparable sort by their text.
    /// </summary>
    public class SortableBindingList<T> : BindingList<T>
    {
        private bool _isSorted;
        private PropertyDescriptor _sortProperty;
        private ListSortDirection _sortDirection;

        protected override bool SupportsSortingCore { get { return true; } }
        protected override bool IsSortedCore { get { return _isSorted; } }
        protected override PropertyDescriptor SortPropertyCore { get { return _sortProperty; } }
        protected override ListSortDirection SortDirectionCore { get { return _sortDirection; } }

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            List<T> sorted = Items.ToList();
            int sign = direction == ListSortDirection.Ascending ? 1 : -1;
            // Descending negates each comparison, so 5 comes before 3; List.Sort is not stable, so
            // rows with equal values may swap.
            sorted.Sort((x, y) => sign * CompareValues(prop.GetValue(x), prop.GetValue(y)));

            // Editing Items directly raises no per-item events, and the single Reset below covers
            // them.
            Items.Clear();
            foreach (T item in sorted)
            {
                Items.Add(item);
            }

            _sortProperty = prop;
            _sortDirection = direction;
            _isSorted = true;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        protected override void RemoveSortCore()
        {
            _isSorted = false;
            _sortProperty = null;
        }

        private static int CompareValues(object x, object y)
        {
            // Nulls sort first, and two nulls compare as equal.
            if (x == null) return y == null ? 0 : -1;
            if (y == null) return 1;

            var comparable = x as IComparable;
            // Values of differing runtime types, such as an int and a long, fall back to text
            // order, where "10" sorts before "9".
            if (comparable != null && x.GetType() == y.GetType())
            {
                return comparable.CompareTo(y);
            }

            return string.Compare(x.ToString(), y.ToString(), StringComparison.CurrentCulture);
        }
    }
}
