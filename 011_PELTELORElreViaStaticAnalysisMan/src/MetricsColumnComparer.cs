/*
 * Orders two MetricsResultNode rows by one column for sorting. Metric columns (index above 0) are
 * parsed as floats, with an empty value counted as -1, while column 0 compares the Label of the
 * icon-label cell data as strings. For descending order the operands are swapped rather than the
 * result negated.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Controls.Controls;

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    class MetricsColumnComparer : System.Collections.IComparer
    {
        /// <summary>
        /// Stays -1 only until the constructor runs; the constructor always overwrites it with the
        /// requested column.
        /// </summary>
        int _iColumn = -1;
        bool _bAscending = true;


        #region Construction
        public MetricsColumnComparer( int iColumnIndex, bool bAscending )
        {
            _iColumn = iColumnIndex;
            _bAscending = bAscending;
        }
        #endregion

        #region IComparer Members

        public int Compare( object o1, object o2 )
        {
            MetricsResultNode n1 = o1 as MetricsResultNode;
            MetricsResultNode n2 = o2 as MetricsResultNode;

            string v1 = string.Empty;
            string v2 = string.Empty;

            if (_iColumn > 0)
            {
                v1 = n1.GetValue(_iColumn) as string;
                if (v1 == string.Empty)
                {
                    // An empty value becomes -1, so in ascending order a row without a value sorts
                    // before any row with a non-negative value.
                    v1 = "-1";
                }

                v2 = n2.GetValue(_iColumn) as string;
                if (v2 == string.Empty)
                {
                    v2 = "-1";
                }
            }
            else
            {
                // Column 0 holds icon-label cell data, so the label text is compared instead of
                // the cell object.
                v1 = (n1.GetValue(_iColumn) as PELTELOR.ElreVia.Controls.Controls.IconLabelTreeTableViewCellData).Label as string;
                v2 = (n2.GetValue(_iColumn) as PELTELOR.ElreVia.Controls.Controls.IconLabelTreeTableViewCellData).Label as string;
            }

            if ( _iColumn > 0 )
            {
                try
                {
                    // If either value cannot be parsed as a float, the exception is caught below
                    // and the pair counts as equal.
                    float f1 = float.Parse( v1 );
                    float f2 = float.Parse( v2 );

                    if ( _bAscending )
                    {
                        return f1.CompareTo( f2 );
                    }
                    else
                    {
                        // Swapping f1 and f2 reverses the order; for example 3 and 7 give -1
                        // ascending and 1 descending.
                        return f2.CompareTo( f1 );
                    }
                }
                catch ( Exception )
                {
                    // Returning 0 leaves rows with unparsable values unordered relative to each
                    // other.
                    return 0;
                }
            }
            else
            {
                if ( _bAscending )
                {
                    // String.Compare is culture-sensitive and accepts null labels, ordering null
                    // before any string.
                    return System.String.Compare( v1, v2 );
                }
                else
                {
                    return System.String.Compare( v2, v1 );
                }
            }
        }
        #endregion
    }
}
