/*
 * Models a foreign key as parallel lists of referencing and referenced columns, a target table,
 * two cascade flags and a random identifier. SortedColumns pairs each referencing column with the
 * referenced column at the same index and orders the pairs by referencing ColID. Equals compares
 * two keys through those sorted pairs, so the order in which columns were listed does not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
    class fkey
    {
        ////////////////////
        // instance fields

        private List<ZColumnSpec> _fromCols;
        private List<ZColumnSpec> _toCols;
        private IZHostTable _toTable;
        private bool _cascadeOnDelete;
        private bool _cascadeOnUpdate;
        private string _id;

        public fkey(List<ZColumnSpec> fromCols, List<ZColumnSpec> toCols, IZHostTable toTable, bool cascadeOnDelete = false, bool cascadeOnUpdate = false)
        {
            _fromCols = fromCols;
            _toCols = toCols;
            _toTable = toTable;
            _cascadeOnDelete = cascadeOnDelete;
            _cascadeOnUpdate = cascadeOnUpdate;
            // A new Guid per instance means two keys over the same columns still get different
            // Ids, and Equals does not compare Id.
            _id = Guid.NewGuid().ToString();
        }

        ////////////////////
        // instance properties

        public List<ZColumnSpec> FromCols { get { return _fromCols; } }
        public List<ZColumnSpec> ToCols { get { return _toCols; } }
        public IZHostTable ToTable { get { return _toTable; } }
        public bool CascadeOnDelete { get { return _cascadeOnDelete; } }
        public bool CascadeOnUpdate { get { return _cascadeOnUpdate; } }
        public string Id { get { return _id; } }

        ////////////////////
        // instance methods

        private static int CompareColSpecPairs(List<ZColumnSpec> x, List<ZColumnSpec> y)
        {
            // Sorts by the ColID of the first, referencing column of each pair only.
            return x[0].ColID - y[0].ColID;
        }

        /// <summary>
        /// ToCols needs at least as many entries as FromCols; for example from ColIDs [3,1] and to
        /// ColIDs [7,5] give pairs (3,7),(1,5), sorted to (1,5),(3,7).
        /// </summary>
        public List<List<ZColumnSpec>> SortedColumns()
        {
            var d = new List<List<ZColumnSpec>>();
            for (int i = 0; i < this.FromCols.Count; i++)
            {
                var t = new List<ZColumnSpec>();
                t.Add(this.FromCols[i]);
                t.Add(this.ToCols[i]);
                d.Add(t);
            }
            d.Sort(CompareColSpecPairs);
            return d;
        }

        /// <summary>
        /// Ignores the cascade flags and Id; other must not be null, and two keys with no columns
        /// on the same table compare equal.
        /// </summary>
        public bool Equals(fkey other)
        {
            if (other.FromCols.Count != this.FromCols.Count)
            {
                return false;
            }
            if (other.ToTable.ObjectId != this.ToTable.ObjectId)
            {
                return false;
            }
            var thisPairs = this.SortedColumns();
            var otherPairs = other.SortedColumns();
            // The counts were checked equal above, so both lists share their indexes.
            for (int i=0; i<thisPairs.Count; i++)
            {
                var thisTableCol = thisPairs[i][0];
                var thisToCol = thisPairs[i][1];
                var otherTableCol = otherPairs[i][0];
                var otherToCol = otherPairs[i][1];
                if (thisTableCol.ColID != otherTableCol.ColID || thisToCol.ColID != otherToCol.ColID)
                {
                    return false;
                }
            }
            return true;
        }


    }
}
